// Stand-in for the Windows Script Host object model (COM, IWshRuntimeLibrary) of Windows, with
// only the shortcut members that the suite calls. A shortcut is saved in a plain text form of
// this stand-in's own (one "name=value" line for its target, arguments and working folder) and
// read back from it. WshShellClass hands out its shortcut as a COM object, as on Windows, so that
// the caller can release it with Marshal.ReleaseComObject.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    [ComImport, Guid("6C1E4F0A-93B2-4D57-A8E1-0F2B7C9D3E41"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface WshShortcut
    {
        string TargetPath { get; set; }
        string Arguments { get; set; }
        string WorkingDirectory { get; set; }
        void Save();
    }

    [ComImport, Guid("6C1E4F0B-93B2-4D57-A8E1-0F2B7C9D3E41")]
    internal class WshShortcutObject
    {
    }

    public class IWshShortcut_Class : WshShortcut
    {
        private readonly string _path;

        public string TargetPath { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }

        /// <summary>Opens the shortcut at path; a file that is not there yet gives an empty one.</summary>
        public IWshShortcut_Class(string path)
        {
            _path = path;
            TargetPath = Arguments = WorkingDirectory = string.Empty;
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string value = line.Substring(eq + 1);
                switch (line.Substring(0, eq))
                {
                    case "TargetPath": TargetPath = value; break;
                    case "Arguments": Arguments = value; break;
                    case "WorkingDirectory": WorkingDirectory = value; break;
                }
            }
        }

        public void Save()
        {
            File.WriteAllLines(_path, new string[]
            {
                "TargetPath=" + TargetPath,
                "Arguments=" + Arguments,
                "WorkingDirectory=" + WorkingDirectory,
            });
        }
    }

    public class IWshShell_ClassClass
    {
        public object CreateShortcut(string PathLink)
        {
            return new IWshShortcut_Class(PathLink);
        }
    }

    public class WshShellClass
    {
        public object CreateShortcut(string PathLink)
        {
            return Marshal.GetTypedObjectForIUnknown(Marshal.GetIUnknownForObject(new IWshShortcut_Class(PathLink)), typeof(WshShortcutObject));
        }
    }
}
