/*
 * Static helpers that wrap Windows APIs through win32api: OS version checks, INI and HKLM registry
 * access, shell special-folder lookup, window and process enumeration, shutdown, the
 * minimize-animation setting, and path tokens. The token scheme works as a pair.
 * CreateIncludeSpecialFolderPath replaces a leading special-folder path with a "<0xNNNN>" token,
 * and IsIncludeSpecialFolderPath and ConvertIncludeSpecialFolderPath parse that token back and
 * expand it to the folder on the current machine. INI readers take their buffer size MAX_BUF and
 * default DEF_VALUE from the outer GARNOVO class. Several helpers catch their own exceptions and
 * report failure through their return value.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;

namespace Dorlaren.GARNOVO
{
    public partial class GARNOVO
    {
        public partial class Func
        {
            public class Common
            {
                #region Windows情報取得

                /// <summary>
                /// Values returned by GetOsVersion. UnKnown is -1, which keeps it apart from the
                /// numbered versions that start at 0.
                /// </summary>
                public enum ENUM_OSVersion
                {
                    UnKnown = -1,
                    Windows2000 = 0,
                    WindowsXP,
                    WindowsVista,
                    WindowsVistaAfter,
                    Windows7,
                    Windows8,
                }

                /// <summary>
                /// OSがVistaであるかを返します。
                /// </summary>
                public static bool IsVista()
                {
                    bool flag = false;

                    OperatingSystem os = Environment.OSVersion;
                    if (os.Platform == PlatformID.Win32NT)
                    {
                        // Major version 6 or above covers every NT release from Vista on, not only
                        // Vista.
                        if (os.Version.Major >= 6)
                        {
                            flag = true; // Vista以降？
                        }
                    }

                    return flag;
                }

                /// <summary>
                /// OSがVistaであるかを返します。
                /// </summary>
                public static bool IsVistaAfter()
                {
                    // Same test as IsVista: true for every NT version 6 or later.
                    return IsVista();
                }

                /// <summary>
                /// OSが8以降であるかを返します。
                /// </summary>
                public static bool Is8After()
                {
                    bool flag = false;

                    OperatingSystem os = Environment.OSVersion;
                    if (os.Platform == PlatformID.Win32NT)
                    {
                        // Example: 10.0 passes here on the major version alone, 6.2 passes on the
                        // minor check below, and 6.1 fails both.
                        if (os.Version.Major > 6)
                        {
                            flag = true;
                        }
                        else if (os.Version.Major == 6 && os.Version.Minor >= 2)
                        {
                            flag = true;
                        }
                    }

                    return flag;

                }

                /// <summary>
                /// OSのバージョンを取得します。
                /// </summary>
                public static ENUM_OSVersion GetOsVersion()
                {
                    ENUM_OSVersion osver = ENUM_OSVersion.UnKnown;

                    OperatingSystem os = Environment.OSVersion;
                    if (os.Platform == PlatformID.Win32NT)
                    {
                        // Example traces: 5.1 gives WindowsXP, and 5.2 matches no inner case, so
                        // it stays UnKnown. 6.3 falls to the inner default and gives
                        // WindowsVistaAfter, while 10.0 takes the outer default. Major versions
                        // below 5 also take the outer default but fail the > 6 test, so they stay
                        // UnKnown.
                        switch (os.Version.Major)
                        {
                            case 5:
                                switch (os.Version.Minor)
                                {
                                    case 0:
                                        osver = ENUM_OSVersion.Windows2000;
                                        break;

                                    case 1:
                                        osver = ENUM_OSVersion.WindowsXP;
                                        break;
                                }
                                
                                break;

                            case 6: // Windows Vista or 7 or 8
                                switch (os.Version.Minor)
                                {
                                    case 0:
                                        osver = ENUM_OSVersion.WindowsVista;
                                        break;

                                    case 1:
                                        osver = ENUM_OSVersion.Windows7;
                                        break;

                                    case 2:
                                        osver = ENUM_OSVersion.Windows8;
                                        break;

                                    default:
                                        osver = ENUM_OSVersion.WindowsVistaAfter;
                                        break;
                                }
                                break;

                            default: // Windows 10 or later
                                if (os.Version.Major > 6) osver = ENUM_OSVersion.WindowsVistaAfter;
                                break;
                        }
                    }

                    return osver;

                }

                /// <summary>
                /// 管理者モードであるか確認します。
                /// </summary>
                public static bool CheckAdmin()
                {
                    bool flag = false;
                    // Passes through the shell's IsUserAnAdmin result.
                    if (win32api.IsUserAnAdmin()) flag = true;

                    return flag;
                }
                #endregion

                #region カレントアプリケーションの情報取得


                /// <summary>
                /// 自分自身のパスを取得します。
                /// </summary>
                public static string GetExecutablePath()
                {
                    // Uses the process's entry assembly, so when called from a library this
                    // returns the host executable's path, not the library's.
                    return System.Reflection.Assembly.GetEntryAssembly().Location;
                }

                /// <summary>
                /// 自分自身のフォルダ位置を取得します。
                /// </summary>
                public static string GetExecutableDir()
                {
                    return System.IO.Path.GetDirectoryName(GetExecutablePath());
                }
                #endregion

                #region 実行環境情報取得

                #region iniファイル

                public static string GetIniStringData(string sec, string key, string iniPath)
                {
                    System.Text.StringBuilder ss = new System.Text.StringBuilder(MAX_BUF);
                    // The Win32 call copies at most MAX_BUF characters including the terminator.
                    // It returns DEF_VALUE when the section, key or file is missing, so here
                    // absence and an empty value look the same.
                    win32api.GetPrivateProfileString(sec, key, DEF_VALUE, ss, MAX_BUF, iniPath);

                    return ss.ToString();
                }

                public static string GetIniStringData(string sec, string key, string def, string iniPath)
                {
                    System.Text.StringBuilder ss = new System.Text.StringBuilder(MAX_BUF);
                    // Same read with a default chosen by the caller.
                    win32api.GetPrivateProfileString(sec, key, def, ss, MAX_BUF, iniPath);

                    return ss.ToString();
                }

                public static bool GetIniStringData(string sec, string key, out string value, string iniPath)
                {
                    bool flag = true;
                    value = null;

                    System.Text.StringBuilder asval = new System.Text.StringBuilder(MAX_BUF);
                    // Two reads with different defaults tell a missing key apart from one whose
                    // value equals a default. If the first read returns "aaaaa", the key is either
                    // absent or really holds that text, and the second read settles which.
                    // Example: a key holding "aaaaa" returns it in both reads, so the second
                    // comparison fails and flag stays true.
                    win32api.GetPrivateProfileString(sec, key, "aaaaa", asval, MAX_BUF, iniPath);
                    if (string.Compare("aaaaa", asval.ToString()) == 0)
                    {
                        System.Text.StringBuilder bsval = new System.Text.StringBuilder(MAX_BUF);
                        win32api.GetPrivateProfileString(sec, key, "bbbbb", bsval, MAX_BUF, iniPath);
                        if (string.Compare("bbbbb", bsval.ToString()) == 0)
                        {
                            // どちらも一致しないので存在しない
                            flag = false;
                        }
                    }

                    // value stays null when the key is absent.
                    if (flag) value = asval.ToString();

                    return flag;
                }

                public static bool SetIniStringData(string sec, string key, string value, string iniPath)
                {
                    // WritePrivateProfileString returns nonzero on success.
                    return win32api.WritePrivateProfileString(sec, key, value, iniPath) != 0;
                }

                public static uint GetIniIntData(string sec, string key, string iniPath)
                {
                    // A missing key gives 0.
                    return win32api.GetPrivateProfileInt(sec, key, 0, iniPath);
                }

                public static uint GetIniIntData(string sec, string key, int def, string iniPath)
                {
                    // Same read, but a missing key gives def.
                    return win32api.GetPrivateProfileInt(sec, key, def, iniPath);
                }

                public static bool GetIniIntData(string sec, string key, out uint value, string iniPath)
                {
                    bool flag = false;
                    string str = string.Empty;

                    value = 0;

                    // Reads with the existence check first, then uint.TryParse. A negative number,
                    // non-numeric text or a missing key all return false with value 0.
                    if (GetIniStringData(sec, key, out str, iniPath))
                    {
                        flag = uint.TryParse(str, out value);
                    }

                    return flag;
                }

                public static bool SetIniIntData(string sec, string key, int value, string iniPath)
                {
                    return win32api.WritePrivateProfileString(sec, key, value.ToString(), iniPath) != 0;
                }

                public static float GetIniFloatData(string sec, string key, string iniPath)
                {
                    string str = GetIniStringData(sec, key, iniPath);
                    float data;
                    // A failed parse leaves data at 0, so a missing key and an unparsable value
                    // both read as 0. Parsing uses the current culture, the same as the ToString
                    // call in SetIniFloatData.
                    float.TryParse(str, out data);
                    return data;
                }

                public static float GetIniFloatData(string sec, string key, float def, string iniPath)
                {
                    string str = GetIniStringData(sec, key, iniPath);
                    float data;
                    // Example: a missing key gives an empty string, the parse fails, and def is
                    // returned.
                    if (!float.TryParse(str, out data)) data = def;
                    return data;
                }

                public static bool GetIniFloatData(string sec, string key, out float value, string iniPath)
                {
                    bool flag = false;
                    string str = string.Empty;

                    value = 0;
                    
                    if (GetIniStringData(sec, key, out str, iniPath))
                    {
                        // True only when the key exists and its text parses; otherwise value is 0.
                        if(float.TryParse(str, out value)) flag = true;
                    }

                    return flag;
                }

                public static bool SetIniFloatData(string sec, string key, float value, string iniPath)
                {
                    // The number is formatted with the current culture's number format.
                    return win32api.WritePrivateProfileString(sec, key, value.ToString(), iniPath) != 0;
                }

                public static List<string> GetIniAllSectionNames(string iniPath)
                {
                    List<string> list = new List<string>();
                    try
                    {
                        byte[] b = new byte[1024];
                        // With a null section and key, the API fills the buffer with every section
                        // name, each followed by a null. The buffer is 1024 bytes and is decoded
                        // with Encoding.Default, as for an ANSI call. The length minus one trims
                        // the trailing null, so Split adds no empty last entry. An empty result
                        // gives a count of 0; the negative length then makes GetString throw, and
                        // the catch returns an empty list.
                        uint num = win32api.GetPrivateProfileStringByByteArray(null, null, null, b, (uint)b.Length, iniPath);
                        string[] ss = Encoding.Default.GetString(b, 0, (int)num - 1).Split('\0');
                        list = new List<string>(ss);
                    }
                    catch { } // ignore exception

                    return list;
                }

                public static bool IsIniEmptyKey(string sec, string key, string iniPath)
                {
                    bool flag = false;

                    System.Text.StringBuilder asval = new System.Text.StringBuilder(MAX_BUF);
                    System.Text.StringBuilder bsval = new System.Text.StringBuilder(MAX_BUF);

                    // A key that exists returns its own text in both reads, so the two results
                    // match. Only a missing key or section makes both defaults come back, and
                    // those differ. A true result therefore means the key is absent, not that it
                    // holds an empty value.
                    win32api.GetPrivateProfileString(sec, key, "a", asval, MAX_BUF, iniPath);
                    win32api.GetPrivateProfileString(sec, key, "b", bsval, MAX_BUF, iniPath);

                    string s1 = asval.ToString();
                    string s2 = bsval.ToString();

                    if (string.Compare(s1, s2, false) != 0) flag = true;

                    return flag;
                }
                #endregion

                #region レジストリ

                /// <summary>
                /// Reads from HKLM as a string. A missing subkey makes rk null. A missing value or
                /// a non-string value throws. Each case is caught and reported as false with data
                /// set to "".
                /// </summary>
                public static bool GetRegistryData(string section, string key, out string data)
                {
                    bool flag = true;

                    data = string.Empty;

                    try
                    {
                        using (Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(section))
                        {
                            data = (string)rk.GetValue(key) ?? throw new KeyNotFoundException(key);
                        }
                    }
                    catch
                    {
                        data = string.Empty;
                        flag = false;
                    }
                    
                    return flag;
                }
                public static bool SetRegistryData(string section, string key, string data)
                {
                    bool flag = true;
                    try
                    {
                        // CreateSubKey opens the key or creates it under HKLM, with write access.
                        // The value is stored as a string. An access error or any other exception
                        // makes the method return false.
                        Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(section);
                        rk.SetValue(key, data);
                        rk.Close();
                    }
                    catch
                    {
                        flag = false;
                    }

                    return flag;
                }
                #endregion

                #region SHGetSpecialFolderLocation関連

                /// <summary>
                /// フォルダ位置を取得
                /// </summary>
                public static string SHGetSpecialFolderLocation(win32api.CSIDL csidl)
                {
                    string str = string.Empty;

                    win32api.IMalloc m = null;
                    // The shell allocator is needed to free the item ID list that
                    // SHGetSpecialFolderLocation allocates.
                    win32api.SHGetMalloc(out m);

                    IntPtr ip;
                    win32api.SHGetSpecialFolderLocation(IntPtr.Zero, csidl, out ip);
                    // A zero pointer means the folder could not be resolved, and the method then
                    // returns an empty string.
                    if (ip != IntPtr.Zero)
                    {
                        // A 511-character buffer leaves room beyond MAX_PATH for the path that
                        // SHGetPathFromIDList writes.
                        System.Text.StringBuilder sb = new System.Text.StringBuilder(511);
                        win32api.SHGetPathFromIDList(ip, sb);
                        m.Free(ip);
                        str = sb.ToString();
                    }

                    return str;
                }
                #endregion

                #endregion

                #region ハンドル自作

                /// <summary>
                /// Collects the handles of all top-level windows. The callback returns true on
                /// every call, so the enumeration runs to the end.
                /// </summary>
                public static List<IntPtr> EnumWindows()
                {
                    List<IntPtr> wndList = new List<IntPtr>();
                    win32api.EnumWindows(new win32api.EnumWindowsProc((hWnd, lParam) =>
                    {
                        wndList.Add(hWnd);
                        return true;
                    }), IntPtr.Zero);
                    return wndList;
                }

                /// <summary>
                /// Collects every descendant window of target; EnumChildWindows also visits
                /// grandchildren.
                /// </summary>
                public static List<IntPtr> EnumChildWindows(IntPtr target)
                {
                    List<IntPtr> wndList = new List<IntPtr>();
                    win32api.EnumChildWindows(target, new win32api.EnumWindowsProc((hWnd, lParam) =>
                    {
                        wndList.Add(hWnd);
                        return true;
                    }), IntPtr.Zero);
                    return wndList;
                }

                /// <summary>
                /// プロセスを取得します。
                /// </summary>
                public static System.Diagnostics.Process GetWindowThreadProcess(IntPtr hWnd)
                {
                    // Returns null for a zero handle, or when the process cannot be opened, for
                    // example because it has already exited.
                    System.Diagnostics.Process process = null;

                    try
                    {
                        if (hWnd != IntPtr.Zero)
                        {
                            uint procId;
                            win32api.GetWindowThreadProcessId(hWnd, out procId);

                            process = System.Diagnostics.Process.GetProcessById((int)procId);
                        }

                    }
                    catch(Exception ex)
                    {
                        Debug.Print(ex.Message);
                    }

                    return process;
                }

                #endregion

                #region OSの制御

                /// <summary>
                /// OSの終了、再起動、電源OFF
                /// </summary>
                public static bool ExitWindows(win32api.ExitWindows flag)
                {
                    bool ret = false;

                    // Token privileges exist only on NT, so other platforms return false at once.
                    if (Environment.OSVersion.Platform != PlatformID.Win32NT) return ret;

                    // Adjust the token for shutdown
                    IntPtr procHandle = win32api.GetCurrentProcess();
                    IntPtr tokenHandle;

                    // ExitWindowsEx needs the shutdown privilege enabled in this process's token,
                    // so it is turned on first. Only ExitWindowsEx's result is returned.
                    win32api.OpenProcessToken(procHandle, win32api.TOKEN_QUERY | win32api.TOKEN_ADJUST_PRIVILEGES, out tokenHandle);
                    win32api.TOKEN_PRIVILEGES tp = new win32api.TOKEN_PRIVILEGES();
                    tp.Attributes = win32api.SE_PRIVILEGE_ENABLED;
                    tp.PrivilegeCount = 1;

                    win32api.LookupPrivilegeValue(null, win32api.SE_SHUTDOWN_NAME, out tp.Luid);
                    win32api.AdjustTokenPrivileges(tokenHandle, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
                    win32api.CloseHandle(tokenHandle);

                    ret = win32api.ExitWindowsEx(flag, 0);

                    return ret;
                }
                #endregion

                #region 画面効果の制御

                /// <summary>
                /// 最小化したときのアニメーションオプションを取得します。
                /// </summary>
                public static bool GetAnimataion()
                {
                    win32api.ANIMATIONINFO info = new win32api.ANIMATIONINFO();

                    // cbSize must be set before the call, because SystemParametersInfo checks it
                    // against the structure size.
                    info.cbSize = (uint)Marshal.SizeOf(info);

                    win32api.SystemParametersInfo(win32api.SPI_GETANIMATION, (uint)Marshal.SizeOf(info), ref info, 0);

                    bool animeOn = ((info.iMinAnimate != 0) ? true : false);

                    return animeOn;
                }

                /// <summary>
                /// 最小化したときのアニメーションオプションを設定します
                /// </summary>
                public static bool SetAnimataion(bool animeOn)
                {
                    bool ret = false;

                    win32api.ANIMATIONINFO info = new win32api.ANIMATIONINFO();

                    info.cbSize = (uint)Marshal.SizeOf(info);

                    // The current setting is read first so the old value can be returned. A caller
                    // can pass it back later to restore the previous state.
                    win32api.SystemParametersInfo(win32api.SPI_GETANIMATION, (uint)Marshal.SizeOf(info), ref info, 0);

                    ret = ((info.iMinAnimate != 0) ? true : false);
                    info.iMinAnimate = (animeOn == true) ? 1 : 0;
                    // An fWinIni of 0 changes the setting for the session without writing it to
                    // the user profile.
                    win32api.SystemParametersInfo(win32api.SPI_SETANIMATION, (uint)Marshal.SizeOf(info), ref info, 0);

                    return ret;
                }

                #endregion


                /// <summary>
                /// フォルダ下にある、すべての対象実行ファイルを終了させる
                /// </summary>
                public static void KillAllDirectoriesProcess(string dir)
                {
                    // Nothing happens when the directory does not exist.
                    if (Directory.Exists(dir))
                    {
                        // The search is recursive, so executables in every subfolder count.
                        string[] files = Directory.GetFiles(dir, "*.exe", SearchOption.AllDirectories);
                        foreach(string srcPath in files)
                        {
                            // An exception for one file, for instance when MainModule cannot be
                            // read for another process, stops handling of that file's remaining
                            // processes. The loop then moves on to the next file.
                            try
                            {
                                // フォルダ以下すべてのプロセスを終了する
                                string fname = Path.GetFileNameWithoutExtension(srcPath);
                                // Processes are found by file name and then matched on their full
                                // module path, ignoring case. A program with the same name in
                                // another folder is left running.
                                Process[] ps = Process.GetProcessesByName(fname);
                                foreach(Process p in ps)
                                {
                                    // 自分自身
                                    if (p.Id == Process.GetCurrentProcess().Id) continue;

                                    if(string.Compare(p.MainModule.FileName, srcPath, true) == 0)
                                    {
                                        p.Kill();
                                        // Each kill is followed by a 100 ms pause.
                                        System.Threading.Thread.Sleep(100);
                                    }
                                }

                            }
                            catch { } // ignore exception
                        }
                    }
                }

                #region 特殊フォルダを含むパス

                /// <summary>
                /// 基準フォルダからの相対パスを取得します。
                /// </summary>
                public static string GetRelativePath(string baseFullPath, string targetFullPath)
                {
                    string relPath = string.Empty;

                    try
                    {
                        // The trailing backslash makes Uri treat the base as a folder. Without it,
                        // the last segment would count as a file and the result would be relative
                        // to its parent. Example: base C:\A\B and target C:\A\B\c d.txt give
                        // "c%20d.txt", which is decoded to "c d.txt".
                        baseFullPath = baseFullPath.TrimEnd('\\') + "\\";
                        Uri baseUri = new Uri(baseFullPath);
                        Uri targetUri = new Uri(targetFullPath);
                        relPath = baseUri.MakeRelativeUri(targetUri).ToString();
                        // MakeRelativeUri percent-encodes characters such as spaces, so the result
                        // is decoded back to a file-system path; a plus sign stays as it is.
                        relPath = Uri.UnescapeDataString(relPath).Replace('/', '\\');
                    }
                    catch (Exception ex)
                    {
                        // Any failure, such as a path Uri cannot parse, returns an empty string.
                        Debug.Print(ex.Message);
                    }

                    return relPath;
                }

                /// <summary>
                /// 特殊フォルダ指定を含むパスを実際のパスに変換します。
                /// </summary>
                public static string ConvertIncludeSpecialFolderPath(string path)
                {
                    string ret = path;

                    try
                    {
                        int csidl;
                        string csidlStr;
                        string underPath;
                        // Example: "<0x001A>\Sub" yields csidl 26 and the token "<0x001A>", which
                        // is replaced by that folder's path on this machine. If the folder lookup
                        // returns empty, the token is simply removed.
                        if (IsIncludeSpecialFolderPath(path, out csidl, out csidlStr, out underPath))
                        {
                            string folder = SHGetSpecialFolderLocation((win32api.CSIDL)csidl);
                            // Replace swaps every occurrence of the token, not just the first.
                            ret = path.Replace(csidlStr, folder);
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.Print(ex.Message);
                    }

                    return ret;
                }

                /// <summary>
                /// 特殊フォルダ指定を含むパスであるかを返します。
                /// </summary>
                public static bool IsIncludeSpecialFolderPath(string path, out int csidl, out string csidlStr, out string underPath)
                {
                    bool flag = false;

                    csidl = 0;
                    csidlStr = string.Empty;
                    underPath = string.Empty;

                    try
                    {
                        // Only the first "<" and the first ">" are used. Example: "<0x001A>\Sub"
                        // gives start 0 and end 7, the token "<0x001A>", hex "001A" parsed as 26,
                        // and underPath "\Sub".
                        int start = path.IndexOf("<");
                        int end = path.IndexOf(">");
                        if (start >= 0 && end >= 0)
                        {
                            // If ">" comes before "<", the length is negative and Substring
                            // throws; a non-hex body makes int.Parse throw. Both are caught and
                            // return false. In the second case csidlStr already holds the token.
                            csidlStr = path.Substring(start, end - start + 1);
                            string hex = csidlStr.Substring(1, end - start - 1);
                            hex = hex.Replace("0x", "");
                            csidl = int.Parse(hex, System.Globalization.NumberStyles.HexNumber);
                            underPath = path.Replace(csidlStr, "");
                            flag = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.Print(ex.Message);
                    }

                    return flag;
                }

                /// <summary>
                /// Overload that discards the parsed parts.
                /// </summary>
                public static bool IsIncludeSpecialFolderPath(string path)
                {
                    int csidl;
                    string csidlStr, underPath;
                    return IsIncludeSpecialFolderPath(path, out csidl, out csidlStr, out underPath);
                }

                /// <summary>
                /// パスを特殊フォルダ指定を含むパスに変換します。
                /// </summary>
                public static string CreateIncludeSpecialFolderPath(string path)
                {
                    // 他の特殊フォルダより後に判定するもの
                    win32api.CSIDL[] laterList = new win32api.CSIDL[]
                    {
                        win32api.CSIDL.CSIDL_PERSONAL,
                        win32api.CSIDL.CSIDL_STARTMENU,
                        win32api.CSIDL.CSIDL_PROFILE,
                        win32api.CSIDL.CSIDL_COMMON_DOCUMENTS,
                        win32api.CSIDL.CSIDL_COMMON_STARTMENU,
                    };

                    string ret = path;
                    int csidl = -1;
                    string folder = string.Empty;

                    // First pass tries every CSIDL value except those in laterList, in
                    // Enum.GetValues order. The first folder that is a case-insensitive prefix of
                    // path wins. The listed values are tried only in the second pass, so any other
                    // special folder that matches takes precedence over them.
                    foreach (win32api.CSIDL id in Enum.GetValues(typeof(win32api.CSIDL)))
                    {
                        bool later = false;
                        foreach (win32api.CSIDL laterId in laterList)
                        {
                            if (id == laterId)
                            {
                                later = true;
                                break;
                            }
                        }
                        if (later) continue;

                        folder = SHGetSpecialFolderLocation(id);
                        // Values whose folder does not resolve on this machine return empty and
                        // are skipped.
                        if (!string.IsNullOrEmpty(folder))
                        {
                            if (path.ToLower().IndexOf(folder.ToLower()) == 0)
                            {
                                csidl = (int)id;
                                break;
                            }
                        }
                    }

                    if (csidl == -1)
                    {
                        foreach (win32api.CSIDL id in laterList)
                        {
                            folder = SHGetSpecialFolderLocation(id);
                            if (!string.IsNullOrEmpty(folder))
                            {
                                if (path.ToLower().IndexOf(folder.ToLower()) == 0)
                                {
                                    csidl = (int)id;
                                    break;
                                }
                            }
                        }
                    }

                    if (csidl != -1)
                    {
                        // folder still holds the matched folder, because each loop breaks right
                        // after a match. Example: csidl 26 with the remainder "\Sub" gives
                        // "<0x001A>\Sub", the form IsIncludeSpecialFolderPath parses.
                        string underPath = path.Substring(folder.Length);
                        ret = string.Format("<0x{0:X04}>{1}", csidl, underPath);
                    }

                    return ret;
                }

                #endregion

                #region WORD操作

                public static short GetLoWord(long input)
                {
                    // Example: 0x12345678 gives 0x5678. A low half of 0x8000 or more comes back
                    // negative, so 0x8000 gives -32768.
                    return (short)(input & 0xFFFF);
                }

                public static short GetHiWord(long input)
                {
                    // Shifting and then truncating keeps bits 16 to 31, so 0x12345678 gives
                    // 0x1234.
                    return (short)(input >> 16);
                }

                public static long MakeWParam(short lo, short hi)
                {
                    return MakeLong(lo, hi);
                }

                public static long MakeLong(short lo, short hi)
                {
                    // The ushort casts drop sign extension. Example: lo -1 and hi 1 give 0xFFFF |
                    // 0x10000 = 131071. A hi of 0x8000 or more overflows the int shift to a
                    // negative value, but the uint cast restores the 32-bit pattern. The result
                    // therefore always lies between 0 and uint.MaxValue.
                    return (uint)((ushort)lo | ((ushort)hi << 16));
                }

                #endregion

            }
        }
    }
}
