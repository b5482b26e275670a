/*
 * Runs the built setup executables end to end as child Mono processes and checks what they leave
 * behind: the installed files and their list, registry keys (which Mono keeps as folders holding a
 * values.xml), and the desktop shortcut file. xUnit builds a new instance for each test, so each
 * test gets a fresh temporary HOME. The constructor creates it and Dispose deletes it, so the
 * install folder, registry and desktop paths derived from it never overlap between tests. Run
 * waits for each process and returns its exit code. Helpers then read registry values, the
 * shortcut's path line and the installed client's file version.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace LansaLin.Tests {
    /// <summary>
    /// Each job runs the built setup under Mono in a HOME of its own, with the shell stand-ins on
    /// LD_LIBRARY_PATH; Mono keeps that HOME's registry under .mono/registry.
    /// </summary>
    public sealed class JobTests : IDisposable {
        /// <summary>
        /// Test output folder, holding the setup, a newer setup under "newer", and the libraries
        /// handed to LD_LIBRARY_PATH.
        /// </summary>
        static readonly string Built = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Setup = Path.Combine(Built, "LansaLin2027Setup.exe"), NewerSetup = Path.Combine(Built, "newer", "LansaLin2027Setup.exe");
        /// <summary>
        /// Files a quiet install must create. The installed-files list itself is last, and the list
        /// names only the first three.
        /// </summary>
        static readonly string[] Listed = { "LansaLin2027.exe", "LansaLin2027.exe.config", "LansaLin2027-Uninstall.exe", "LansaLin2027-installed-files.txt" };
        /// <summary>
        /// Key paths under CurrentUser, written in lower case to match the folder layout that Key
        /// builds.
        /// </summary>
        const string Protocol = "software/classes/lansalin2027", Uninstall = "software/microsoft/windows/currentversion/uninstall/lansalin2027client";
        readonly string home = Path.Combine(Path.GetTempPath(), "lansalin-test-" + Guid.NewGuid().ToString("N"));

        string Install { get { return Path.Combine(home, ".local", "share", "Programs", "LansaLin2027"); } }
        string Client { get { return Path.Combine(Install, "LansaLin2027.exe"); } }
        string Shortcut { get { return Path.Combine(home, "Desktop", "LansaLin2027.lnk"); } }
        string Key(string key) { return Path.Combine(home, ".mono", "registry", "CurrentUser", key); }

        int Run(string program, params string[] args) {
            // Every argument is wrapped in double quotes and joined with spaces, so paths with
            // spaces arrive as one argument. UseShellExecute must be false for the environment
            // changes below to apply.
            var info = new ProcessStartInfo("mono", string.Join(" ", new[] { program }.Concat(args).Select(arg => "\"" + arg + "\""))) { UseShellExecute = false };
            info.EnvironmentVariables["HOME"] = home;
            info.EnvironmentVariables["LD_LIBRARY_PATH"] = Built;
            // Without these variables, data and config locations fall back to their defaults under
            // HOME, matching Install.
            info.EnvironmentVariables.Remove("XDG_DATA_HOME"); info.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            using (var process = Process.Start(info)) {
                // A hang fails the test after two minutes instead of blocking the run; ExitCode is
                // then never read.
                Assert.True(process.WaitForExit(120000), program + " did not exit");
                return process.ExitCode;
            }
        }

        string Value(string key, string name) {
            var values = Path.Combine(Key(key), "values.xml");
            // Returns null when the key has no values.xml or no value of that name. An empty name
            // selects the key's default value.
            return File.Exists(values) ? XDocument.Load(values).Root.Elements("value").Where(value => (string)value.Attribute("name") == name).Select(value => value.Value).FirstOrDefault() : null;
        }

        /// <summary>
        /// The shortcut is read as text; Single demands exactly one "path=" line, and Substring(5)
        /// drops that prefix.
        /// </summary>
        string ShortcutTarget() { return File.ReadAllLines(Shortcut).Single(line => line.StartsWith("path=")).Substring(5); }

        string InstalledVersion() { return FileVersionInfo.GetVersionInfo(Client).FileVersion; }

        public JobTests() { Directory.CreateDirectory(home); }

        /// <summary>
        /// IOException is swallowed so a leftover temporary folder cannot fail an otherwise passing
        /// test.
        /// </summary>
        public void Dispose() { try { Directory.Delete(home, true); } catch (IOException) { } }

        [Fact]
        public void QuietInstallPlacesFilesProtocolUninstallEntryAndShortcut() {
            Assert.Equal(0, Run(Setup, "/quiet"));
            foreach (var file in Listed) Assert.True(File.Exists(Path.Combine(Install, file)), file);
            // The list must name exactly the first three files, in that order.
            Assert.Equal(Listed.Take(3), File.ReadAllLines(Path.Combine(Install, "LansaLin2027-installed-files.txt")));
            Assert.Equal("\"" + Client + "\" \"%1\"", Value(Protocol + "/shell/open/command", ""));
            Assert.Equal("\"" + Path.Combine(Install, "LansaLin2027-Uninstall.exe") + "\"", Value(Uninstall, "UninstallString"));
            Assert.Equal("3.0.0.0", Value(Uninstall, "DisplayVersion"));
            Assert.Equal(Client, ShortcutTarget());
        }

        [Fact]
        public void UpdateReplacesAnOlderClientOnlyWithAStrictlyNewerOne() {
            Assert.Equal(0, Run(Setup, "/quiet"));
            Assert.Equal(1, Run(NewerSetup, "/quiet", "/update=3.1.0", "extra"));
            Assert.Equal("3.0.0.0", InstalledVersion());
            // Accepted: the announced 3.1.0 matches the newer setup and is above the installed
            // 3.0.0.
            Assert.Equal(0, Run(NewerSetup, "/quiet", "/update=3.1.0"));
            Assert.Equal("3.1.0.0", InstalledVersion());
            Assert.Equal("3.1.0.0", Value(Uninstall, "DisplayVersion"));
            // Repeating the same version, or offering 3.0.0 below 3.1.0, is refused, so only
            // strictly newer versions pass.
            Assert.Equal(1, Run(NewerSetup, "/quiet", "/update=3.1.0"));
            Assert.Equal(1, Run(Setup, "/quiet", "/update=3.0.0"));
            Assert.Equal("3.1.0.0", InstalledVersion());
            foreach (var file in Listed) Assert.True(File.Exists(Path.Combine(Install, file)), file);
        }

        [Fact]
        public void InstalledUninstallerRemovesListedFilesKeysAndShortcutOnly() {
            Assert.Equal(0, Run(Setup, "/quiet"));
            File.WriteAllText(Path.Combine(Install, "settings.ini"), "kept");
            // The installed uninstaller hands the removal to a copy of itself and returns at once.
            Assert.Equal(0, Run(Path.Combine(Install, "LansaLin2027-Uninstall.exe"), "/quiet"));
            // Polls every 200 ms for up to 60 s until the uninstall key folder is gone; the
            // assertions below decide the outcome either way.
            for (var timer = Stopwatch.StartNew(); Directory.Exists(Key(Uninstall)) && timer.Elapsed.TotalSeconds < 60;) Thread.Sleep(200);
            foreach (var file in Listed) Assert.False(File.Exists(Path.Combine(Install, file)), file);
            Assert.False(Directory.Exists(Key(Protocol)));
            Assert.False(Directory.Exists(Key(Uninstall)));
            Assert.False(File.Exists(Shortcut));
            // A file not named in the list survives the uninstall.
            Assert.Equal("kept", File.ReadAllText(Path.Combine(Install, "settings.ini")));
        }

        [Fact]
        public void RemoveRefusesAFolderOtherThanTheDefault() {
            Assert.Equal(0, Run(Setup, "/quiet"));
            var other = Path.Combine(home, "Other");
            Directory.CreateDirectory(other);
            File.Copy(Path.Combine(Install, "LansaLin2027-installed-files.txt"), Path.Combine(other, "LansaLin2027-installed-files.txt"));
            // Removal pointed at a non-default folder exits with 1 and touches neither that folder
            // nor the real install.
            Assert.Equal(1, Run(Setup, "/remove", other, "0", "/quiet"));
            Assert.True(File.Exists(Path.Combine(other, "LansaLin2027-installed-files.txt")));
            foreach (var file in Listed) Assert.True(File.Exists(Path.Combine(Install, file)), file);
            Assert.Equal(Client, ShortcutTarget());
        }

        [Fact]
        public void InstallStopsWhenTheProtocolBelongsToAnotherProgram() {
            var command = Key(Protocol + "/shell/open/command");
            Directory.CreateDirectory(command);
            // Writes a default value in Mono's values.xml format that points the protocol at
            // another program.
            var foreign = new XElement("values", new XElement("value", new XAttribute("name", ""), new XAttribute("type", "string"), "\"/opt/other/other.exe\" \"%1\""));
            foreign.Save(Path.Combine(command, "values.xml"));
            Assert.Equal(1, Run(Setup, "/quiet"));
            Assert.Equal("\"/opt/other/other.exe\" \"%1\"", Value(Protocol + "/shell/open/command", ""));
            // Passes if the install folder is missing or empty.
            Assert.False(Directory.Exists(Install) && Directory.EnumerateFileSystemEntries(Install).Any());
            Assert.False(Directory.Exists(Key(Uninstall)));
            Assert.False(File.Exists(Shortcut));
        }
    }
}
