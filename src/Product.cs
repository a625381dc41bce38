/*
 * Compile-time constants for the installer; the uninstaller takes its dialog titles, vendor
 * Start-menu folder name and uninstall registry path from here.
 */
namespace LingDa.Installer {
    /// <summary>
    /// 产品常量：名称、厂商、卸载项注册表路径、更新地址等。
    /// </summary>
    internal static class Product {
        public const string Name = "聆答";
        public const string FullName = "聆答 LingDa 面试助手";
        public const string Vendor = "ValriTia";
        /// <summary>
        /// The uninstall entry is per-user under HKEY_CURRENT_USER; the uninstaller reads
        /// InstallLocation, RuntimeLocation and DisplayVersion here, then deletes the whole
        /// subtree.
        /// </summary>
        public const string RegistryKey =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\LingDa";

        /// <summary>更新清单地址。写死在客户端里，不放配置文件。</summary>
        public const string BaseUrl = "https://203.0.113.10:8443/update";

        /// <summary>服务端 TLS 证书的 SHA-256，写死在客户端里。</summary>
        public const string CertPin = "81333fa6fdd187593bbb326e408957e0d7409a333107925a052da4a67860a78f";

        /// <summary>运行环境需要的空闲磁盘空间（GB）。</summary>
        public const long RuntimeNeedGB = 12;
    }
}
