// Stand-in for the Windows API (kernel32, shell32, shlwapi, user32, advapi32) that every part of
// the suite calls. This machine has no Windows, so each member called does here what Windows
// documents for it: INI files on disk, a real folder for each CSIDL, file operations through
// System.IO, windows on the X server (win32api.X11.cs). Shutting down is refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Dorlaren.GARNOVO
{
    public partial class win32api
    {
        #region INI files

        public static uint GetPrivateProfileString(string sec, string key, string def, StringBuilder ret, int size, string path)
        {
            string s = ProfileString(sec, key, def, size, path, out uint n);
            int nul = s.IndexOf('\0');
            ret.Length = 0;
            ret.Append(nul < 0 ? s : s.Substring(0, nul));
            return n;
        }

        public static uint GetPrivateProfileStringByByteArray(string sec, string key, string def, byte[] buf, uint size, string path)
        {
            // The list forms (null section or key) come back NUL separated, ending in a double NUL.
            string s = ProfileString(sec, key, def, (int)size, path, out uint n);
            byte[] b = Encoding.Default.GetBytes(s);
            Array.Copy(b, buf, Math.Min(b.Length, buf.Length));
            return n;
        }

        public static uint GetPrivateProfileInt(string sec, string key, int def, string path)
        {
            string s = FindValue(ReadIni(path), sec, key);
            if (s == null) return (uint)def;
            Match m = Regex.Match(s, @"^\s*(-?)(\d+)");
            if (!m.Success || m.Groups[1].Length > 0) return 0;
            return (uint)Math.Min(long.Parse(m.Groups[2].Value.Substring(0, Math.Min(m.Groups[2].Length, 10))), uint.MaxValue);
        }

        /// <summary>A null value deletes the key, a null key the whole section.</summary>
        public static int WritePrivateProfileString(string sec, string key, string val, string path)
        {
            if (sec == null) return 0;
            try
            {
                List<string> lines = ReadIni(path);
                int start = FindSection(lines, sec);
                int end = start < 0 ? lines.Count : SectionEnd(lines, start);
                if (key == null)
                {
                    if (start >= 0) lines.RemoveRange(start, end - start);
                }
                else
                {
                    int k = start < 0 ? -1 : FindKey(lines, start, end, key);
                    if (val == null)
                    {
                        if (k >= 0) lines.RemoveAt(k);
                    }
                    else if (k >= 0)
                    {
                        lines[k] = key + "=" + val;
                    }
                    else if (start >= 0)
                    {
                        while (end > start + 1 && lines[end - 1].Trim().Length == 0) end--;
                        lines.Insert(end, key + "=" + val);
                    }
                    else
                    {
                        lines.Add("[" + sec + "]");
                        lines.Add(key + "=" + val);
                    }
                }
                System.IO.File.WriteAllBytes(path, Encoding.Default.GetBytes(string.Join("\r\n", lines) + "\r\n"));
                return 1;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private static string ProfileString(string sec, string key, string def, int size, string path, out uint n)
        {
            n = 0;
            if (size <= 0) return string.Empty;
            List<string> lines = ReadIni(path);
            if (sec == null || key == null)
            {
                // Section names, or the key names of one section.
                List<string> names = new List<string>();
                int start = sec == null ? -1 : FindSection(lines, sec);
                int end = sec == null ? lines.Count : (start < 0 ? 0 : SectionEnd(lines, start));
                for (int i = start + 1; i < end; i++)
                {
                    string name = sec == null ? SectionName(lines[i]) : KeyName(lines[i]);
                    if (name != null) names.Add(name);
                }
                string list = string.Join("\0", names);
                if (list.Length + 2 > size)
                {
                    list = size < 2 ? string.Empty : list.Substring(0, size - 2);
                    n = (uint)Math.Max(size - 2, 0);
                    return list + "\0\0";
                }
                n = (uint)list.Length + (names.Count > 0 ? 1u : 0u);
                return names.Count > 0 ? list + "\0\0" : "\0";
            }
            string v = FindValue(lines, sec, key);
            if (v == null) v = (def ?? string.Empty).TrimEnd(' ');
            else if (v.Length >= 2 && (v[0] == '"' || v[0] == '\'') && v[v.Length - 1] == v[0]) v = v.Substring(1, v.Length - 2);
            if (v.Length > size - 1) v = v.Substring(0, size - 1);
            n = (uint)v.Length;
            return v;
        }

        private static List<string> ReadIni(string path)
        {
            List<string> lines = new List<string>();
            if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path))
            {
                lines.AddRange(System.IO.File.ReadAllText(path, Encoding.Default).Replace("\r\n", "\n").Split('\n'));
                while (lines.Count > 0 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);
            }
            return lines;
        }

        /// <summary>The name of the section that a line "[name]" starts, else null.</summary>
        private static string SectionName(string line)
        {
            string l = line.Trim();
            return l.Length >= 2 && l.StartsWith("[") && l.EndsWith("]") ? l.Substring(1, l.Length - 2).Trim() : null;
        }

        /// <summary>The key of a line "key=value", else null.</summary>
        private static string KeyName(string line)
        {
            int eq = line.IndexOf('=');
            return eq > 0 ? line.Substring(0, eq).Trim() : null;
        }

        private static int FindSection(List<string> lines, string sec)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                if (string.Equals(SectionName(lines[i]), sec.Trim(), StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        private static int SectionEnd(List<string> lines, int start)
        {
            int i = start + 1;
            while (i < lines.Count && !lines[i].TrimStart().StartsWith("[")) i++;
            return i;
        }

        private static int FindKey(List<string> lines, int start, int end, string key)
        {
            for (int i = start + 1; i < end; i++)
            {
                if (string.Equals(KeyName(lines[i]), key.Trim(), StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        private static string FindValue(List<string> lines, string sec, string key)
        {
            int start = FindSection(lines, sec);
            if (start < 0) return null;
            int k = FindKey(lines, start, SectionEnd(lines, start), key);
            return k < 0 ? null : lines[k].Substring(lines[k].IndexOf('=') + 1).Trim();
        }

        #endregion

        #region Shell folders

        /// <summary>The CSIDL values of Windows that the suite uses; they appear in paths as &lt;0x0005&gt;.</summary>
        public enum CSIDL
        {
            CSIDL_PERSONAL = 0x0005,
            CSIDL_STARTMENU = 0x000b,
            CSIDL_COMMON_STARTMENU = 0x0016,
            CSIDL_COMMON_PROGRAMS = 0x0017,
            CSIDL_COMMON_STARTUP = 0x0018,
            CSIDL_APPDATA = 0x001a,
            CSIDL_COMMON_APPDATA = 0x0023,
            CSIDL_WINDOWS = 0x0024,
            CSIDL_PROFILE = 0x0028,
            CSIDL_COMMON_DOCUMENTS = 0x002e,
            CSIDL_COMMON_PICTURES = 0x0036,
        }

        public interface IMalloc
        {
            void Free(IntPtr pv);
        }

        private class Malloc : IMalloc
        {
            public void Free(IntPtr pv)
            {
                Marshal.FreeHGlobal(pv);
            }
        }

        public static int SHGetMalloc(out IMalloc ppMalloc)
        {
            ppMalloc = new Malloc();
            return 0;
        }

        /// <summary>
        /// The item list handed out here is the folder's path in memory from the shell allocator.
        /// The folders are laid out as on Windows, from USERPROFILE (else HOME), windir and the
        /// common application data folder.
        /// </summary>
        public static int SHGetSpecialFolderLocation(IntPtr hwndOwner, CSIDL nFolder, out IntPtr ppidl)
        {
            string folder = SpecialFolder(nFolder);
            ppidl = string.IsNullOrEmpty(folder) ? IntPtr.Zero : Marshal.StringToHGlobalUni(folder);
            return ppidl == IntPtr.Zero ? unchecked((int)0x80004005) : 0;
        }

        public static bool SHGetPathFromIDList(IntPtr pidl, StringBuilder pszPath)
        {
            pszPath.Length = 0;
            pszPath.Append(Marshal.PtrToStringUni(pidl));
            return true;
        }

        private static string SpecialFolder(CSIDL csidl)
        {
            string profile = Environment.GetEnvironmentVariable("USERPROFILE");
            if (string.IsNullOrEmpty(profile)) profile = Environment.GetEnvironmentVariable("HOME");
            string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string commonMenu = Path.Combine(common, "Microsoft/Windows/Start Menu");
            string pub = Path.Combine(Path.GetDirectoryName(profile.TrimEnd('/')) ?? "/", "Public");
            switch (csidl)
            {
                case CSIDL.CSIDL_PROFILE: return profile;
                case CSIDL.CSIDL_PERSONAL: return Path.Combine(profile, "Documents");
                case CSIDL.CSIDL_APPDATA: return Path.Combine(profile, "AppData/Roaming");
                case CSIDL.CSIDL_STARTMENU: return Path.Combine(profile, "AppData/Roaming/Microsoft/Windows/Start Menu");
                case CSIDL.CSIDL_COMMON_APPDATA: return common;
                case CSIDL.CSIDL_COMMON_STARTMENU: return commonMenu;
                case CSIDL.CSIDL_COMMON_PROGRAMS: return Path.Combine(commonMenu, "Programs");
                case CSIDL.CSIDL_COMMON_STARTUP: return Path.Combine(commonMenu, "Programs/Startup");
                // An unset windir gives null and so E_FAIL for CSIDL_WINDOWS, where Windows always
                // returns its Windows folder.
                case CSIDL.CSIDL_WINDOWS: return Environment.GetEnvironmentVariable("windir");
                case CSIDL.CSIDL_COMMON_DOCUMENTS: return Path.Combine(pub, "Documents");
                case CSIDL.CSIDL_COMMON_PICTURES: return Path.Combine(pub, "Pictures");
            }
            // Any other CSIDL fails with E_FAIL here, though Windows resolves many more.
            return null;
        }

        #endregion

        #region Shell file operations

        public enum FOFunc : uint
        {
            FO_MOVE = 0x0001,
            FO_COPY = 0x0002,
            FO_DELETE = 0x0003,
        }

        [Flags]
        public enum FOFlags : ushort
        {
            FOF_NOCONFIRMATION = 0x0010,
            FOF_ALLOWUNDO = 0x0040,
            FOF_NOCONFIRMMKDIR = 0x0200,
        }

        public struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public FOFunc wFunc;
            public string pFrom;
            public string pTo;
            public FOFlags fFlags;
        }

        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_ACCESS_DENIED = 5;

        /// <summary>
        /// pFrom is a NUL separated list whose names may hold wildcards (*.* matches every file and
        /// folder). Sources go into pTo when it is a folder, or when there are several of them or a
        /// wildcard, and pTo is then made; a single source otherwise gets the name pTo. Existing
        /// files are overwritten. There is no Recycle Bin here: a delete removes for good.
        /// </summary>
        public static int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp)
        {
            // The hwnd and fFlags fields are ignored, so no confirmation, progress or error dialog
            // ever appears. Windows instead asks before overwriting or deleting unless
            // FOF_NOCONFIRMATION is set.
            List<string> sources = new List<string>();
            bool wildcard = false;
            foreach (string item in (lpFileOp.pFrom ?? string.Empty).Split('\0'))
            {
                if (item.Length == 0) continue;
                string name = Path.GetFileName(item);
                if (name.IndexOfAny(new char[] { '*', '?' }) >= 0)
                {
                    wildcard = true;
                    string dir = Path.GetDirectoryName(item);
                    if (Directory.Exists(dir)) sources.AddRange(Directory.GetFileSystemEntries(dir, name == "*.*" ? "*" : name));
                }
                else if (System.IO.File.Exists(item) || Directory.Exists(item))
                {
                    sources.Add(item);
                }
                else
                {
                    return ERROR_FILE_NOT_FOUND;
                }
            }
            if (sources.Count == 0) return ERROR_FILE_NOT_FOUND;

            try
            {
                // Only the first name in pTo is used, whereas Windows can take one destination per
                // source with FOF_MULTIDESTFILES.
                string to = (lpFileOp.pTo ?? string.Empty).Split('\0')[0];
                bool into = lpFileOp.wFunc != FOFunc.FO_DELETE && (Directory.Exists(to) || sources.Count > 1 || wildcard);
                if (into) Directory.CreateDirectory(to);
                foreach (string src in sources)
                {
                    if (lpFileOp.wFunc == FOFunc.FO_DELETE)
                    {
                        Delete(src);
                        continue;
                    }
                    string dst = into ? Path.Combine(to, Path.GetFileName(src)) : to;
                    if (Path.GetFullPath(src) == Path.GetFullPath(dst)) continue;
                    Copy(src, dst);
                    if (lpFileOp.wFunc == FOFunc.FO_MOVE) Delete(src);
                }
            }
            catch (Exception)
            {
                return ERROR_ACCESS_DENIED;
            }
            return 0;
        }

        private static void Copy(string src, string dst)
        {
            if (Directory.Exists(src))
            {
                Directory.CreateDirectory(dst);
                foreach (string e in Directory.GetFileSystemEntries(src)) Copy(e, Path.Combine(dst, Path.GetFileName(e)));
            }
            else
            {
                System.IO.File.Copy(src, dst, true);
            }
        }

        private static void Delete(string path)
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
            else System.IO.File.Delete(path);
        }

        #endregion

        #region Paths, user and system settings

        /// <summary>True for text that starts with a URL scheme of two or more characters.</summary>
        public static bool PathIsURL(string pszPath)
        {
            return pszPath != null && Regex.IsMatch(pszPath, @"^[A-Za-z][A-Za-z0-9+.\-]+:");
        }

        [DllImport("libc", EntryPoint = "geteuid")]
        private static extern uint geteuid();

        /// <summary>The administrator here is root.</summary>
        public static bool IsUserAnAdmin()
        {
            return geteuid() == 0;
        }

        public const uint SPI_GETANIMATION = 0x0048;
        public const uint SPI_SETANIMATION = 0x0049;

        [StructLayout(LayoutKind.Sequential)]
        public struct ANIMATIONINFO
        {
            public uint cbSize;
            public int iMinAnimate;
        }

        /// <summary>
        /// The minimise animation is kept where Windows keeps it for the user, in
        /// HKCU\Control Panel\Desktop\WindowMetrics, value MinAnimate ("1" when absent).
        /// </summary>
        public static bool SystemParametersInfo(uint uiAction, uint uiParam, ref ANIMATIONINFO pvParam, uint fWinIni)
        {
            if (pvParam.cbSize != Marshal.SizeOf(typeof(ANIMATIONINFO))) return false;
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Control Panel\Desktop\WindowMetrics"))
            {
                if (uiAction == SPI_GETANIMATION)
                {
                    pvParam.iMinAnimate = (string)key.GetValue("MinAnimate", "1") == "0" ? 0 : 1;
                    return true;
                }
                if (uiAction == SPI_SETANIMATION)
                {
                    // The fWinIni argument is ignored, so the value is stored for the user on
                    // every call, while Windows writes it to the user profile only with
                    // SPIF_UPDATEINIFILE.
                    key.SetValue("MinAnimate", pvParam.iMinAnimate != 0 ? "1" : "0");
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region Shutting down (refused here)

        public enum ExitWindows : uint
        {
            LogOff = 0x00,
            ShutDown = 0x01,
            Reboot = 0x02,
            Force = 0x04,
            PowerOff = 0x08,
        }

        public const uint TOKEN_QUERY = 0x0008;
        public const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
        public const int SE_PRIVILEGE_ENABLED = 0x0002;
        public const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TOKEN_PRIVILEGES
        {
            public int PrivilegeCount;
            public long Luid;
            public int Attributes;
        }

        /// <summary>The pseudo handle of the current process, as on Windows.</summary>
        public static IntPtr GetCurrentProcess()
        {
            return new IntPtr(-1);
        }

        public static bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle)
        {
            // The token handed back is the process handle itself, where Windows opens a new token
            // handle; no handle is opened, and CloseHandle does nothing with it.
            tokenHandle = processHandle;
            return true;
        }

        public static bool CloseHandle(IntPtr handle)
        {
            // Every handle counts as closed here, including invalid ones that Windows would
            // reject.
            return true;
        }

        public static bool LookupPrivilegeValue(string systemName, string name, out long luid)
        {
            // This always fails with luid 0, where Windows finds the LUID of a known privilege
            // such as SeShutdownPrivilege.
            luid = 0;
            return false;
        }

        public static bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAll, ref TOKEN_PRIVILEGES newState, int len, IntPtr prev, IntPtr relen)
        {
            // This always fails, so the shutdown privilege is never enabled here, unlike Windows.
            return false;
        }

        /// <summary>This stand-in never logs off, shuts down or restarts the machine.</summary>
        public static bool ExitWindowsEx(ExitWindows uFlags, int dwReason)
        {
            return false;
        }

        #endregion
    }
}
