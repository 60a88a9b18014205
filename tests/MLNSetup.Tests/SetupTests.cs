/*
 * Integration tests that run the setup executable in separate processes with silent flags, then
 * check the installed files, the manifest, the log and the HKCU uninstall key. Each test gets its
 * own fresh temporary root, deleted in Dispose. Uninstalls run the copy of the uninstaller in the
 * installed folder, with the repository's stubs folder first on PATH. Confirmation and result
 * boxes are clicked on the X display through xdotool. The setup window test drives SetupForm
 * in-process and pumps its message loop.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using MLNSetup;
using Xunit;

// The jobs share the HKCU uninstall key and Core's log, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MLNSetup.Tests
{
    public class SetupTests : IDisposable
    {
        private readonly string _root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mlnsetup_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The tests run the assembly that contains Core as the setup executable.
        /// </summary>
        private static readonly string SetupExe = typeof(Core).Assembly.Location;

        public SetupTests() { System.IO.Directory.CreateDirectory(_root); }

        /// <summary>
        /// Cleanup errors are swallowed so that leftovers never fail a test.
        /// </summary>
        public void Dispose() { try { System.IO.Directory.Delete(_root, true); } catch { } }

        /// <summary>
        /// P("app", "x") gives _root/app/x.
        /// </summary>
        private string P(params string[] parts) { return System.IO.Path.Combine(new[] { _root }.Concat(parts).ToArray()); }

        private static int Run(string exe, string args, string pathPrefix = null, Action whileRunning = null)
        {
            var psi = new System.Diagnostics.ProcessStartInfo(exe, args) { UseShellExecute = false };
            // Prepends pathPrefix to PATH for the child process only.
            if (pathPrefix != null) psi.EnvironmentVariables["PATH"] = pathPrefix + System.IO.Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using (var p = System.Diagnostics.Process.Start(psi))
            {
                // Runs before the wait, so it can interact with the child's windows while the
                // child is still running.
                if (whileRunning != null) whileRunning();
                Assert.True(p.WaitForExit(60000), exe + " " + args + " did not exit");
                return p.ExitCode;
            }
        }

        private int SilentInstall(string dir, string more = "")
        {
            // Quoting each switch keeps paths with spaces intact; shortcuts and the log go under
            // the test root.
            return Run(SetupExe, "/S \"/D=" + dir + "\" \"/SHORTCUTDIR=" + P("sc") + "\" \"/LOG=" + P("install.log") + "\" " + more);
        }

        private static string KeyLocation()
        {
            // Returns null when the uninstall key is missing.
            using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Core.UninstallKeyPath))
                return k == null ? null : k.GetValue("InstallLocation") as string;
        }

        // Never run the uninstall in-process: SelfDelete would delete the test runner's executable.
        private static int Uninstall(string dir, string args, Action whileRunning = null)
        {
            // Walks up from the test binaries until a folder that contains "stubs" is found.
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!System.IO.Directory.Exists(System.IO.Path.Combine(d, "stubs"))) d = System.IO.Path.GetDirectoryName(d);
            return Run(System.IO.Path.Combine(dir, Core.UninstallExeName), args, System.IO.Path.Combine(d, "stubs"), whileRunning);
        }

        // Clicks the button of a message box, waiting for it to appear (xdotool on the X display).
        private static void Click(string button)
        {
            // search --sync waits for a window titled exactly as the button, then clicks 10 pixels
            // inside it; xdotool must exit with 0.
            Assert.Equal(0, Run("xdotool", "search --sync --name \"^" + button + "$\" mousemove --window %1 10 10 click 1"));
        }

        private static void WaitGone(string dir)
        {
            // Polls every 100 ms for up to 10 seconds, because the folder is removed after the
            // uninstaller process has already exited.
            var deadline = DateTime.Now.AddSeconds(10);
            while (System.IO.Directory.Exists(dir) && DateTime.Now < deadline) System.Threading.Thread.Sleep(100);
            Assert.False(System.IO.Directory.Exists(dir));
        }

        private static string[] PayloadFiles() { return Core.LoadPayload().Select(e => e.Rel).ToArray(); }

        [Fact]
        public void SetupWindow_installs_the_payload()
        {
            string dir = P("窗口 安装");
            // /NORUN keeps the program from starting after the install, and /NOREG leaves the
            // registry untouched.
            using (var form = new SetupForm(Options.Parse(new[] { "/D=" + dir, "/NORUN", "/NOREG", "/SHORTCUTDIR=" + P("sc") })))
            {
                form.Show();
                ((Button)form.AcceptButton).PerformClick();
                var deadline = DateTime.Now.AddSeconds(30);
                // Worker callbacks arrive through BeginInvoke, so the loop pumps messages with
                // DoEvents while it waits up to 30 seconds for a label reading "installation
                // complete".
                while (!form.Controls.OfType<Label>().Any(l => l.Text == "安装完成") && DateTime.Now < deadline) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
                foreach (var rel in PayloadFiles()) Assert.True(System.IO.File.Exists(System.IO.Path.Combine(dir, rel)), rel);
                Assert.True(System.IO.File.Exists(System.IO.Path.Combine(dir, Core.ManifestName)));
            }
        }

        [Fact]
        public void Silent_install_writes_files_manifest_uninstaller_log_and_key()
        {
            string dir = P("My Apps", "MLN");
            Assert.Equal(0, SilentInstall(dir));
            foreach (var rel in PayloadFiles().Concat(new[] { Core.ManifestName, Core.UninstallExeName })) Assert.True(System.IO.File.Exists(System.IO.Path.Combine(dir, rel)), rel);
            // The last log line must report INSTALL OK.
            Assert.Contains("INSTALL OK", System.IO.File.ReadAllLines(P("install.log")).Last());
            Assert.Equal(dir, KeyLocation());

            // The key is removed first so the /NOREG install can be shown not to create it; false
            // means a missing key does not throw.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(Core.UninstallKeyPath, false);
            Assert.Equal(0, SilentInstall(P("noreg"), "/NOREG"));
            Assert.Null(KeyLocation());
        }

        [Fact]
        public void Refused_folder_gives_2_and_cancel_gives_3_without_manifest()
        {
            string err;
            Assert.Null(Core.ValidateDir("", out err));
            Assert.Null(Core.ValidateDir(System.IO.Path.GetPathRoot(_root), out err));
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The profile folder is refused even with a trailing separator, while a folder inside
            // it is accepted and returned unchanged.
            Assert.Null(Core.ValidateDir(home + System.IO.Path.DirectorySeparatorChar, out err));
            Assert.Equal(System.IO.Path.Combine(home, "MLN"), Core.ValidateDir(System.IO.Path.Combine(home, "MLN"), out err));
            // A refused folder makes the silent setup exit with 2.
            Assert.Equal(2, SilentInstall(System.IO.Path.GetPathRoot(_root)));

            var o = Options.Parse(new[] { "/S", "/D=" + P("cancelled"), "/NOREG", "/NOSHORTCUT" });
            o.Cancel = true;
            // With Cancel set beforehand and no progress receiver, DoInstall returns 3 and writes
            // no manifest.
            Assert.Equal(3, Core.DoInstall(o, null));
            Assert.False(System.IO.File.Exists(P("cancelled", Core.ManifestName)));
        }

        [Fact]
        public void Reinstall_deletes_files_of_the_old_manifest_and_keeps_user_files()
        {
            string dir = P("app");
            Assert.Equal(0, SilentInstall(dir, "/NOREG"));
            System.IO.File.WriteAllText(P("app", "dropped.dll"), "old");
            // Lists an extra file in the old manifest, so the reinstall must delete it while
            // keeping user.txt, which no manifest lists.
            System.IO.File.AppendAllText(P("app", Core.ManifestName), "\ndropped.dll");
            System.IO.File.WriteAllText(P("app", "user.txt"), "mine");
            Assert.Equal(0, SilentInstall(dir, "/NOREG"));
            Assert.False(System.IO.File.Exists(P("app", "dropped.dll")));
            Assert.True(System.IO.File.Exists(P("app", "user.txt")));
            // The new manifest lists exactly the payload files.
            Assert.Equal(PayloadFiles().OrderBy(r => r), System.IO.File.ReadAllLines(P("app", Core.ManifestName)).OrderBy(r => r));
        }

        [Fact]
        public void Options_parse_flags_in_any_case_and_the_rules_between_them()
        {
            // Lowercase switches are accepted, quotes around the /d value are stripped, and
            // /noshortcut clears both shortcut choices.
            var o = Options.Parse(new[] { "/d=\"a b\"", "/noshortcut", "/NoReg", "/silent", "/Log=x.log" });
            Assert.Equal("a b", o.Dir);
            Assert.True(o.Silent && o.NoShortcut && o.NoReg);
            Assert.False(o.Desktop || o.StartMenu);
            Assert.Equal("x.log", o.LogPath);
            var u = Options.Parse(new[] { "/U", "/S" });
            // /U with /S never runs the program afterwards.
            Assert.True(u.Uninstall && u.Silent && !u.RunAfter);
        }

        [Fact]
        public void Silent_uninstall_finds_the_folder_by_key_and_keeps_user_files()
        {
            string dir = P("app");
            Assert.Equal(0, SilentInstall(dir));
            System.IO.Directory.CreateDirectory(P("app", "methods"));
            System.IO.File.WriteAllText(P("app", "methods", "m1.txt"), "mine");
            // Without /D, the uninstaller finds the folder through the registry key; the user file
            // under methods survives.
            Assert.Equal(0, Uninstall(dir, "/S /uninstall"));
            foreach (var rel in PayloadFiles().Concat(new[] { Core.ManifestName })) Assert.False(System.IO.File.Exists(System.IO.Path.Combine(dir, rel)), rel);
            Assert.True(System.IO.File.Exists(P("app", "methods", "m1.txt")));
            Assert.Null(KeyLocation());
        }

        [Fact]
        public void Silent_uninstall_then_deletes_itself_and_the_empty_folder()
        {
            string dir = P("app");
            Assert.Equal(0, SilentInstall(dir));
            // Once the uninstaller has exited, the whole folder, including the uninstaller itself,
            // must disappear.
            Assert.Equal(0, Uninstall(dir, "/S /uninstall \"/D=" + dir + "\""));
            WaitGone(dir);
        }

        [Fact]
        public void Uninstall_with_confirmation_deletes_itself_after_the_result_box_is_closed()
        {
            string dir = P("app");
            Assert.Equal(0, SilentInstall(dir));
            // The result box stays open longer than the self-delete script's one-second wait.
            Assert.Equal(0, Uninstall(dir, "/uninstall", () => { Click("Yes"); System.Threading.Thread.Sleep(3000); Click("OK"); }));
            WaitGone(dir);
        }
    }
}
