/*
 * Extracts the setup archive into a payload folder, skipping every entry under ffmpeg\ and
 * dropping those lines from the extracted manifest. It then shows a confirmation dialog and a
 * progress window that runs the setup work on a thread-pool thread. The work gets a report
 * callback, and it throws there once the user has asked to cancel. UpdateInstallation finds
 * running clients whose executable lies in the install directory, sets a named event, then waits
 * for them or kills them. DesktopShortcut creates or deletes the desktop link only when it is
 * missing or already targets the installed LansaLin2027.exe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Security.Principal;
using Microsoft.Win32;
using LansaLin.Updating;

namespace LansaLin.ClientSetup {
    internal static class PayloadSelection {
        /// <summary>
        /// Entries are written in archive order; ExtractToFile without the overwrite flag throws if
        /// a target file already exists, so a payload folder that already holds files makes
        /// extraction fail partway.
        /// </summary>
        internal static void Extract(string archive, string payload) {
            Directory.CreateDirectory(payload); using (var zip = ZipFile.OpenRead(archive)) {
            foreach (var entry in zip.Entries) {
                // Zip names use forward slashes; converting them lets the prefix test match, e.g.
                // "ffmpeg/bin/a.dll" becomes "ffmpeg\bin\a.dll" and is skipped.
                var entryName = entry.FullName.Replace('/', '\\');
                // FFmpeg is shipped separately and is not extracted by this setup.
                if (entryName.StartsWith("ffmpeg\\", StringComparison.OrdinalIgnoreCase)) continue;
                var target = ClientInstall.Child(payload, entryName);
                // An entry with an empty Name is a directory entry, so only the folder is created.
                if (string.IsNullOrEmpty(entry.Name)) Directory.CreateDirectory(target);
                else { Directory.CreateDirectory(Path.GetDirectoryName(target)); entry.ExtractToFile(target); }
            }}
            // The manifest must be in the archive; if it was not extracted, ReadAllLines throws
            // and setup fails here.
            var manifest = Path.Combine(payload, ClientInstall.Manifest);
            // Skipped ffmpeg paths are removed so the manifest lists only extracted files; it is
            // rewritten as UTF-8 without a byte-order mark.
            File.WriteAllLines(manifest, File.ReadAllLines(manifest, Encoding.UTF8).Where(path => !path.StartsWith("ffmpeg\\", StringComparison.OrdinalIgnoreCase)), new UTF8Encoding(false));
        }
    }
    internal static class SetupOptions {
        internal static string ReleaseVersion {
            get { return typeof(SetupOptions).Assembly.GetName().Version.ToString(3); }
        }
        /// <summary>
        /// Returns true only for the install button or Enter (AcceptButton); the cancel button,
        /// Escape or closing the window yields false.
        /// </summary>
        internal static bool Select() {
            Application.EnableVisualStyles();
            using(var window = CreateWindow()){ return window.ShowDialog() == DialogResult.OK; }
        }
        /// <summary>
        /// The caller owns and must dispose the returned form.
        /// </summary>
        internal static Form CreateWindow() {
            var window = new Form { Text = "LansaLin " + ReleaseVersion + " 설치", Font = new Font("맑은 고딕", 9.0f), AutoScaleMode = AutoScaleMode.Dpi, ClientSize = new Size(480,220), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, MaximizeBox = false, MinimizeBox = false };
            var logo = new PictureBox { Name = "lansalinLogo", Bounds = new Rectangle(24,20,48,48), SizeMode = PictureBoxSizeMode.Zoom, AccessibleName = "LansaLin 로고" };
            // The logo icon is read from the embedded resource named LansaLinLogo at 48x48; a
            // missing resource makes the source stream null and the window cannot be built.
            Bitmap logoImage;
            using(var source = typeof(SetupOptions).Assembly.GetManifestResourceStream("LansaLinLogo"))
            using(var logoIcon = new Icon(source,48,48)) {
                // The icon from the using block is disposed at its end, so the window gets a clone
                // that lives until the form is disposed.
                logo.Image = logoImage = logoIcon.ToBitmap(); window.Icon = (Icon)logoIcon.Clone();
            }
            // Neither the PictureBox nor the form disposes these objects itself, so they are
            // released when the window is disposed.
            window.Disposed += delegate { logoImage.Dispose(); window.Icon.Dispose(); };
            var title = new Label { Text = "LansaLin " + ReleaseVersion + " · 클라이언트 설치", Bounds = new Rectangle(88,28,368,30), Font = new Font(window.Font, FontStyle.Bold) };
            var description = new Label { Name = "setupDescription", Text = "실시간 화면 강의 1인자 LansaLin LTXA 설치를 진행합니다.", Bounds = new Rectangle(24,88,432,50), ForeColor = SystemColors.ControlText };
            // Setting DialogResult on a button makes a click end ShowDialog with that result, with
            // no click handler needed.
            var install = new Button { Text = "설치", DialogResult = DialogResult.OK, Bounds = new Rectangle(278,168,84,30) };
            var cancel = new Button { Text = "취소", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(372,168,84,30) };
            window.Controls.AddRange(new Control[]{logo,title,description,install,cancel});
            window.AcceptButton = install; window.CancelButton = cancel; return window;
        }
    }
    internal sealed class SetupProgress : Form {
        private readonly Label status;
        private readonly ProgressBar bar;
        private readonly Button cancel;
        /// <summary>
        /// cancelled is set on the UI thread and read by the worker in Report; canCancel is set by
        /// the worker and read by the UI thread.
        /// </summary>
        volatile bool cancelled, canCancel = true;
        bool finished;
        Exception failure;

        /// <summary>
        /// Only raises a flag; the work stops at its next Report call, which throws
        /// OperationCanceledException.
        /// </summary>
        void Cancel(object sender, EventArgs args) {
            if (!canCancel) return;
            cancelled = true; cancel.Enabled = false; status.Text = "안전하게 취소하는 중입니다…";
        }
        /// <summary>
        /// Until the worker's completion callback sets finished, every close attempt is refused and
        /// turned into a cancel request.
        /// </summary>
        void WindowClosing(object sender, FormClosingEventArgs args) {
            if (finished) return;
            args.Cancel = true;
            if (canCancel) cancel.PerformClick();
        }
        SetupProgress() : this(false) { }
        SetupProgress(bool updating) {
            Text = "LansaLin " + SetupOptions.ReleaseVersion + (updating ? " 업데이트" : " 설치");
            Font = new Font("맑은 고딕", 9.0f);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(480, 235);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false; MinimizeBox = false; ControlBox = false;
            var title = new Label { Text = updating ? "LansaLin을 새 버전으로 업데이트하고 있습니다" : "LansaLin 클라이언트를 설치하고 있습니다", AutoSize=false, Bounds = new Rectangle(24,20,432,28), Font = new Font(Font, FontStyle.Bold) };
            status = new Label { Text = "설치 준비 중", Bounds = new Rectangle(24,60,432,36) };
            bar = new ProgressBar { Bounds = new Rectangle(24,102,432,20), Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 25 };
            var note = new Label { Text = updating ? "준비가 끝나면 실행 중인 LansaLin 창을 종료합니다.\r\n업데이트 후 웹사이트에서 다시 입장해 주세요." : "설치가 끝날 때까지 기다려 주세요.\r\n설치 후 웹사이트에서 강의에 입장할 수 있습니다.", Bounds = new Rectangle(24,138,432,40), ForeColor = SystemColors.GrayText };
            cancel = new Button { Text = "취소", Bounds = new Rectangle(372,190,84,30) };
            cancel.Click += Cancel;
            Controls.AddRange(new Control[]{title,status,bar,note,cancel});
            FormClosing += WindowClosing;
        }

        /// <summary>
        /// In quiet mode the work runs on the calling thread with a no-op reporter, so its
        /// exceptions surface directly and it cannot be cancelled.
        /// </summary>
        internal static void Run(bool quiet, Action<Action<string,int>> work, bool updating = false) {
            if (quiet) { work(delegate { }); return; }
            Application.EnableVisualStyles();
            using(var window = new SetupProgress(updating)) {
                window.Shown += delegate {
                    // The work starts only after the window is shown, so a Report call's
                    // BeginInvoke never runs before the window handle exists.
                    ThreadPool.QueueUserWorkItem(delegate{
                        try { work(window.Report); }
                        catch (Exception error) { window.failure = error; }
                        finally { window.BeginInvoke((Action)(delegate { window.finished = true; window.Close(); })); }
                    });
                };
                // A stored failure, including a cancellation, is rethrown on the caller's thread
                // after the message loop ends.
                Application.Run(window); if (window.failure != null) throw window.failure;
            }
        }
        /// <summary>
        /// A negative percent shows the marquee with no percentage; -2 also disables cancel for
        /// good, since canCancel is never set back; 0 to 100 fills the bar.
        /// </summary>
        void Report(string message, int percent) {
            // The cancel check comes first, so even a -2 call throws once a cancel was requested.
            if (cancelled) throw new OperationCanceledException();
            if (percent == -2) canCancel = false;
            BeginInvoke((Action)(delegate {
                status.Text = message + (percent >= 0 ? " (" + percent + "%)" : "");
                cancel.Enabled = canCancel;
                bar.Style = percent < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
                // The text shows the raw number but the bar is clamped, e.g. 150 displays "(150%)"
                // with the bar at 100.
                if (percent >= 0) bar.Value = Math.Max(0, Math.Min(100, percent));
            }));
        }
    }
    /// <summary>
    /// Holds a manual-reset named event tied to one install directory; setting it is the only
    /// shutdown request sent before waiting and killing.
    /// </summary>
    internal sealed class UpdateInstallation : IDisposable {
        private readonly EventWaitHandle shutdown;
        private readonly string installDirectory;
        internal UpdateInstallation() : this(ClientUpdateProtocol.InstallDirectory) { }
        internal UpdateInstallation(string directory) {
            installDirectory = Path.GetFullPath(directory);
            shutdown = new EventWaitHandle(false, EventResetMode.ManualReset, ClientUpdateProtocol.SignalName(installDirectory));
        }
        internal static void ValidateVersion(string payload, string expected) {
            // This static check always uses the default install location, not a directory passed
            // to an instance.
            var current = ClientUpdateProtocol.InstalledExe; if (!File.Exists(current)) throw new IOException("설치된 클라이언트가 없습니다.");
            ClientUpdateProtocol.ValidateUpgrade(FileVersionInfo.GetVersionInfo(Path.Combine(payload,"LansaLin2027.exe")).FileVersion, expected, FileVersionInfo.GetVersionInfo(current).FileVersion);
        }
        /// <summary>
        /// Finds candidate processes by image name, then keeps only those whose main module path is
        /// that image inside installDirectory; the caller owns the returned processes.
        /// </summary>
        private Process[] InstalledClients() {
            var images = ClientInstall.OwnedExecutableNames(installDirectory);
            var processes = images.SelectMany(image => Process.GetProcessesByName(Path.GetFileNameWithoutExtension(image))).ToArray();
            var owned = new List<Process>(); try { foreach (var process in processes) {
                // Processes that have exited, deny access (Win32Exception) or exit during the
                // check are disposed and skipped.
                try { if (!process.HasExited && images.Any(image=>ClientUpdateProtocol.SamePath(process.MainModule.FileName,Path.Combine(installDirectory,image)))) owned.Add(process); else process.Dispose(); }
                catch (InvalidOperationException) { process.Dispose(); }
                catch (System.ComponentModel.Win32Exception) { process.Dispose(); }
            } return owned.ToArray(); } catch { foreach(var process in processes) process.Dispose(); throw; }
        }
        internal void StopClients() {
            // The list is taken before the event is set, so only processes found then are waited
            // for.
            var clients = InstalledClients(); shutdown.Set();
            try { var timer = Stopwatch.StartNew(); foreach (var client in clients) {
                // All clients share one 15-second budget: if the first takes 12 s the next gets 3
                // s, and once it is used up each client is killed and given 5 s.
                var remaining = Math.Max(0,15000-(int)timer.ElapsedMilliseconds);
                if (!client.WaitForExit(remaining)) { client.Kill(); if (!client.WaitForExit(5000)) throw new IOException("실행 중인 LansaLin을 종료하지 못했습니다."); }
            }} finally { foreach(var client in clients) client.Dispose(); }
        }
        /// <summary>
        /// Updates skip the check; otherwise returns false when no installed client runs, true when
        /// the user confirms, and throws OperationCanceledException when quiet mode cannot ask or
        /// the user declines.
        /// </summary>
        internal bool ConfirmClientShutdown(bool updating, bool quiet, Func<bool> confirm) { if (updating) return true; var clients=InstalledClients(); try { if (clients.Length==0) return false; if (quiet || !confirm()) throw new OperationCanceledException(); return true; } finally { foreach(var client in clients) client.Dispose(); } }
        /// <summary>
        /// Resetting before disposing stops the named event from staying set for other handles
        /// still open on it.
        /// </summary>
        public void Dispose() { shutdown.Reset(); shutdown.Dispose(); }
    }
    internal static partial class DesktopShortcut {
        private static string Image(string directory) { return Path.GetFullPath(Path.Combine(directory, "LansaLin2027.exe")); }
        private static string Link(string desktop) { return Path.Combine(desktop, "LansaLin2027.lnk"); }
        internal static void Create(string directory, string desktop) {
            var shortcut = Link(desktop);
            // An existing link that targets something else, or cannot be read, is never
            // overwritten; an owned one is replaced by Save.
            if (File.Exists(shortcut) && !IsOwned(shortcut, Image(directory))) throw new IOException("바탕화면의 LansaLin 바로가기가 다른 프로그램을 가리킵니다.");
            Directory.CreateDirectory(desktop);
            var raw = new ShellLink(); try {
                IShellLinkW link = (IShellLinkW) raw;
                link.SetPath(Image(directory)); link.SetArguments(""); link.SetWorkingDirectory(Path.GetFullPath(directory));
                // Show command 1 opens the program in a normal window.
                link.SetDescription("LansaLin 실행"); link.SetIconLocation(Image(directory),0); link.SetShowCmd(1);
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)raw).Save(shortcut,true);
            } finally { Marshal.FinalReleaseComObject(raw); }
        }
        internal static void Remove(string directory, string desktop) { var shortcut = Link(desktop); if (File.Exists(shortcut) && IsOwned(shortcut, Image(directory))) File.Delete(shortcut); }
        /// <summary>
        /// Reads the link's raw target with flag 4 (SLGP_RAWPATH) into a 32768-character buffer and
        /// compares full paths case-insensitively.
        /// </summary>
        private static bool IsOwned(string path, string image) {
            var raw = new ShellLink(); try {
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)raw).Load(path,0);
                var builder = new StringBuilder(32768);
                ((IShellLinkW)raw).GetPath(builder,builder.Capacity,IntPtr.Zero,4);
                return string.Equals(Path.GetFullPath(builder.ToString()),image,StringComparison.OrdinalIgnoreCase);
            } catch (COMException) { return false; } catch (ArgumentException) { return false; } finally { Marshal.FinalReleaseComObject(raw); }
        }
        /// <summary>
        /// COM calls go by vtable slot, so these methods must keep this order and the unused ones
        /// must stay declared.
        /// </summary>
        [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellLinkW {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int count, IntPtr data, uint flags);
            void GetIDList(out IntPtr id); void SetIDList(IntPtr id);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder text, int count);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string text);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int count);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string path);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int count);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
            void GetHotkey(out short key); void SetHotkey(short key);
            void GetShowCmd(out int command); void SetShowCmd(int command);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int count, out int index);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
            void Resolve(IntPtr window, uint flags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
        }
    }
}
