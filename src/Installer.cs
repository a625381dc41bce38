/*
 * Runs the whole install on one worker thread. Start clears the log and launches Run. Run finds or
 * installs a Python interpreter, downloads and hash-checks the program package, and runs pip
 * unless the runtime's DEPS stamp already matches. It then writes shortcuts and the uninstall
 * registry entry. Every message is appended to a temp log and raised through Progress, and the
 * result comes through Finished; both events fire on the worker thread, so UI subscribers must
 * marshal themselves. Cancel shares _lock with RunProcess, and the cancel flag is checked between
 * steps.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LingDa.Installer
{
    /// <summary>
    /// The install job behind the progress page: Python, the program, the runtime, shortcuts and
    /// the uninstall entry, in that order, on a background thread.
    /// </summary>
    internal sealed class Installer
    {
        private readonly string _installDir;
        private readonly string _runtimeDir;
        private readonly bool _useCuda;
        private readonly bool _desktopShortcut;
        /// <summary>
        /// A fixed name in the temp folder, so each run reuses the same file and failure messages
        /// can name it.
        /// </summary>
        private readonly string _logPath = Path.Combine(Path.GetTempPath(), "LingDa-install.log");
        private readonly object _lock = new object();
        /// <summary>
        /// The process RunProcess is waiting on, or null between processes; read and written only
        /// under _lock.
        /// </summary>
        private Process _child;
        /// <summary>
        /// Volatile so the worker thread sees a flag set by Cancel from another thread without
        /// taking the lock.
        /// </summary>
        private volatile bool _cancelled;

        /// <summary>(stage, percent, log line); null leaves that part, a negative percent the bar.</summary>
        public event Action<string, int, string> Progress;

        /// <summary>(ok, message); on failure the message is the reason and names the log file.</summary>
        public event Action<bool, string> Finished;

        public Installer(string installDir, string runtimeDir, bool useCuda, bool desktopShortcut)
        {
            _installDir = installDir;
            _runtimeDir = runtimeDir;
            _useCuda = useCuda;
            _desktopShortcut = desktopShortcut;
        }

        public void Start()
        {
            // Truncating before the thread starts keeps lines from an earlier run out of this log.
            File.WriteAllText(_logPath, "");
            // A background thread does not keep the program alive if the window closes
            // mid-install.
            new Thread(Run) { IsBackground = true }.Start();
        }

        /// <summary>Kills the child process being waited on; no later step runs.</summary>
        public void Cancel()
        {
            // Set before taking the lock. If RunProcess holds the lock while starting a child, it
            // has either seen this flag and refused to start, or it has already stored the child,
            // which is killed here.
            _cancelled = true;
            lock (_lock)
            {
                // Kill can throw if the child exits between the check and the call; that is
                // ignored because the waiting thread raises the cancellation itself.
                try { if (_child != null && !_child.HasExited) _child.Kill(); } catch { }
            }
        }

        private void Run()
        {
            try
            {
                Report("检查系统环境", 5, "安装程序 " + Product.FullName);
                var baseUrl = (Environment.GetEnvironmentVariable("LINGDA_UPDATE_URL") ?? Product.BaseUrl).TrimEnd('/') + "/";
                var python = FindPython(baseUrl);

                // The percentages 20, 40, 85 and 95 are fixed milestones; inner steps report -1 so
                // the bar stays where it is.
                Step("下载程序", 20);
                var manifest = InstallProgram(baseUrl);

                Step("安装运行环境", 40);
                InstallRuntime(python, manifest);

                Step("创建快捷方式", 85);
                CreateShortcuts();

                Step("注册卸载项", 95);
                Register(manifest);

                Report("安装完成", 100, "安装完成：" + _installDir);
                Finished?.Invoke(true, "安装完成");
            }
            catch (Exception ex)
            {
                // Cancellation also lands here, as an OperationCanceledException, so the caller
                // sees it as a failure carrying its message.
                Log("失败：" + ex.Message);
                Finished?.Invoke(false, ex.Message + "\r\n完整日志：" + _logPath);
            }
        }

        private void Step(string stage, int percent)
        {
            // A cancel made while no child process is running takes effect only at the next step
            // boundary.
            ThrowIfCancelled();
            Report(stage, percent, "== " + stage);
        }

        private void ThrowIfCancelled()
        {
            if (_cancelled) throw new OperationCanceledException("安装已取消。");
        }

        private void Report(string stage, int percent, string line)
        {
            // A null line updates stage and percent without writing to the log.
            if (line != null) Log(line);
            Progress?.Invoke(stage, percent, line);
        }

        private void Log(string line)
        {
            // Child output arrives on thread-pool threads through the data-received events, so
            // appends from several threads are serialised here.
            lock (_lock) File.AppendAllText(_logPath, line + Environment.NewLine);
        }

        private string FindPython(string baseUrl)
        {
            var pythonDir = Path.Combine(_runtimeDir, "python");
            var local = Path.Combine(pythonDir, "python.exe");
            // A Python already installed into the runtime folder wins over any system one.
            if (File.Exists(local)) return local;

            var output = new StringBuilder();
            try
            {
                // Win32Exception means no "python" could be started; that case and a wrong version
                // both fall through to downloading. Stdout and stderr both feed output, and only
                // text starting "Python 3.11" is accepted, so "Python 3.12.1" is rejected.
                var found = RunProcess("python", "--version", line => output.Append(line)) == 0;
                var version = output.ToString().Trim();
                if (found && version.StartsWith("Python 3.11", StringComparison.Ordinal))
                {
                    Report(null, -1, "使用系统的 " + version);
                    // Returning the bare name makes the later pip call resolve python through PATH
                    // again.
                    return "python";
                }
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }

            Report(null, -1, "没有找到 Python 3.11，下载安装……");
            var setup = Path.Combine(Path.GetTempPath(), "python-3.11.9-amd64.exe");
            Download(baseUrl + "python-3.11.9-amd64.exe", setup);
            var code = RunProcess(setup, "/quiet InstallAllUsers=0 PrependPath=0 Include_launcher=0 TargetDir=\"" + pythonDir + "\"", null);
            // Success needs both a zero exit code and python.exe in the runtime folder, which is
            // also what makes the next run reuse it.
            if (code != 0 || !File.Exists(local)) throw new Exception("Python 3.11 安装失败（退出码 " + code + "）。");
            return local;
        }

        private Manifest InstallProgram(string baseUrl)
        {
            Manifest manifest;
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                // UTF-8 decoding keeps non-ASCII text such as the notes intact.
                manifest = Manifest.Parse(client.DownloadString(baseUrl + "manifest.json"));
            }
            Report(null, -1, "最新版本 " + manifest.Version);

            // A GUID name keeps packages from different runs apart; the finally block deletes it
            // whatever happens.
            var package = Path.Combine(Path.GetTempPath(), "LingDa-" + Guid.NewGuid().ToString("N") + ".zip");
            try
            {
                // The package URL is resolved against baseUrl, so "pkg.zip" becomes baseUrl plus
                // "pkg.zip", while an absolute URL is used as is.
                Download(new Uri(new Uri(baseUrl), manifest.Url).AbsoluteUri, package);
                string hash;
                using (var sha = SHA256.Create())
                using (var stream = File.OpenRead(package))
                {
                    // Produces lowercase hex without dashes: bytes AB 01 give "ab01". The
                    // comparison below is ordinal, so the manifest must use the same form.
                    hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                }
                // The check comes before anything is extracted, so a mismatch leaves the install
                // folder untouched.
                if (hash != manifest.Sha256) throw new Exception("安装包校验失败，下载的文件可能已损坏。");

                Report(null, 30, "解压到 " + _installDir);
                Directory.CreateDirectory(_installDir);
                using (var zip = ZipFile.OpenRead(package))
                {
                    foreach (var entry in zip.Entries)
                    {
                        var target = Path.Combine(_installDir, entry.FullName);
                        // An entry with an empty Name is a directory entry (its FullName ends in a
                        // slash), so it is only created.
                        if (entry.Name.Length == 0)
                        {
                            Directory.CreateDirectory(target);
                            continue;
                        }
                        // Parents are created for each file because an archive need not list its
                        // directories.
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // Overwriting lets an upgrade replace earlier files; files absent from the
                        // new package are left in place.
                        entry.ExtractToFile(target, true);
                    }
                }
            }
            finally
            {
                try { File.Delete(package); } catch { }
            }
            // VERSION is written only after the whole extraction succeeded.
            File.WriteAllText(Path.Combine(_installDir, "VERSION"), manifest.Version);
            if (manifest.Notes.Length > 0) Report(null, -1, manifest.Notes);
            return manifest;
        }

        private void Download(string url, string path)
        {
            Report(null, -1, "下载 " + url);
            using (var client = new WebClient())
            {
                client.DownloadFile(url, path);
            }
        }

        /// <summary>
        /// DEPS records which dependency set the runtime holds; an upgrade with the same set skips
        /// pip, so nothing is downloaded again.
        /// </summary>
        private void InstallRuntime(string python, Manifest manifest)
        {
            var deps = Path.Combine(_runtimeDir, "DEPS");
            // Only the file content is trimmed, not manifest.Deps. DEPS is written only after pip
            // succeeds, so a failed pip run is retried on the next install.
            if (File.Exists(deps) && File.ReadAllText(deps).Trim() == manifest.Deps)
            {
                Report(null, 80, "运行环境已是最新，不用重新下载依赖。");
                return;
            }
            Directory.CreateDirectory(_runtimeDir);
            var index = "https://download.pytorch.org/whl/" + (_useCuda ? "cu121" : "cpu");
            // --target puts packages under runtime\site-packages rather than the interpreter's own
            // folders, and --upgrade replaces ones already there. Each pip output line goes to the
            // log and to Progress.
            var code = RunProcess(python,
                "-m pip install --upgrade --target \"" + Path.Combine(_runtimeDir, "site-packages") +
                "\" -r \"" + Path.Combine(_installDir, "requirements.txt") + "\" --extra-index-url " + index,
                line => Report(null, -1, line));
            if (code != 0) throw new Exception("依赖安装失败（pip 退出码 " + code + "）。");
            File.WriteAllText(deps, manifest.Deps);
        }

        private void CreateShortcuts()
        {
            // The Start-menu shortcut goes into a vendor subfolder of the user's Programs folder,
            // which CreateShortcut creates when needed.
            var programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Product.Vendor);
            CreateShortcut(Path.Combine(programs, Product.Name + ".lnk"));
            if (_desktopShortcut)
            {
                CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Product.Name + ".lnk"));
            }
        }

        private void CreateShortcut(string path)
        {
            // GetFullPath makes even a relative shortcut path yield a parent folder to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // The shell object is bound late through dynamic, so its members are checked only at
            // run time.
            dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
            dynamic link = shell.CreateShortcut(path);
            link.TargetPath = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
            link.Arguments = MainWindow.LaunchArguments(_installDir);
            link.WorkingDirectory = _installDir;
            link.Save();
            Report(null, -1, "快捷方式 " + path);
        }

        private void Register(Manifest manifest)
        {
            var uninstaller = Path.Combine(_installDir, "uninstall.exe");
            // Copies the running installer itself, replacing any older copy; the UninstallString
            // below runs it with /uninstall.
            File.Copy(Application.ExecutablePath, uninstaller, true);
            // A key under the current user needs no elevation. CreateSubKey opens an existing key
            // on reinstall, and its values are overwritten.
            using (var key = Registry.CurrentUser.CreateSubKey(Product.RegistryKey))
            {
                key.SetValue("DisplayName", Product.FullName);
                key.SetValue("DisplayVersion", manifest.Version);
                key.SetValue("Publisher", Product.Vendor);
                key.SetValue("InstallLocation", _installDir);
                key.SetValue("RuntimeLocation", _runtimeDir);
                key.SetValue("UninstallString", "\"" + uninstaller + "\" /uninstall");
                key.SetValue("NoModify", 1);
                key.SetValue("NoRepair", 1);
            }
            Report(null, -1, "已注册到「应用和功能」");
        }

        /// <summary>Runs a child to its end; each output line goes to onLine. Cancel kills it.</summary>
        private int RunProcess(string file, string arguments, Action<string> onLine)
        {
            // Redirection requires UseShellExecute to be false; CreateNoWindow keeps console
            // children hidden.
            var psi = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = new Process { StartInfo = psi })
            {
                // Null Data marks the end of a stream. Both streams share this handler, so stdout
                // and stderr lines may interleave and onLine may run on two threads.
                DataReceivedEventHandler forward = (s, e) => { if (e.Data != null && onLine != null) onLine(e.Data); };
                process.OutputDataReceived += forward;
                process.ErrorDataReceived += forward;
                // The cancel check, Start and publishing _child happen as one unit under the lock,
                // matching Cancel.
                lock (_lock)
                {
                    ThrowIfCancelled();
                    process.Start();
                    _child = process;
                }
                // Asynchronous reading keeps a full pipe buffer from stalling the child.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // Without a timeout, WaitForExit also waits for the asynchronous output to be
                // fully delivered.
                process.WaitForExit();
                lock (_lock) _child = null;
                // A child killed by Cancel reports the cancel, not its exit code.
                ThrowIfCancelled();
                return process.ExitCode;
            }
        }
    }
}
