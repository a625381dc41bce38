// Stand-in for Windows' "WScript.Shell" COM object, for machines without COM. Mono's
// Interaction.CreateObject finds this class by its ProgId when the DLL lies beside the program.
// A shortcut here is a text file holding its target, arguments and working folder, one a line.
using System.IO;
using System.Runtime.InteropServices;

namespace WScriptStandIn
{
    [ProgId("WScript.Shell")]
    public class WshShell
    {
        public WshShortcut CreateShortcut(string path)
        {
            return new WshShortcut(path);
        }
    }

    public class WshShortcut
    {
        private readonly string _path;

        public WshShortcut(string path)
        {
            _path = path;
        }

        public string TargetPath { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }

        public void Save()
        {
            File.WriteAllLines(_path, new[] { TargetPath, Arguments, WorkingDirectory });
        }
    }
}
