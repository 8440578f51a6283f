// Stand-in for Windows' reg.exe, found on PATH, with only "load" and "unload" of a hive under HKU.
// A hive file (NTUSER.DAT) is here a plain text form of this stand-in's own: one line per value,
// "subkey<TAB>name<TAB>kind<TAB>value", kind being a RegistryValueKind (DWord, QWord, String).
// load puts the values under HKU\name of this machine's registry (Mono's) and records the file in
// HKLM\SYSTEM\CurrentControlSet\Control\hivelist, as Windows does; unload writes the key back
// into that file and removes it. The exit code is 0 on success and 1 on failure.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

static class reg
{
    const string HIVELIST = @"SYSTEM\CurrentControlSet\Control\hivelist";

    static int Main(string[] args)
    {
        try
        {
            if (!args[1].StartsWith(@"HKU\", StringComparison.OrdinalIgnoreCase)) return 1;
            string name = args[1].Substring(4);
            string entry = @"\REGISTRY\USER\" + name;
            using (RegistryKey list = Registry.LocalMachine.CreateSubKey(HIVELIST))
            {
                if (string.Compare(args[0], "load", true) == 0 && args.Length == 3 && list.GetValue(entry) == null)
                {
                    foreach (string line in File.ReadAllLines(args[2]))
                    {
                        string[] f = line.Split('\t');
                        if (f.Length != 4) continue;
                        RegistryValueKind kind = (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), f[2]);
                        object value = kind == RegistryValueKind.DWord ? int.Parse(f[3]) : kind == RegistryValueKind.QWord ? long.Parse(f[3]) : (object)f[3];
                        using (RegistryKey key = Registry.Users.CreateSubKey(f[0].Length == 0 ? name : name + "\\" + f[0]))
                        {
                            key.SetValue(f[1], value, kind);
                        }
                    }
                    list.SetValue(entry, Path.GetFullPath(args[2]));
                    return 0;
                }
                if (string.Compare(args[0], "unload", true) == 0 && args.Length == 2 && list.GetValue(entry) != null)
                {
                    List<string> lines = new List<string>();
                    using (RegistryKey key = Registry.Users.OpenSubKey(name))
                    {
                        if (key == null) return 1;
                        Dump(key, string.Empty, lines);
                    }
                    File.WriteAllLines((string)list.GetValue(entry), lines);
                    Registry.Users.DeleteSubKeyTree(name, false);
                    list.DeleteValue(entry);
                    return 0;
                }
            }
        }
        catch (Exception)
        {
        }
        return 1;
    }

    static void Dump(RegistryKey key, string path, List<string> lines)
    {
        foreach (string n in key.GetValueNames())
        {
            lines.Add(path + "\t" + n + "\t" + key.GetValueKind(n) + "\t" + key.GetValue(n));
        }
        foreach (string s in key.GetSubKeyNames())
        {
            using (RegistryKey sub = key.OpenSubKey(s))
            {
                Dump(sub, path.Length == 0 ? s : path + "\\" + s, lines);
            }
        }
    }
}
