/*
 * Installs, updates or removes the LansaLin2027 client for the current user under the local
 * application data Programs folder, driven by command-line switches. Main strips the switches,
 * decides the mode and holds a per-session mutex; ClientInstall then does the file and registry
 * work. Install extracts the embedded payload to a temporary folder, checks every file and
 * registry key it will touch, stages the payload inside the destination and only then swaps files
 * and the lansalin2027 URL registration. Uninstall reads the installed-files manifest and removes
 * those files, owned registry keys and emptied folders. The uninstaller runs as a temporary copy
 * so that its own executable can be deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LansaLin.ClientSetup {
  internal static class Program {
    [STAThread]
    private static int Main(string[] args) {
      // The session switches are only checked to reject an update that also names one; they are
      // stripped before mode detection either way.
      bool silent = Array.IndexOf(args, "/quiet") >= 0;
      bool selectedSession = args.Contains("/teacher") || args.Contains("/student");
      string updateVersion = args.FirstOrDefault(argument => argument.StartsWith("/update=", StringComparison.Ordinal));
      bool updating = updateVersion != null;
      if (updating) {
        updateVersion = updateVersion.Substring("/update=".Length);
      }
      // After stripping, a plain install has no arguments left and a remove run has exactly three:
      // "/remove", the folder and an owner process id.
      args = Array.FindAll(args, argument => !argument.StartsWith("/update=", StringComparison.Ordinal));
      args = Array.FindAll(args, argument => argument != "/teacher" && argument != "/student");
      args = Array.FindAll(args, argument => argument != "/quiet");
      // A GUID-named folder keeps concurrent or leftover runs from sharing extraction or remover
      // files; the finally block deletes it.
      string temporary = Path.Combine(Path.GetTempPath(), "LansaLin2027Setup-" + Guid.NewGuid().ToString("N"));
      bool removerStarted = false;
      // The registered UninstallString points at an executable with this name, so launching it
      // from Apps settings enters uninstall mode without any switches.
      bool uninstallExecutable = string.Equals(Path.GetFileName(Application.ExecutablePath), "LansaLin2027-Uninstall.exe", StringComparison.OrdinalIgnoreCase);
      bool removeMode = uninstallExecutable || args.Length == 3 && args[0] == "/remove";
      string defaultDestination = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "LansaLin2027");
      try {
        if (updating) {
          LansaLin.Updating.ClientUpdateRelease.ParseVersion(updateVersion);
          // An update must come with no other arguments. Throwing here reaches the generic
          // handler, which shows the update failure message unless quiet and returns 1.
          if (removeMode || args.Length != 0 || selectedSession) {
            throw new IOException("업데이트 실행 인수가 올바르지 않습니다.");
          }
        }
        if (uninstallExecutable) {
          if (!silent && MessageBox.Show("LansaLin 클라이언트와 URL 연결·설치 정보를 제거하시겠습니까?\r\n사용자 설정과 녹화 파일은 보존됩니다.", "LansaLin 제거", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) {
            // The same code is returned when setup options are declined or an
            // OperationCanceledException arrives, so callers see one cancel result.
            return 1223;
          }
          // The remover is a copy in the temporary folder because PrepareFiles opens every
          // installed file exclusively. The running uninstaller in the destination would fail that
          // check, and it could not be deleted.
          Directory.CreateDirectory(temporary);
          string remover = Path.Combine(temporary, "Remove.exe");
          File.Copy(Application.ExecutablePath, remover);
          // Only when this executable is the installed one does the copy get this process id to
          // wait for. This process then returns at once so its file is released, and
          // removerStarted keeps the finally block from deleting the folder the copy runs from.
          bool replacePackage = string.Equals(Path.GetFullPath(Application.ExecutablePath), Path.Combine(defaultDestination, "LansaLin2027-Uninstall.exe"), StringComparison.OrdinalIgnoreCase);
          removerStarted = replacePackage;
          ProcessStartInfo info = new ProcessStartInfo(remover, "/remove \"" + defaultDestination + "\" " + (replacePackage ? Process.GetCurrentProcess().Id : 0) + (silent ? " /quiet" : ""));
          info.UseShellExecute = false;
          using (Process process = Process.Start(info)) {
            if (replacePackage) {
              return 0;
            }
            // Run from anywhere else, the id passed is 0, so the copy starts immediately; this
            // process waits and passes on its exit code.
            process.WaitForExit();
            return process.ExitCode;
          }
        }
        if (args.Length == 3 && args[0] == "/remove") {
          // The removal target is normalized and must equal the default install folder, so a
          // crafted /remove argument cannot point deletion at another folder.
          string destination = Path.GetFullPath(args[1]).TrimEnd(Path.DirectorySeparatorChar);
          if (!string.Equals(destination, defaultDestination.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)) {
            throw new IOException("제거 대상 경로가 올바르지 않습니다.");
          }
          if (args[2] != "0") {
            try {
              // GetProcessById throws ArgumentException when the owner has already exited, which
              // is treated the same as a finished wait. A non-numeric id fails int.Parse and ends
              // in the generic failure path.
              using (Process owner = Process.GetProcessById(int.Parse(args[2]))) {
                owner.WaitForExit();
              }
            } catch (ArgumentException) {
            }
          }
        }
        bool created;
        // The Local\ prefix scopes this mutex to the logon session. A second install or remove in
        // the same session fails here before any file is touched.
        using (Mutex singleton = new Mutex(true, @"Local\LansaLin2027ClientSetup", out created)) {
          if (!created) {
            throw new IOException("다른 LansaLin 설치 또는 제거 작업이 실행 중입니다.");
          }
          if (args.Length == 3 && args[0] == "/remove") {
            ClientInstall.Uninstall(args[1], Registry.CurrentUser);
          } else {
            string destination = Path.Combine(
              Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "LansaLin2027");
            // The options dialog is skipped for quiet runs and updates; returning false there
            // cancels with the same code as the uninstall prompt.
            if (!silent && !updating && !SetupOptions.Select()) {
              return 1223;
            }
            UpdateInstallation update = new UpdateInstallation(destination);
            try {
              // The shutdown decision is made before the progress window starts; the prompt only
              // runs when ConfirmClientShutdown invokes the delegate.
              bool closeClients = update.ConfirmClientShutdown(updating, silent, delegate {
                return MessageBox.Show("실행 중인 LansaLin을 종료하고 설치를 진행할까요?\r\n진행 중인 강의와 VOD 재생이 종료됩니다.", "LansaLin 설치", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
              });
              SetupProgress.Run(silent, delegate(Action<string, int> progress) {
                  progress("설치 파일 준비 중", -1);
                Directory.CreateDirectory(temporary);
                string archive = Path.Combine(temporary, "client.zip");
                // The payload is an embedded resource named ClientPayload and copied to disk as a
                // zip. The target file is created before the null check, but it lives in the
                // temporary folder.
                using (Stream source = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("ClientPayload"))
                using (FileStream target = File.Create(archive)) {
                  if (source == null) {
                    throw new IOException("설치 데이터가 없습니다.");
                  }
                  source.CopyTo(target);
                }
                string payload = Path.Combine(temporary, "client");
                PayloadSelection.Extract(archive, payload);
                if (updating) {
                  // For an update the extracted payload must match the version given on the
                  // command line before anything in the destination changes.
                  UpdateInstallation.ValidateVersion(payload, updateVersion);
                }
                progress("기존 설치 확인 및 프로그램 교체 · 주소 등록 중", -2);
                // Running clients are stopped only after the payload is ready, so a bad download
                // or archive leaves them running.
                if (closeClients) {
                  progress("실행 중인 LansaLin을 종료하고 있습니다", -2);
                  update.StopClients();
                }
                ClientInstall.Install(payload, destination, Registry.CurrentUser);
                DesktopShortcut.Create(destination, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                  progress("설치를 완료했습니다", 100);
              }, updating);
            } finally {
              // Dispose runs even when Install throws, so whatever UpdateInstallation holds is
              // released on every path.
              update.Dispose();
            }
          }
          if (!silent && updating) {
            MessageBox.Show("업데이트가 완료되었습니다.", "LansaLin", MessageBoxButtons.OK, MessageBoxIcon.Information);
          } else if (!silent) {
            MessageBox.Show(args.Length == 3 && args[0] == "/remove" ? "LansaLin 클라이언트와 URL 연결·설치 정보를 제거했습니다.\r\n사용자 설정과 녹화 파일은 보존됩니다." : "LansaLin 설치를 완료했습니다.\r\n바탕화면의 LansaLin 아이콘으로 실행할 수 있습니다.", "LansaLin", MessageBoxButtons.OK, MessageBoxIcon.Information);
          }
        }
        return 0;
      } catch (OperationCanceledException) {
        return 1223;
      } catch (Exception) {
        if (!silent) {
          MessageBox.Show(removeMode ? "제거를 완료하지 못했습니다. LansaLin을 종료하고 다시 실행해 주세요.\r\n설치 폴더와 레지스트리의 변경 권한을 확인해 주세요." : updating ? "업데이트를 완료하지 못했습니다. LansaLin을 다시 실행하거나 최신 설치본으로 다시 설치해 주세요.\r\n다른 LansaLin 창이 실행 중인지와 인터넷 연결을 확인해 주세요." : "설치를 완료하지 못했습니다. LansaLin을 종료하고 다시 실행해 주세요.\r\n설치 폴더의 쓰기 권한과 lansalin2027 주소의 다른 프로그램 등록 여부를 확인해 주세요.", "LansaLin", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        return 1;
      } finally {
        // The temporary folder is removed best-effort; a locked file leaves it behind rather than
        // turning a success into a failure.
        if (!removerStarted && Directory.Exists(temporary)) {
          try {
            Directory.Delete(temporary, true);
          } catch (IOException) {
          } catch (UnauthorizedAccessException) {
          }
        }
      }
    }
  }

  internal static class ClientInstall {
    private static readonly string[] Schemes = { "lansalin2027" };
    internal const string Manifest = "LansaLin2027-installed-files.txt";
    internal const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\LansaLin2027Client";

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(uint eventId, uint flags, IntPtr item1, IntPtr item2);

    /// <summary>
    /// Resolves a relative entry under root and rejects anything that escapes it. Example: root
    /// C:\X and "sub\f.txt" give C:\X\sub\f.txt, while "..\y" resolves to C:\y, lacks the C:\X\
    /// prefix and throws. The trailing separator keeps C:\Xa from passing as inside C:\X.
    /// </summary>
    internal static string Child(string root, string relative) {
      string basePath = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
      string path = Path.GetFullPath(Path.Combine(basePath, relative));
      if (Path.IsPathRooted(relative) || !path.StartsWith(basePath, StringComparison.OrdinalIgnoreCase)) {
        throw new IOException("설치 파일 경로가 올바르지 않습니다.");
      }
      // Every existing component from the resolved path up to the drive root must not be a reparse
      // point, so a junction or symbolic link anywhere on the way fails before files are written
      // or deleted through it.
      for (string candidate = path; candidate != null; candidate = Path.GetDirectoryName(candidate)) {
        if ((Directory.Exists(candidate) || File.Exists(candidate)) && (File.GetAttributes(candidate) & FileAttributes.ReparsePoint) != 0) {
          throw new IOException("연결된 폴더에는 설치하거나 파일을 삭제할 수 없습니다.");
        }
      }
      return path;
    }

    /// <summary>
    /// Decides whether the scheme's registration points at an owned executable, so Install refuses
    /// a foreign handler and Uninstall deletes only owned keys.
    /// </summary>
    private static bool IsOwnedProtocol(RegistryKey root, string scheme) {
      using (RegistryKey command = root.OpenSubKey(
          @"Software\Classes\" + scheme + @"\shell\open\command")) {
        string value = command == null ? "" : Convert.ToString(command.GetValue(""));
        value = value.Trim();
        // Takes the executable from the open command, quoted or ending in .exe before whitespace.
        // Example: "\"C:\P\LansaLin2027.exe\" \"%1\"" yields C:\P\LansaLin2027.exe, the form
        // ReplaceInstallation writes.
        Match match = Regex.Match(value,
          "^(?:\"(?<exe>[^\"]+)\"|(?<exe>.+?\\.exe))(?=\\s|$)",
          RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (value.Length != 0) {
          if (!match.Success) {
            return false;
          }
          string resolved = match.Groups["exe"].Value;
          // A relative or bare executable name cannot be tied to an install folder, so it is not
          // treated as owned.
          if (!Path.IsPathRooted(resolved)) {
            return false;
          }
          return OwnedExecutableNames(Path.GetDirectoryName(resolved)).Contains(Path.GetFileName(resolved), StringComparer.OrdinalIgnoreCase);
        }
        // With no command value, the key is owned only if its default value equals the protocol
        // name ReplaceInstallation writes.
        using (RegistryKey legacy = root.OpenSubKey(
            @"Software\Classes\" + scheme)) {
          return legacy != null && Convert.ToString(legacy.GetValue("")) == "URL:LansaLin Protocol";
        }
      }
    }

    /// <summary>
    /// "LansaLin.exe" is accepted as ours only when the same folder holds it and the manifest lists
    /// it. Otherwise only "LansaLin2027.exe" counts.
    /// </summary>
    internal static string[] OwnedExecutableNames(string directory) {
      // Each Child call also checks the folder and its ancestors for reparse points, so this can
      // throw rather than return a list.
      return File.Exists(Child(directory, "LansaLin.exe")) && File.Exists(Child(directory, Manifest))
        && File.ReadLines(Child(directory, Manifest), Encoding.UTF8).Contains("LansaLin.exe", StringComparer.OrdinalIgnoreCase)
        ? new[] { "LansaLin2027.exe", "LansaLin.exe" }
        : new[] { "LansaLin2027.exe" };
    }

    /// <summary>
    /// Fails the run if an owned executable from this folder is still running, before any file or
    /// key is changed.
    /// </summary>
    private static void EnsureStopped(string destination) {
      foreach (string executable in OwnedExecutableNames(destination)) {
        foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable))) {
          using (process) {
            try {
              if (string.Equals(process.MainModule.FileName, Path.Combine(destination, executable), StringComparison.OrdinalIgnoreCase)) {
                throw new IOException("LansaLin을 종료한 뒤 설치를 다시 실행해 주세요.");
              }
            } catch (System.ComponentModel.Win32Exception) {
              // A process that may not be inspected, such as another user's, is skipped. One
              // started from this destination still fails PrepareFiles, as its files are locked.
            }
          }
        }
      }
    }

    /// <summary>
    /// Returns the previous manifest's entries, or an empty list for a folder with no earlier
    /// install. Folders holding another install layout throw, so they are never overwritten.
    /// </summary>
    private static string[] InstalledFiles(string destination) {
      string manifest = Child(destination, Manifest);
      if (File.Exists(Child(destination, "LansaLin-installed-files.txt")) ||
          (File.Exists(Child(destination, "LansaLin.exe")) && !OwnedExecutableNames(destination).Contains("LansaLin.exe"))) {
        throw new IOException("구버전 설치 폴더입니다. LansaLin2027 전용 폴더를 사용하세요.");
      }
      if (File.Exists(manifest)) {
        return File.ReadAllLines(manifest, Encoding.UTF8);
      }
      // An executable without a manifest means files of unknown extent, so the folder is refused
      // rather than guessed at.
      if (File.Exists(Child(destination, "LansaLin2027.exe"))) {
        throw new IOException("2027ver 설치 폴더가 아닙니다. 별도 폴더에 새로 설치하세요.");
      }
      return new string[0];
    }

    /// <summary>
    /// Checks that every file about to be replaced or deleted, plus the manifest, can be opened
    /// exclusively, and that every parent folder accepts a new file. Failures surface before
    /// anything is removed.
    /// </summary>
    private static void PrepareFiles(string destination, System.Collections.Generic.IEnumerable<string> files) {
      System.Collections.Generic.HashSet<string> directories =
        new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (string file in files.Concat(new[] { Manifest }).Distinct(StringComparer.OrdinalIgnoreCase)) {
        string path = Child(destination, file);
        if (Directory.Exists(path)) {
          throw new IOException("설치 파일과 같은 이름의 폴더가 있습니다.");
        }
        if (File.Exists(path)) {
          // Opening with FileShare.None fails when another process holds the file or it cannot be
          // written, such as a running client.
          using (FileStream ignored = File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
          }
        }
        directories.Add(Path.GetDirectoryName(path));
      }
      foreach (string directory in directories) {
        Directory.CreateDirectory(directory);
        string probe = Path.Combine(directory, ".lansalin-write-" + Guid.NewGuid().ToString("N"));
        // DeleteOnClose removes the probe file when the stream closes, so a successful check
        // leaves nothing behind.
        using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) {
        }
      }
    }

    /// <summary>
    /// Opens the key and every subkey with the rights a later delete or rewrite needs, so a denied
    /// key fails before DeleteSubKeyTree has partly removed a tree. A missing key is accepted.
    /// </summary>
    private static void PrepareRegistryTree(RegistryKey registry, string path) {
      using (RegistryKey key = registry.OpenSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree,
          RegistryRights.QueryValues | RegistryRights.SetValue | RegistryRights.CreateSubKey |
          RegistryRights.EnumerateSubKeys | RegistryRights.Notify | RegistryRights.Delete |
          RegistryRights.ReadPermissions)) {
        if (key == null) {
          return;
        }
        foreach (string name in key.GetSubKeyNames()) {
          PrepareRegistryTree(registry, path + "\\" + name);
        }
      }
    }

    internal static void Install(string payload, string destination, RegistryKey registry) {
      string[] files = File.ReadAllLines(Path.Combine(payload, Manifest), Encoding.UTF8);
      // A payload must list both the client executable and its config; either missing aborts
      // before the destination is read.
      if (!files.Contains("LansaLin2027.exe") || !files.Contains("LansaLin2027.exe.config")) {
        throw new IOException("클라이언트 설치 파일이 누락되었습니다.");
      }
      string[] oldFiles = InstalledFiles(destination);
      foreach (string file in files) {
        string source = Child(payload, file);
        // The result is discarded: this only validates that each payload entry also resolves
        // safely inside the destination.
        Child(destination, file);
        if (!File.Exists(source)) {
          throw new IOException("클라이언트 설치 파일이 누락되었습니다.");
        }
      }
      EnsureStopped(destination);
      // The union covers old entries to be deleted and new ones to be written, each checked once.
      PrepareFiles(destination, oldFiles.Concat(files));
      foreach (string scheme in Schemes) {
        using (RegistryKey key = registry.OpenSubKey(@"Software\Classes\" + scheme)) {
          // An existing lansalin2027 registration that belongs to another program stops the
          // install rather than taking it over.
          if (key != null && !IsOwnedProtocol(registry, scheme) && scheme == Schemes[0]) {
            throw new IOException("lansalin2027 주소가 다른 프로그램에 등록되어 있습니다.");
          }
        }
      }
      // The parent keys are created up front, so a registry that refuses them fails before any
      // file is deleted.
      using (RegistryKey ignored = registry.CreateSubKey(@"Software\Classes")) {
      }
      using (RegistryKey ignored = registry.CreateSubKey(
          @"Software\Microsoft\Windows\CurrentVersion\Uninstall")) {
      }
      PrepareRegistryTree(registry, UninstallKey);
      foreach (string scheme in Schemes) {
        if (IsOwnedProtocol(registry, scheme)) {
          PrepareRegistryTree(registry, @"Software\Classes\" + scheme);
        }
      }
      // Staging copies the payload into the destination itself, so each later File.Move stays on
      // one volume and the copy is done before any old file is deleted. Dispose removes the stage
      // folder whether or not replacement succeeds.
      using (StagedPayload staged = new StagedPayload(payload, destination, files)) {
        ReplaceInstallation(staged, destination, files, oldFiles, registry);
      }
    }

    private static void ReplaceInstallation(StagedPayload staged, string destination,
        string[] files, string[] oldFiles, RegistryKey registry) {
      foreach (string scheme in Schemes) {
        // Ownership is checked again before deletion, and a foreign registration under this scheme
        // is never removed.
        if (IsOwnedProtocol(registry, scheme)) {
          registry.DeleteSubKeyTree(@"Software\Classes\" + scheme, false);
        }
      }
      foreach (string file in oldFiles) {
        string path = Child(destination, file);
        if (File.Exists(path)) {
          File.Delete(path);
        }
      }
      Directory.CreateDirectory(destination);
      foreach (string file in files) {
        string target = Child(destination, file);
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        // A file listed in both the old and new manifests was already deleted above; this delete
        // covers a file that exists without being listed.
        if (File.Exists(target)) {
          File.Delete(target);
        }
        File.Move(Child(staged.DirectoryPath, file), target);
      }
      // The manifest is written without a byte order mark, and only after every file has moved, so
      // it lists exactly the installed set.
      File.WriteAllLines(Child(destination, Manifest), files, new UTF8Encoding(false));
      string executable = Path.Combine(destination, "LansaLin2027.exe");
      using (RegistryKey key = registry.CreateSubKey(@"Software\Classes\lansalin2027")) {
        key.SetValue("", "URL:LansaLin Protocol");
        key.SetValue("URL Protocol", "");
        using (RegistryKey icon = key.CreateSubKey("DefaultIcon")) {
          icon.SetValue("", "\"" + executable + "\",0");
        }
        using (RegistryKey app = key.CreateSubKey("Application")) {
          app.SetValue("ApplicationName", "LansaLin2027");
        }
        using (RegistryKey shell = key.CreateSubKey("shell")) {
          shell.SetValue("", "open");
        }
        using (RegistryKey action = key.CreateSubKey(@"shell\open")) {
          action.SetValue("FriendlyAppName", "LansaLin2027");
        }
        using (RegistryKey command = key.CreateSubKey(@"shell\open\command")) {
          // The command form matches the pattern IsOwnedProtocol parses, so the next install or
          // uninstall recognizes this registration as owned.
          command.SetValue("", "\"" + executable + "\" \"%1\"");
        }
      }
      using (RegistryKey uninstall = registry.CreateSubKey(UninstallKey)) {
        uninstall.SetValue("DisplayName", "LansaLin2027 클라이언트");
        // FileVersion can be null when the executable has no version resource; the fixed string is
        // shown then.
        uninstall.SetValue("DisplayVersion", FileVersionInfo.GetVersionInfo(executable).FileVersion ?? "3.0.0");
        uninstall.SetValue("Publisher", "LansaLin");
        uninstall.SetValue("InstallLocation", destination);
        uninstall.SetValue("DisplayIcon", executable);
        uninstall.SetValue("UninstallString", "\"" +
          Path.Combine(destination, "LansaLin2027-Uninstall.exe") + "\"");
        uninstall.SetValue("NoModify", 1, RegistryValueKind.DWord);
        uninstall.SetValue("NoRepair", 1, RegistryValueKind.DWord);
      }
      SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
    }

    internal static void Uninstall(string destination, RegistryKey registry) {
      string[] files = InstalledFiles(destination);
      EnsureStopped(destination);
      PrepareFiles(destination, files);
      bool ownsUninstallKey;
      // The uninstall key is removed only if its InstallLocation equals this destination string,
      // ignoring case, so a key written for another folder stays.
      using (RegistryKey uninstall = registry.OpenSubKey(UninstallKey)) {
        ownsUninstallKey = uninstall != null &&
          string.Equals(Convert.ToString(uninstall.GetValue("InstallLocation")),
            destination, StringComparison.OrdinalIgnoreCase);
      }
      if (ownsUninstallKey) {
        PrepareRegistryTree(registry, UninstallKey);
      }
      // Owned schemes are found before any file is deleted, because ownership depends on the
      // executable and manifest still being in the folder.
      string[] ownedSchemes = Schemes.Where(scheme => IsOwnedProtocol(registry, scheme)).ToArray();
      foreach (string scheme in ownedSchemes) {
        PrepareRegistryTree(registry, @"Software\Classes\" + scheme);
      }
      DesktopShortcut.Remove(destination, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
      foreach (string scheme in ownedSchemes) {
        registry.DeleteSubKeyTree(@"Software\Classes\" + scheme, false);
      }
      foreach (string file in files) {
        string path = Child(destination, file);
        if (File.Exists(path)) {
          File.Delete(path);
        }
      }
      // The manifest goes last among the files, so a failure while deleting the listed files
      // leaves it to drive a later retry.
      File.Delete(Child(destination, Manifest));
      if (ownsUninstallKey) {
        registry.DeleteSubKeyTree(UninstallKey, false);
      }
      string root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar);
      System.Collections.Generic.HashSet<string> directories =
        new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase) { root };
      // Collects each file's folder and all its parents up to the root. Example: "a\b\c.dll" adds
      // root\a\b and root\a, with root already present.
      foreach (string file in files) {
        string directory = Path.GetDirectoryName(Child(root, file));
        while (directory != null && (directory.Equals(root, StringComparison.OrdinalIgnoreCase) ||
            directory.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) {
          directories.Add(directory);
          directory = Path.GetDirectoryName(directory);
        }
      }
      // Longest paths first removes children before parents, and only empty folders are deleted,
      // so user files left in the folder keep it and its parents in place.
      foreach (string path in directories.OrderByDescending(path => path.Length)) {
        try {
          if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any()) {
            Directory.Delete(path, false);
          }
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
      }
      SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// Holds a copy of the payload in a uniquely named folder inside the destination until
    /// ReplaceInstallation moves the files out.
    /// </summary>
    private sealed class StagedPayload : IDisposable {
      internal readonly string DirectoryPath;

      internal StagedPayload(string payload, string destination, string[] files) {
        DirectoryPath = Child(destination, ".lansalin-stage-" + Guid.NewGuid().ToString("N"));
        try {
          Directory.CreateDirectory(DirectoryPath);
          foreach (string file in files) {
            string target = Child(DirectoryPath, file);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(Child(payload, file), target);
          }
        } catch {
          Dispose();
          throw;
        }
      }

      public void Dispose() {
        if (Directory.Exists(DirectoryPath)) {
          Directory.Delete(DirectoryPath, true);
        }
      }
    }
  }
}
