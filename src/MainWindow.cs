/*
 * A Windows Forms setup wizard that moves through four pages: welcome, install locations, progress
 * and done. The actual work is handed to an Installer object, whose Progress and Finished events
 * drive the progress page and the switch to the done page. Disk measures free space and picks a
 * drive, Gpu sets the default for the NVIDIA option, and Ui scales layout units by screen DPI and
 * supplies fonts and colors. Program turns on certificate pinning for ServicePointManager
 * connections, then runs either the uninstaller or the wizard. Manifest pulls string fields out of
 * JSON text with a plain character scan.
 */
using System;
using System.Drawing;
using System.IO;
using System.Management;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace LingDa.Installer
{
    /// <summary>
    /// The wizard window; the page number in _step selects which builder fills _body, while the
    /// header and the footer buttons stay in place across pages.
    /// </summary>
    internal sealed class MainWindow : Form
    {
        private readonly Panel _body = new Panel();
        private readonly Label _title = new Label();
        private readonly Label _subtitle = new Label();
        private readonly Button _back = new Button();
        private readonly Button _next = new Button();
        private readonly Button _cancel = new Button();
        private string _installDir;
        private string _runtimeDir;
        /// <summary>
        /// Probed once, when the window is constructed, so the CUDA checkbox defaults to whether an
        /// NVIDIA adapter was seen.
        /// </summary>
        private bool _useCuda = Gpu.HasNvidia();
        private bool _desktopShortcut = true;
        /// <summary>
        /// Page index: 0 welcome, 1 options, 2 progress, 3 done.
        /// </summary>
        private int _step;
        private Installer _worker;
        /// <summary>
        /// True from StartInstall until OnFinished or a confirmed cancel; while set, closing asks
        /// for confirmation first.
        /// </summary>
        private bool _installing;

        // Options page
        private TextBox _installBox;
        private TextBox _runtimeBox;
        private Label _installFree;
        private Label _runtimeFree;
        private CheckBox _cudaBox;
        private CheckBox _shortcutBox;

        // Progress page
        private ProgressBar _progress;
        private TextBox _log;
        private Label _stage;

        // Done page
        private CheckBox _launchBox;

        /// <summary>
        /// The process exit code: it starts at 1, so every way of closing except the finish button
        /// on the done page reports 1.
        /// </summary>
        public int ExitCode = 1;

        public MainWindow()
        {
            Text = "聆答 LingDa 面试助手 安装程序";
            Font = Ui.Normal();
            ClientSize = Ui.ToSize(660, 540);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;

            var header = new Panel { Dock = DockStyle.Top, Height = Ui.ToPixels(76), BackColor = Ui.HeaderBack };
            _title.Location = Ui.ToPoint(24, 14);
            _title.AutoSize = true;
            _title.Font = Ui.Normal(13f, FontStyle.Bold);
            _subtitle.Location = Ui.ToPoint(26, 46);
            _subtitle.AutoSize = true;
            _subtitle.ForeColor = Ui.Dim;
            header.Controls.Add(_title);
            header.Controls.Add(_subtitle);

            var footer = new Panel { Dock = DockStyle.Bottom, Height = Ui.ToPixels(58) };
            _back.Location = Ui.ToPoint(330, 12); _back.Size = Ui.ToSize(96, 32); _back.Text = "上一步";
            _next.Location = Ui.ToPoint(434, 12); _next.Size = Ui.ToSize(96, 32); _next.Text = "下一步";
            _cancel.Location = Ui.ToPoint(538, 12); _cancel.Size = Ui.ToSize(96, 32); _cancel.Text = "取消";
            _back.Click += (s, e) => Go(_step - 1);
            _next.Click += (s, e) => Next();
            _cancel.Click += (s, e) => Cancel();
            footer.Controls.Add(_back);
            footer.Controls.Add(_next);
            footer.Controls.Add(_cancel);

            _body.Dock = DockStyle.Fill;
            _body.Padding = new Padding(Ui.ToPixels(24), Ui.ToPixels(16), Ui.ToPixels(24), Ui.ToPixels(8));

            // The controls are added body first and header last so that the docked header and
            // footer claim their edges, and the Fill body takes the space left between them.
            Controls.Add(_body);
            Controls.Add(footer);
            Controls.Add(header);
            FormClosing += OnClosing;

            _installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "LingDa");
            // Both default paths are set before Go(0), because the options page reads them when it
            // is built.
            _runtimeDir = DefaultRuntimeDir();
            Go(0);
        }

        // -------- wizard plumbing --------

        private static string DefaultRuntimeDir()
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var inLocal = Path.Combine(local, "LingDa");
            if (Disk.FreeGB(inLocal) >= Product.RuntimeNeedGB) return inLocal;
            var best = Disk.BestDriveFor(Product.RuntimeNeedGB);
            return best != null ? Path.Combine(best, "LingDa") : inLocal;
        }

        /// <summary>
        /// Rebuilds _body for the given page. The button defaults are reset before the switch, so a
        /// page builder such as BuildDone can override them afterwards. A negative step is ignored,
        /// and Back is enabled only on the options page.
        /// </summary>
        private void Go(int step)
        {
            if (step < 0) return;
            _step = step;
            _body.Controls.Clear();
            _back.Enabled = step == 1;
            _next.Enabled = true;
            _next.Text = step == 1 ? "开始安装" : "下一步";
            _cancel.Enabled = true;
            _cancel.Text = "取消";
            switch (step)
            {
                case 0: BuildWelcome(); break;
                case 1: BuildOptions(); break;
                case 2: BuildProgress(); break;
                case 3: BuildDone(); break;
            }
        }

        /// <summary>
        /// Page 2 has no branch here, so Next does nothing during the install; StartInstall also
        /// disables it on that page.
        /// </summary>
        private void Next()
        {
            if (_step == 0) Go(1);
            else if (_step == 1)
            {
                // The install starts only after every check in ValidateOptions passes.
                if (ValidateOptions()) StartInstall();
            }
            else if (_step == 3)
            {
                ExitCode = 0;
                // Close raises FormClosing, which runs OnClosing and starts the app if the launch
                // box is ticked.
                Close();
            }
        }

        private void Cancel()
        {
            if (_installing && _worker != null)
            {
                if (MessageBox.Show("安装正在进行，确定要中止吗？", Text,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
                _worker.Cancel();
                // Clearing the flag keeps OnClosing from asking the same question again when Close
                // runs below.
                _installing = false;
            }
            ExitCode = 1;
            Close();
        }

        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            // This only asks when the user closes the window directly. A close coming from Cancel
            // has already cleared _installing.
            if (_installing && e.CloseReason == CloseReason.UserClosing && _worker != null)
            {
                if (MessageBox.Show("安装正在进行，确定要中止吗？", Text,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                _worker.Cancel();
            }
            // This runs on any close while the done page is showing, whether through the finish
            // button or the window's close box.
            if (_step == 3 && _launchBox != null && _launchBox.Checked) LaunchApp();
        }

        // -------- pages --------

        private void BuildWelcome()
        {
            _title.Text = "欢迎安装 聆答 LingDa 面试助手";
            _subtitle.Text = "实时字幕 · 面试回答 · 笔试模式　|　ValriTia 出品";

            _body.Controls.Add(Paragraph(
                "安装程序会完成下面这些事：\r\n" +
                "　· 检查系统环境，需要时自动安装 Python 3.11\r\n" +
                "　· 把程序装到你指定的位置（约 1 MB）\r\n" +
                "　· 装好运行环境：依赖约 2.5 GB、语音模型约 3 GB\r\n" +
                "　· 创建快捷方式，并注册到「应用和功能」，可随时卸载\r\n" +
                "\r\n" +
                "请注意：\r\n" +
                "　· 程序和运行环境可以分别选位置。运行环境很大，C 盘不够时请放到别的盘。\r\n" +
                "　· 首次安装要下载约 5 GB，用时 10–30 分钟，取决于网速。\r\n" +
                "　　以后升级只下载几百 KB，模型和依赖不会重新下载。\r\n" +
                "　· 不需要管理员权限，也不会改动系统设置。", 0, 0));
        }

        private static Label Paragraph(string text, int x, int y)
        {
            return new Label { Text = text, Location = Ui.ToPoint(x, y), AutoSize = true, MaximumSize = new Size(Ui.ToPixels(600), 0) };
        }

        private void BuildOptions()
        {
            _title.Text = "选择安装位置";
            _subtitle.Text = "程序很小，运行环境很大——可以分开放";

            // A new panel and new input controls are made on each visit, and their text comes from
            // _installDir and _runtimeDir. Those fields are only updated in ValidateOptions.
            var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };

            panel.Controls.Add(Caption("程序安装到（约 1 MB）", 0));
            _installBox = PathBox(_installDir, 26);
            _installFree = Hint(56);
            panel.Controls.Add(_installBox);
            panel.Controls.Add(BrowseButton(25, () => PickFolder(_installBox, "选择程序的安装位置")));
            panel.Controls.Add(_installFree);

            panel.Controls.Add(Caption("运行环境：依赖 + 语音模型（约 8 GB）", 94));
            _runtimeBox = PathBox(_runtimeDir, 120);
            _runtimeFree = Hint(150);
            panel.Controls.Add(_runtimeBox);
            panel.Controls.Add(BrowseButton(119, () => PickFolder(_runtimeBox, "选择运行环境的位置（需要 12 GB 以上空余）")));
            panel.Controls.Add(_runtimeFree);

            _cudaBox = new CheckBox
            {
                Text = "使用 NVIDIA 显卡加速（没有 N 卡请取消勾选）",
                Checked = _useCuda,
                AutoSize = true,
                Location = Ui.ToPoint(0, 192),
            };
            _shortcutBox = new CheckBox
            {
                Text = "在桌面创建快捷方式",
                Checked = _desktopShortcut,
                AutoSize = true,
                Location = Ui.ToPoint(0, 222),
            };
            panel.Controls.Add(_cudaBox);
            panel.Controls.Add(_shortcutBox);

            var note = Paragraph(
                "运行环境独立于程序目录：以后升级、换版本、删掉旧程序目录都不会动它，\r\n" +
                "也就不用重新下载几 GB 的模型和依赖。\r\n" +
                "\r\n" +
                "个人设置、API Key、背景资料存放在 %LOCALAPPDATA%\\WasapiParaformerOverlay，\r\n" +
                "卸载时可以选择保留。", 0, 262);
            note.ForeColor = Ui.Dim;
            panel.Controls.Add(note);

            // Each edit to either path re-reads free space, so the hints follow the typed path as
            // it changes.
            _installBox.TextChanged += (s, e) => RefreshFree();
            _runtimeBox.TextChanged += (s, e) => RefreshFree();
            RefreshFree();

            _body.Controls.Add(panel);
        }

        private static Label Caption(string text, int top)
        {
            return new Label { Text = text, Location = Ui.ToPoint(0, top), AutoSize = true, Font = Ui.Normal(9f, FontStyle.Bold) };
        }

        private static TextBox PathBox(string value, int top)
        {
            return new TextBox { Text = value, Location = Ui.ToPoint(0, top), Width = Ui.ToPixels(484) };
        }

        private static Label Hint(int top)
        {
            return new Label { Location = Ui.ToPoint(0, top), AutoSize = true, ForeColor = Ui.Dim };
        }

        private static Button BrowseButton(int top, Action onClick)
        {
            var button = new Button { Text = "浏览…", Location = Ui.ToPoint(496, top), Size = Ui.ToSize(92, 28) };
            button.Click += (s, e) => onClick();
            return button;
        }

        /// <summary>
        /// Appends a LingDa folder unless the chosen path already ends with one. For example, D:\
        /// becomes D:\LingDa, while D:\Apps\LingDa\ is kept as it is. The trailing backslash is
        /// trimmed before the check.
        /// </summary>
        private void PickFolder(TextBox target, string description)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = description;
                dialog.ShowNewFolderButton = true;
                // Text that is not a valid path would fail when assigned as the start folder, so
                // the dialog then just opens at its default.
                try { dialog.SelectedPath = target.Text; } catch { }
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                var path = dialog.SelectedPath;
                if (!path.TrimEnd('\\').EndsWith("LingDa", StringComparison.OrdinalIgnoreCase))
                    path = Path.Combine(path, "LingDa");
                target.Text = path;
            }
        }

        private void RefreshFree()
        {
            ShowFree(_installFree, _installBox.Text, 1, "程序本身只要几 MB");
            // The install path is checked against 1 GB even though its hint text mentions only a
            // few MB.
            ShowFree(_runtimeFree, _runtimeBox.Text, Product.RuntimeNeedGB, "需要 " + Product.RuntimeNeedGB + " GB 以上");
        }

        /// <summary>
        /// Shows the free space on the drive that holds the path. The label turns red when that
        /// drive is unreadable (FreeGB returned -1) or has less than needGB free.
        /// </summary>
        private static void ShowFree(Label label, string path, long needGB, string suffix)
        {
            var free = Disk.FreeGB(path);
            if (free < 0)
            {
                label.Text = "这个位置不可用";
                label.ForeColor = Ui.Bad;
                return;
            }
            label.Text = "所在盘剩余 " + free + " GB（" + suffix + "）";
            label.ForeColor = free >= needGB ? Ui.Dim : Ui.Bad;
        }

        /// <summary>
        /// The trimmed paths and checkbox states are saved into fields before any check, so they
        /// are kept even when validation fails.
        /// </summary>
        private bool ValidateOptions()
        {
            _installDir = _installBox.Text.Trim();
            _runtimeDir = _runtimeBox.Text.Trim();
            _useCuda = _cudaBox.Checked;
            _desktopShortcut = _shortcutBox.Checked;

            if (_installDir.Length == 0 || _runtimeDir.Length == 0)
            {
                Warn("两个位置都要填。");
                return false;
            }
            if (!IsUsable(_installDir) || !IsUsable(_runtimeDir))
            {
                Warn("位置必须是带盘符的完整路径，例如 D:\\LingDa。");
                return false;
            }
            // FreeGB returns -1 for an unreadable drive, and that also fails this check.
            if (Disk.FreeGB(_runtimeDir) < Product.RuntimeNeedGB)
            {
                Warn("运行环境所在盘空间不够，需要 " + Product.RuntimeNeedGB + " GB 以上。\r\n请换一个盘，或清理出空间后重试。");
                return false;
            }

            // A non-empty folder triggers a confirmation, unless it holds a VERSION file; such a
            // folder passes without asking.
            var notEmpty = Directory.Exists(_installDir) &&
                           Directory.GetFileSystemEntries(_installDir).Length > 0 &&
                           !File.Exists(Path.Combine(_installDir, "VERSION"));
            if (notEmpty)
            {
                if (MessageBox.Show("目录 " + _installDir + " 里已经有其他文件。\r\n继续安装会和它们混在一起，确定继续吗？",
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Examples: for D:\LingDa both roots are D:\ (length 3), so it is usable. For LingDa the
        /// root is empty against C:\, for D:LingDa it is D: (2) against D:\ (3), and for \LingDa it
        /// is \ against C:\, so all three fail. A UNC path keeps its \\server\share root and
        /// passes.
        /// </summary>
        private static bool IsUsable(string path)
        {
            // Any exception from GetFullPath, such as illegal characters, makes the path unusable.
            // A root that GetFullPath has to complete (none, or no drive letter) would depend on the
            // current folder.
            try { return Path.GetPathRoot(path).Length == Path.GetPathRoot(Path.GetFullPath(path)).Length; }
            catch { return false; }
        }

        private void Warn(string text)
        {
            MessageBox.Show(text, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Creates the three controls that OnProgress and OnFinished write to. They must exist
        /// before the worker raises any event.
        /// </summary>
        private void BuildProgress()
        {
            _title.Text = "正在安装";
            _subtitle.Text = "下载依赖要一段时间，请不要关闭窗口";

            _stage = new Label { Location = Ui.ToPoint(0, 0), AutoSize = true };
            _progress = new ProgressBar
            {
                Location = Ui.ToPoint(0, 28),
                Size = Ui.ToSize(588, 18),
                Style = ProgressBarStyle.Continuous,
            };
            _log = new TextBox
            {
                Location = Ui.ToPoint(0, 58),
                Size = Ui.ToSize(588, 330),
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Ui.LogBack,
                Font = Ui.Mono(8.5f),
            };

            _body.Controls.Add(_stage);
            _body.Controls.Add(_progress);
            _body.Controls.Add(_log);
        }

        /// <summary>
        /// Go(2) runs first so the progress controls exist. Back and Next are disabled after it,
        /// because Go re-enables Next.
        /// </summary>
        private void StartInstall()
        {
            Go(2);
            _installing = true;
            _back.Enabled = false;
            _next.Enabled = false;

            _worker = new Installer(_installDir, _runtimeDir, _useCuda, _desktopShortcut);
            _worker.Progress += OnProgress;
            _worker.Finished += OnFinished;
            _worker.Start();
        }

        /// <summary>
        /// A null stage or line, or a negative percent, leaves that part unchanged. Percent is
        /// clamped to 0–100, so 130 shows as 100. Calls from another thread are re-posted to the UI
        /// thread, and a post that fails because the window handle is gone is dropped.
        /// </summary>
        private void OnProgress(string stage, int percent, string line)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action<string, int, string>(OnProgress), stage, percent, line); } catch { }
                return;
            }
            if (stage != null) _stage.Text = stage;
            if (percent >= 0) _progress.Value = Math.Max(0, Math.Min(100, percent));
            if (line != null)
            {
                _log.AppendText(line + "\r\n");
                // The caret is moved to the end before scrolling, so the newest line stays
                // visible.
                _log.SelectionStart = _log.TextLength;
                _log.ScrollToCaret();
            }
        }

        /// <summary>
        /// On success it moves to the done page. On failure it stays on the progress page: the
        /// message goes into the red stage label, Next stays off, and Cancel becomes a close
        /// button. With _installing cleared, that button closes with exit code 1 and no prompt.
        /// </summary>
        private void OnFinished(bool ok, string message)
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action<bool, string>(OnFinished), ok, message); } catch { }
                return;
            }
            _installing = false;
            if (ok)
            {
                Go(3);
            }
            else
            {
                _title.Text = "安装没有完成";
                _subtitle.Text = "下面是失败原因，完整日志已保存";
                _stage.Text = message;
                _stage.ForeColor = Ui.Bad;
                _next.Enabled = false;
                _cancel.Text = "关闭";
                _cancel.Enabled = true;
            }
        }

        private void BuildDone()
        {
            _title.Text = "安装完成";
            _subtitle.Text = "聆答 LingDa 面试助手 已经装好了";

            _body.Controls.Add(Paragraph(
                "第一次使用还要做三件事：\r\n" +
                "　1. 启动后右键托盘图标 → 设置，填入 DeepSeek API Key\r\n" +
                "　　　（在 platform.deepseek.com 申请）\r\n" +
                "　2. 在设置页填写你的专业方向，让回答贴合你的岗位\r\n" +
                "　3. 在「背景资料」里放入你的简历和项目材料\r\n" +
                "\r\n" +
                "首次启动会下载语音模型，要等几分钟。\r\n" +
                "详细用法见程序目录里的《使用说明》。", 0, 0));

            _launchBox = new CheckBox { Text = "立即启动聆答", Checked = true, AutoSize = true, Location = Ui.ToPoint(0, 250) };
            var open = new Button { Text = "打开安装目录", Location = Ui.ToPoint(0, 290), Size = Ui.ToSize(130, 32) };
            open.Click += (s, e) =>
            {
                try { System.Diagnostics.Process.Start("explorer.exe", "\"" + _installDir + "\""); }
                catch { }
            };
            _body.Controls.Add(_launchBox);
            _body.Controls.Add(open);

            // These overrides run after Go has set its defaults, which leaves Finish as the only
            // footer button for leaving this page.
            _back.Enabled = false;
            _cancel.Enabled = false;
            _next.Text = "完成";
        }

        /// <summary>
        /// Starts launch.ps1 through a hidden PowerShell window with the install folder as working
        /// directory. Any failure to start it is ignored.
        /// </summary>
        private void LaunchApp()
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo("powershell.exe", LaunchArguments(_installDir))
                {
                    WorkingDirectory = _installDir,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                };
                System.Diagnostics.Process.Start(psi);
            }
            catch { }
        }

        /// <summary>The PowerShell arguments that start launch.ps1; the shortcuts use the same.</summary>
        internal static string LaunchArguments(string installDir)
        {
            // For D:\LingDa this gives -NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden
            // -File "D:\LingDa\launch.ps1"; the quotes keep paths with spaces intact.
            return "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" +
                   Path.Combine(installDir, "launch.ps1") + "\"";
        }
    }

    internal static class Gpu
    {
        /// <summary>
        /// Queries WMI for video controllers and returns true on the first name that contains
        /// NVIDIA, ignoring case. Any WMI failure, or no match, gives false.
        /// </summary>
        public static bool HasNvidia()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("select Name from Win32_VideoController"))
                    foreach (ManagementBaseObject device in searcher.Get())
                    {
                        var name = Convert.ToString(device["Name"]);
                        if (name != null && name.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                    }
            }
            catch { }
            return false;
        }
    }

    internal static class Pinning
    {
        private const string ExpectedLeafSha256 = Product.CertPin;

        /// <summary>
        /// This must run before any HTTPS request, because the callback and protocol flags apply to
        /// every later ServicePointManager connection in the process.
        /// </summary>
        public static void Enable()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // The try drops TLS 1.3 silently where the runtime rejects it, which leaves TLS 1.2 alone.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls13; } catch { }
            ServicePointManager.ServerCertificateValidationCallback = Check;
        }

        /// <summary>
        /// The result depends only on the SHA-256 of the presented certificate's raw bytes. That
        /// hash is formatted as lowercase hex with no separators and compared with the pinned
        /// value.
        /// </summary>
        private static bool Check(object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert,
                                  System.Security.Cryptography.X509Certificates.X509Chain chain,
                                  System.Net.Security.SslPolicyErrors errors)
        {
            if (cert == null) return false;
            using (var sha = SHA256.Create())
            {
                var hex = BitConverter.ToString(sha.ComputeHash(cert.GetRawCertData())).Replace("-", "").ToLowerInvariant();
                return hex == ExpectedLeafSha256;
            }
        }
    }

    internal static class Disk
    {
        /// <summary>
        /// Free space on the drive holding the path, in GiB rounded to one decimal. For example,
        /// 12,884,901,888 bytes gives 12.0. It returns -1 when the path cannot be resolved or the
        /// drive is not ready.
        /// </summary>
        public static double FreeGB(string path)
        {
            try
            {
                var root = Path.GetPathRoot(Path.GetFullPath(path));
                var drive = new DriveInfo(root);
                if (!drive.IsReady) return -1;
                return Math.Round(drive.AvailableFreeSpace / 1024.0 / 1024.0 / 1024.0, 1);
            }
            catch { return -1; }
        }

        /// <summary>
        /// Returns the root (such as D:\) of the ready fixed drive with the most free space of at
        /// least needGB, or null when no drive qualifies. Unlike FreeGB, this value is not rounded.
        /// </summary>
        public static string BestDriveFor(long needGB)
        {
            string best = null;
            double bestFree = -1;
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (!drive.IsReady || drive.DriveType != DriveType.Fixed) continue;
                var free = drive.AvailableFreeSpace / 1024.0 / 1024.0 / 1024.0;
                if (free >= needGB && free > bestFree)
                {
                    bestFree = free;
                    best = drive.RootDirectory.FullName;
                }
            }
            return best;
        }
    }

    internal static class Program
    {
        /// <summary>
        /// WinForms and FolderBrowserDialog need a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Pinning is turned on before either branch, so uninstall and install traffic both use
            // it.
            Pinning.Enable();

            foreach (var arg in args)
            {
                // This is a prefix match, so any argument that starts with /uninstall runs the
                // uninstaller and skips the wizard.
                if (arg.StartsWith("/uninstall", StringComparison.OrdinalIgnoreCase))
                    return Uninstaller.Run() ? 0 : 1;
            }

            using (var window = new MainWindow())
            {
                Application.Run(window);
                return window.ExitCode;
            }
        }
    }

    internal sealed class Manifest
    {
        public string Version = "";
        public string Url = "";
        public string Sha256 = "";
        public string Deps = "";
        public string Notes = "";

        public static Manifest Parse(string json)
        {
            return new Manifest
            {
                Version = Field(json, "version"),
                Url = Field(json, "url"),
                Sha256 = Field(json, "sha256"),
                Deps = Field(json, "deps"),
                Notes = Field(json, "notes"),
            };
        }

        /// <summary>
        /// Finds the first "name" key, then the first quote after the colon that follows it, and
        /// copies characters up to the next unescaped quote. A backslash copies the next character
        /// as is, so \" yields ". For {"version": "1.2"} this returns 1.2; if the key, colon or
        /// opening quote is missing, it returns an empty string.
        /// </summary>
        private static string Field(string json, string name)
        {
            var key = "\"" + name + "\"";
            var at = json.IndexOf(key, StringComparison.Ordinal);
            if (at < 0) return "";
            var colon = json.IndexOf(':', at + key.Length);
            if (colon < 0) return "";
            var quote = json.IndexOf('"', colon + 1);
            if (quote < 0) return "";
            var sb = new System.Text.StringBuilder();
            for (var i = quote + 1; i < json.Length; i++)
            {
                var c = json[i];
                if (c == '\\' && i + 1 < json.Length) { sb.Append(json[++i]); continue; }
                if (c == '"') break;
                sb.Append(c);
            }
            return sb.ToString();
        }
    }

    internal static class Ui
    {
        private static float _scale = -1;

        /// <summary>
        /// Computed once from the screen DPI, divided by 96, and then cached. It is never below 1,
        /// so 144 DPI gives 1.5 and ToPixels(24) gives 36.
        /// </summary>
        public static float Scale
        {
            get
            {
                if (_scale < 0)
                {
                    try { using (var g = Graphics.FromHwnd(IntPtr.Zero)) _scale = g.DpiX / 96f; }
                    catch { _scale = 1f; }
                    if (_scale < 1f) _scale = 1f;
                }
                return _scale;
            }
        }

        public static int ToPixels(int value) { return (int)Math.Round(value * Scale); }
        public static Point ToPoint(int x, int y) { return new Point(ToPixels(x), ToPixels(y)); }
        public static Size ToSize(int width, int height) { return new Size(ToPixels(width), ToPixels(height)); }

        /// <summary>
        /// Falls back to the message box font family if the named font cannot be created.
        /// </summary>
        public static Font Normal(float points = 9f, FontStyle style = FontStyle.Regular)
        {
            try { return new Font("Microsoft YaHei UI", points, style); }
            catch { return new Font(SystemFonts.MessageBoxFont.FontFamily, points, style); }
        }

        public static Font Mono(float points = 8.5f)
        {
            try { return new Font("Consolas", points); }
            catch { return new Font(FontFamily.GenericMonospace, points); }
        }

        public static readonly Color Dim = Color.FromArgb(96, 104, 120);
        public static readonly Color HeaderBack = Color.FromArgb(246, 248, 251);
        public static readonly Color LogBack = Color.FromArgb(250, 250, 252);
        public static readonly Color Bad = Color.Firebrick;
    }
}
