/*
 * End-to-end tests of the installer against a local HTTP server run from a Python script. Each
 * test gets a fresh scratch folder for install and runtime, and a cleared uninstall registry key.
 * One test drives the wizard by clicking buttons by caption and pumping messages until an enabled
 * finish button appears. The others start Installer directly and block on its Finished event. The
 * tests change the process-wide current directory and environment, and share the desktop shortcut
 * and registry key, so parallel execution is turned off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LingDa.Installer.Tests
{
    /// <summary>The stand-in update server from stubs/, on a free loopback port.</summary>
    public sealed class UpdateServer : IDisposable
    {
        /// <summary>
        /// Found by walking up from the test binary folder to the first folder containing
        /// stubs/update_server.py.
        /// </summary>
        public static readonly string Root = FindRoot();
        private readonly Process _process;
        public readonly string Url;

        public UpdateServer()
        {
            // Port 0 lets the system pick a free port, and the listener is stopped so the script
            // can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The script gets the port, the version "1.0.0" and a notes text; the wizard test
            // later expects that version in VERSION and the registry.
            _process = Process.Start(new ProcessStartInfo("python3",
                "\"" + Path.Combine(Root, "stubs", "update_server.py") + "\" " + port + " 1.0.0 首个版本")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            Url = "http://127.0.0.1:" + port + "/update";
            // Polls the manifest up to 100 times, 100 ms apart (about ten seconds), before giving
            // up.
            for (var i = 0; i < 100; i++)
            {
                try { new WebClient().DownloadString(Url + "/manifest.json"); return; }
                catch (WebException) { Thread.Sleep(100); }
            }
            throw new Exception("update server did not start");
        }

        private static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "update_server.py"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public void Dispose()
        {
            _process.Kill();
        }
    }

    public class InstallTests : IClassFixture<UpdateServer>, IDisposable
    {
        /// <summary>
        /// A GUID name gives every test instance its own folder.
        /// </summary>
        private readonly string _scratch = Path.Combine(Path.GetTempPath(), "lingda-test-" + Guid.NewGuid().ToString("N"));
        private readonly string _installDir;
        private readonly string _runtimeDir;
        /// <summary>
        /// This is the real user's desktop, not the scratch folder, so Dispose deletes the link
        /// explicitly.
        /// </summary>
        private readonly string _desktopLink = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Product.Name + ".lnk");

        public InstallTests(UpdateServer server)
        {
            Directory.CreateDirectory(_scratch);
            // The wizard test looks for the Start-menu link under this folder, so relative paths
            // must resolve here.
            Environment.CurrentDirectory = _scratch;
            _installDir = Path.Combine(_scratch, "app");
            _runtimeDir = Path.Combine(_scratch, "runtime");
            // Every test points the installer at this server unless it overrides the variable.
            Environment.SetEnvironmentVariable("LINGDA_UPDATE_URL", server.Url);
            // Passing false avoids an exception when the key does not exist.
            Registry.CurrentUser.DeleteSubKeyTree(Product.RegistryKey, false);
        }

        public void Dispose()
        {
            // Leaving the scratch folder before deleting it keeps the current directory valid
            // afterwards.
            Environment.CurrentDirectory = Path.GetTempPath();
            Directory.Delete(_scratch, true);
            File.Delete(_desktopLink);
            Registry.CurrentUser.DeleteSubKeyTree(Product.RegistryKey, false);
        }

        [Fact]
        public void WizardInstallsFromTheUpdateServer()
        {
            using (var window = new MainWindow())
            {
                window.Show();
                // Moves past the first page. The next page's first two text boxes, in control
                // order, are taken as the install and runtime folders.
                Click(window, "下一步");
                var boxes = All(window).OfType<TextBox>().ToList();
                boxes[0].Text = _installDir;
                boxes[1].Text = _runtimeDir;
                Click(window, "开始安装");
                // Waits up to 600 × 100 ms, about a minute, pumping messages so handlers
                // marshalled onto the UI thread can run.
                for (var i = 0; i < 600 && Find(window, "完成") == null; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(100);
                }
                Assert.NotNull(Find(window, "完成"));
            }

            Assert.True(File.Exists(Path.Combine(_installDir, "launch.ps1")));
            Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(_installDir, "VERSION")));
            // The DEPS stamp is expected to equal the SHA-256 of the served package's
            // requirements.txt.
            Assert.Equal(Sha256(Path.Combine(UpdateServer.Root, "stubs", "package", "requirements.txt")),
                File.ReadAllText(Path.Combine(_runtimeDir, "DEPS")));
            Assert.True(File.Exists(Path.Combine(_installDir, "uninstall.exe")));
            var launch = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" +
                         Path.Combine(_installDir, "launch.ps1") + "\"";
            // Links written by the shell object used here are text files of three lines: target,
            // arguments and working folder.
            foreach (var link in new[] { Path.Combine(_scratch, Product.Vendor, Product.Name + ".lnk"), _desktopLink })
            {
                var lines = File.ReadAllLines(link);
                Assert.EndsWith("powershell.exe", lines[0]);
                Assert.Equal(new[] { launch, _installDir }, lines.Skip(1));
            }
            using (var key = Registry.CurrentUser.OpenSubKey(Product.RegistryKey))
            {
                Assert.Equal(Product.FullName, key.GetValue("DisplayName"));
                Assert.Equal("1.0.0", key.GetValue("DisplayVersion"));
                Assert.Equal(_installDir, key.GetValue("InstallLocation"));
                Assert.Equal(_runtimeDir, key.GetValue("RuntimeLocation"));
                Assert.Equal("\"" + Path.Combine(_installDir, "uninstall.exe") + "\" /uninstall", key.GetValue("UninstallString"));
                Assert.Equal(1, key.GetValue("NoModify"));
            }
        }

        [Fact]
        public void ChecksumThatDiffersInstallsNothing()
        {
            // Builds a file-URL update source whose manifest hash is not the package's hash.
            var folder = Path.Combine(_scratch, "update");
            Directory.CreateDirectory(folder);
            using (var zip = ZipFile.Open(Path.Combine(folder, "pkg.zip"), ZipArchiveMode.Create))
            {
                zip.CreateEntry("launch.ps1");
            }
            File.WriteAllText(Path.Combine(folder, "manifest.json"),
                "{\"version\":\"2.0\",\"url\":\"pkg.zip\",\"sha256\":\"" + new string('0', 64) + "\",\"deps\":\"x\"}");
            // With the trailing slash forced by the installer, "manifest.json" and "pkg.zip"
            // resolve inside this folder.
            Environment.SetEnvironmentVariable("LINGDA_UPDATE_URL", new Uri(folder).AbsoluteUri);

            var result = RunInstaller();

            Assert.False(result.Item1);
            // A failure message must name the log file.
            Assert.Contains("LingDa-install.log", result.Item2);
            Assert.False(File.Exists(Path.Combine(_installDir, "launch.ps1")));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Product.RegistryKey));
        }

        [Fact]
        public void SecondInstallSkipsPip()
        {
            Assert.True(RunInstaller().Item1);
            var deps = Path.Combine(_runtimeDir, "DEPS");
            // If the second run repeated pip, DEPS would be rewritten and this timestamp would
            // change.
            var stamp = new DateTime(2020, 1, 1);
            File.SetLastWriteTime(deps, stamp);

            var again = RunInstaller();

            Assert.True(again.Item1, again.Item2);
            Assert.Equal(stamp, File.GetLastWriteTime(deps));
        }

        private Tuple<bool, string> RunInstaller()
        {
            var done = new ManualResetEvent(false);
            Tuple<bool, string> result = null;
            // CUDA and the desktop shortcut are off here.
            var installer = new Installer(_installDir, _runtimeDir, false, false);
            installer.Finished += (ok, message) => { result = Tuple.Create(ok, message); done.Set(); };
            installer.Start();
            // Finished sets result before done.Set, so reading it after WaitOne sees the value;
            // there is a 60-second limit.
            Assert.True(done.WaitOne(60000));
            return result;
        }

        private static string Sha256(string path)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Depth-first, parent before children, across every nested container.
        /// </summary>
        private static IEnumerable<Control> All(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (var inner in All(child)) yield return inner;
            }
        }

        private static Button Find(Control window, string text)
        {
            // Disabled buttons are ignored, so a button that exists but is disabled counts as
            // absent (null).
            return All(window).OfType<Button>().FirstOrDefault(b => b.Text == text && b.Enabled);
        }

        private static void Click(Control window, string text)
        {
            // If no enabled button has that text, this throws and fails the test.
            Find(window, text).PerformClick();
            Application.DoEvents();
        }
    }
}
