/*
 * STAND-IN for the Windows Script Host "WScript.Shell" COM object, which Mono cannot create. The
 * installer is built with this file elsewhere than Windows and finds the type by name. CreateShortcut returns a
 * shortcut whose Save writes a plain text file at the asked path (not a binary Windows .lnk)
 * with the target, working directory and icon.
 */
using System.IO;

namespace WScript
{
    public sealed class Shell
    {
        public Shortcut CreateShortcut(string path) { return new Shortcut { FullName = path }; }
    }

    public sealed class Shortcut
    {
        public string FullName { get; internal set; }
        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FullName));
            File.WriteAllText(FullName, "[Shortcut]\nTargetPath=" + TargetPath + "\nWorkingDirectory=" + WorkingDirectory + "\nIconLocation=" + IconLocation + "\n");
        }
    }
}
