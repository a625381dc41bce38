/*
 * Uninstalls the product in two processes. The first run reads the per-user uninstall entry, asks
 * up to three questions, stops running processes, and removes shortcuts, the registry entry and
 * any chosen local data. It then copies its own executable to the temp folder and starts that copy
 * with a flag, the install directory and, if chosen, the runtime directory. The copy waits for the
 * first process to exit, deletes those directories and reports completion. Every deletion swallows
 * errors, so a partly failed uninstall still ends normally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LingDa.Installer {
    /// <summary>
    /// 卸载器。先确认、停掉正在运行的进程、删快捷方式和卸载项，
    /// 再把自己复制到临时目录，启动副本去删原本的安装目录。
    ///
    /// 为什么要另拷一份自己：
    ///   删不掉正在运行的文件。
    /// </summary>
    internal static class Uninstaller {
        /// <summary>第二段入口的标记参数。</summary>
        const string RelaunchFlag = "/uninstall-stage2";

        public static bool Run() {
            string[] argv = Environment.GetCommandLineArgs();
            // The flag may appear anywhere in the arguments and is matched case-insensitively;
            // Stage2 locates it again to read the values that follow it.
            bool stage2 = argv.Any(a => a.Equals(RelaunchFlag, StringComparison.OrdinalIgnoreCase));

            string installDir = null;
            string runtimeDir = null;
            string version = "";
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Product.RegistryKey)) {
                if (key != null) {
                    installDir = key.GetValue("InstallLocation") as string;
                    runtimeDir = key.GetValue("RuntimeLocation") as string;
                    version = key.GetValue("DisplayVersion") as string ?? "";
                }
            }
            // With no registry entry, the uninstaller treats its own folder as the install
            // directory.
            if (string.IsNullOrEmpty(installDir)) {
                installDir = Path.GetDirectoryName(Application.ExecutablePath);
            }

            // Stage 2 ignores the registry values just read, because stage 1 has already deleted
            // the key; it trusts only its arguments.
            if (stage2) {
                return Stage2(argv);
            }

            // ── 第一段：确认 + 拷贝自己 + 启动第二段 ──
            string runtimeNote = runtimeDir != null && Directory.Exists(runtimeDir)
                ? "（" + Describe(SizeBytes(runtimeDir)) + "）"
                : "";

            if (MessageBox.Show(
                    "要卸载 " + Product.FullName + " " + version + " 吗？\r\n\r\n程序目录：" + installDir,
                    "卸载 " + Product.Name,
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) {
                // Cancelling here returns false before anything has been stopped or deleted.
                return false;
            }

            // 运行环境这一询问只在有独立目录时才出现。
            bool dropRuntime = false;
            if (!string.IsNullOrEmpty(runtimeDir) && Directory.Exists(runtimeDir)) {
                DialogResult r = MessageBox.Show(
                    "是否同时删除运行环境" + runtimeNote + "？\r\n\r\n" + runtimeDir + "\r\n\r\n" +
                    "选「是」彻底清干净。\r\n" +
                    "选「否」保留，以后重装时不用重新下载依赖和语音模型。",
                    "卸载 " + Product.Name,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                // dropRuntime can only become true when runtimeDir is non-empty and exists, so
                // stage 2 never receives a null runtime path.
                dropRuntime = (r == DialogResult.Yes);
            }

            string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WasapiParaformerOverlay");

            bool dropPersonalData = false;
            if (Directory.Exists(dataDir)) {
                DialogResult r = MessageBox.Show(
                    "是否删除个人数据？\r\n\r\n" +
                    "包括 API Key、背景资料、笔试记录和所有设置。\r\n" +
                    "删了就找不回来了，建议选「否」。",
                    "卸载 " + Product.Name,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                dropPersonalData = (r == DialogResult.Yes);
            }

            // 先停掉正在运行的服务和叠层进程，否则目录删不掉。
            StopRunning();

            // 桌面快捷方式、"开始"菜单、卸载项 —— 这三步一卡住就没法重新安装，必须先做掉。
            RemoveShortcuts();
            try {
                // A missing key is not an error here; any other failure is ignored, so the
                // uninstall goes on regardless.
                Registry.CurrentUser.DeleteSubKeyTree(Product.RegistryKey, throwOnMissingSubKey: false);
            }
            catch {
            }

            // 按用户的选择删除个人数据和运行环境的本地数据。
            if (dropPersonalData) {
                Delete(dataDir);
            }
            if (dropRuntime) {
                // This LocalApplicationData folder is separate from runtimeDir, which is passed to
                // stage 2 and deleted there.
                Delete(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LingDa"));
            }

            // The GUID in "N" format, 32 hex digits, makes each temp copy name unique.
            string temp = Path.Combine(Path.GetTempPath(), "LingDa-uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
            try {
                File.Copy(Application.ExecutablePath, temp, overwrite: true);
                // The layout is flag, quoted install directory, then optionally quoted runtime
                // directory; Stage2 reads these at positions i+1 and i+2.
                string args = RelaunchFlag + " \"" + installDir + "\"" +
                              (dropRuntime ? " \"" + runtimeDir + "\"" : "");
                // The first process returns without waiting; the copy's initial sleep gives it
                // time to exit and release its executable.
                Process.Start(new ProcessStartInfo(temp, args) { UseShellExecute = false });
            }
            catch (Exception ex) {
                // By this point the shortcuts and registry entry are already gone, so only the
                // directory is left behind.
                MessageBox.Show(
                    "已卸载，但程序目录没能自动删除：\r\n" + installDir +
                    "\r\n\r\n可以手动删掉它。（" + ex.Message + "）",
                    "卸载 " + Product.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            return true;
        }

        /// <summary>
        /// 第二段：在另一个进程里、从一个不属于安装目录的可执行文件里，删掉安装目录。
        /// 这一段不弹任何提问，用户已经选择过了。
        /// </summary>
        static bool Stage2(string[] argv) {
            int i = Array.FindIndex(argv, a => a.Equals(RelaunchFlag, StringComparison.OrdinalIgnoreCase));
            // A missing value yields null, and the matching deletion is simply skipped.
            string installDir = (i >= 0 && argv.Length > i + 1) ? argv[i + 1] : null;
            string runtimeDir = (i >= 0 && argv.Length > i + 2) ? argv[i + 2] : null;

            // 等第一段进程完全退出。
            Thread.Sleep(1200);
            if (!string.IsNullOrEmpty(installDir)) {
                Delete(installDir);
            }
            if (!string.IsNullOrEmpty(runtimeDir)) {
                Delete(runtimeDir);
            }

            // This message appears even if a deletion failed, because Delete never reports
            // failure.
            MessageBox.Show("聆答 LingDa 面试助手 已卸载完成。", "卸载 聆答",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }

        /// <summary>
        /// 先请主服务自己关掉，再按名字兜底杀掉叠层进程。
        /// </summary>
        static void StopRunning() {
            // Asks the local service to shut down; if nothing is listening, the exception is
            // swallowed and the fallback below still runs.
            try {
                using (WebClient w = new WebClient()) {
                    w.UploadString("http://127.0.0.1:8765/api/shutdown", "POST", "");
                }
            }
            catch {
            }

            string[] names = new string[] { "SystemAudioOverlay", "OverlayCapture" };
            foreach (string name in names) {
                foreach (Process process in Process.GetProcessesByName(name)) {
                    try {
                        process.Kill();
                        // Waits up to 3 seconds per process so its files are released before the
                        // directories are deleted.
                        process.WaitForExit(3000);
                    }
                    catch {
                    }
                }
            }
            // A final pause gives the service time to act on the shutdown request.
            Thread.Sleep(800);
        }

        static void RemoveShortcuts() {
            // "开始菜单\Programs\<厂商>" 整个删掉。
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Programs), Product.Vendor);
            // Removes the whole vendor folder under Start Menu\Programs, not just one shortcut.
            Delete(folder);

            string desktop = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Product.Name + ".lnk");
            try {
                if (File.Exists(desktop)) {
                    File.Delete(desktop);
                }
            }
            catch {
            }
        }

        /// <summary>删不掉也不声张。安装目录被占着了是常见情况（杀毒软件、资源管理器预览）。</summary>
        static void Delete(string path) {
            if (string.IsNullOrEmpty(path)) {
                return;
            }
            // Up to five attempts with 600 ms after each failure, about 3 seconds in total; a path
            // that does not exist just finishes the loop without sleeping.
            for (int attempt = 0; attempt < 5; attempt++) {
                try {
                    if (Directory.Exists(path)) {
                        Directory.Delete(path, recursive: true);
                        return;
                    }
                    if (File.Exists(path)) {
                        File.Delete(path);
                        return;
                    }
                }
                catch {
                    Thread.Sleep(600);
                }
            }
        }

        /// <summary>
        /// Any exception, such as one unreadable subfolder, makes the total 0, which Describe shows
        /// as "很小".
        /// </summary>
        static long SizeBytes(string path) {
            try {
                long total = 0;
                foreach (string f in Directory.GetFiles(path, "*", SearchOption.AllDirectories)) {
                    total += new FileInfo(f).Length;
                }
                return total;
            }
            catch {
                return 0;
            }
        }

        /// <summary>
        /// For example, 1610612736 bytes gives "约 1.5 GB", 314572800 gives "约 300 MB", and anything
        /// under 1 MB gives "很小".
        /// </summary>
        static string Describe(long bytes) {
            if (bytes >= 1024L * 1024 * 1024) {
                return "约 " + Math.Round(bytes / 1024.0 / 1024 / 1024, 1) + " GB";
            }
            if (bytes >= 1024L * 1024) {
                return "约 " + Math.Round(bytes / 1024.0 / 1024) + " MB";
            }
            return "很小";
        }
    }
}
