/*
 * Runs the built installer under mono in its second uninstall stage, passing two folders that hold
 * nested files, and expects both folders to disappear.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace LingDa.Installer.Tests
{
    public class UninstallTests
    {
        [Fact]
        public void SecondStageDeletesBothFolders()
        {
            // The second name contains a space, which checks that quoted arguments reach the stage
            // intact.
            var folders = new[] { Path.GetTempPath() + "lingda-a-" + Guid.NewGuid().ToString("N"), Path.GetTempPath() + "lingda-b " + Guid.NewGuid().ToString("N") };
            foreach (var folder in folders)
            {
                Directory.CreateDirectory(Path.Combine(folder, "sub"));
                File.WriteAllText(Path.Combine(folder, "sub", "file.txt"), "x");
            }
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LingDa.Installer.exe");
            using (var process = Process.Start(new ProcessStartInfo("mono",
                "\"" + exe + "\" /uninstall-stage2 \"" + folders[0] + "\" \"" + folders[1] + "\"") { UseShellExecute = false }))
            {
                // Polls for up to about 30 seconds and stops as soon as both folders are gone; a
                // process still running is then killed.
                for (var i = 0; i < 300 && (Directory.Exists(folders[0]) || Directory.Exists(folders[1])); i++) Thread.Sleep(100);
                if (!process.HasExited) process.Kill();
            }
            Assert.False(Directory.Exists(folders[0]));
            Assert.False(Directory.Exists(folders[1]));
        }
    }
}
