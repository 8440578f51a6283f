/*
 * Resolves the folders, INI files, processes and windows of the SV product. The install folder
 * comes from the folder key in the APPLICATION section of cbsyssv.ini. Folder and File call each
 * other to find it: GetInstallFolder asks File for the cbsyssv.ini path, and most other paths are
 * built on that folder or on a system folder. Nothing is cached, so every call builds its path
 * again, and paths built on the install folder read the INI again. Process uses the install folder
 * to pick the product's own processes from those with a given name.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Dorlaren.GARNOVO
{
    public partial class GARNOVO
    {
        /// <summary>
        /// Paths, files and processes for the SV product. The install folder is read from
        /// cbsyssv.ini.
        /// </summary>
        public class SV
        {
            /// <summary>
            /// Section and key of the cbsyssv.ini entry that holds the install folder, read only by
            /// GetInstallFolder.
            /// </summary>
            private const string SEC_APPLICATION = "APPLICATION";
            private const string KEY_FOLDER = "folder";

            /// <summary>
            /// Each method builds its path when called and does not create the folder on disk.
            /// </summary>
            public class Folder
            {
                #region 共通

                public static string GetInstallFolder()
                {
                    // On NT 6 and later, cbsyssv.ini sits in the ProgramData product folder.
                    // Before that it sits in the Windows folder.
                    string iniPath = File.GetCbsyssvIniPath();
                    // Reads the value from the folder key in the APPLICATION section.
                    // GetSingleProcess treats an empty result as "no install folder" and matches
                    // no process.
                    string folder = Func.Common.GetIniStringData(SEC_APPLICATION, KEY_FOLDER, iniPath);

                    return folder;
                }

                /// <summary>
                /// Before NT 6, windows chooses between the Windows folder, where cbsyssv.ini
                /// lives, and the install folder, where CBBoxIFM.ini lives. On NT 6 and later both
                /// use the same ProgramData folder and windows is ignored.
                /// </summary>
                public static string GetSettingFolderCommon(bool windows)
                {
                    string folder = string.Empty;
                    string app = string.Empty;
                    if (Func.Common.IsVista())
                    {
                        app = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                        // For example, with ProgramData at C:\ProgramData this gives
                        // C:\ProgramData\Dorlaren\CB-Link SV. The result is the same for both
                        // values of windows.
                        folder = Path.Combine(app, @"Dorlaren\CB-Link SV");
                    }
                    else
                    {
                        if (windows)
                        {
                            folder = Environment.GetEnvironmentVariable("windir");
                        }
                        else
                        {
                            // Reads cbsyssv.ini through GetCbsyssvIniPath, which calls this method
                            // with windows = true. That stops the recursion from looping.
                            folder = Folder.GetInstallFolder();
                        }
                    }

                    return folder;
                }

                public static string GetSettingFolderAllusers()
                {
                    string folder = string.Empty;
                    string app = string.Empty;
                    if (Func.Common.IsVista())
                    {
                        app = Func.Common.SHGetSpecialFolderLocation(win32api.CSIDL.CSIDL_COMMON_APPDATA);
                        folder = Path.Combine(app, @"Dorlaren\CB-Link SV\AllUsers");
                    }
                    else
                    {
                        app = Func.Common.SHGetSpecialFolderLocation(win32api.CSIDL.CSIDL_COMMON_APPDATA);
                        folder = Path.Combine(app, @"CB-Link SV\system\userini");
                    }

                    return folder;

                }

                public static string GetSettingFolderUser()
                {
                    string folder = string.Empty;
                    string app = string.Empty;

                    // Uses the per-user application data folder and has no version branch. The
                    // subpath is the same as the pre-NT 6 all-users one, so on older systems the
                    // two cblink.ini files differ only in their base folder.
                    app = Func.Common.SHGetSpecialFolderLocation(win32api.CSIDL.CSIDL_APPDATA);
                    folder = Path.Combine(app, @"CB-Link SV\system\userini");

                    return folder;
                }

                /// <summary>
                /// アドオン格納場所
                /// </summary>
                public static string GetAddonFolder()
                {
                    // Always under common application data and never under the install folder,
                    // whatever the Windows version.
                    string app = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    string folder = Path.Combine(app, @"Dorlaren\CB-Link SV\Addon");
                    return folder;
                }

                /// <summary>
                /// ToolSDK格納場所
                /// </summary>
                public static string GetAddonToolFolder()
                {
                    // For example, C:\ProgramData\Dorlaren\CB-Link SV\Addon\Tool when common
                    // application data is C:\ProgramData.
                    string folder = Path.Combine(GetAddonFolder(), @"Tool");
                    return folder;
                }

                /// <summary>
                /// コンテンツジャンプフォルダ
                /// </summary>
                public static string GetContentsJumpFolder()
                {
                    string app = Func.Common.SHGetSpecialFolderLocation(win32api.CSIDL.CSIDL_COMMON_APPDATA);
                    string folder = Path.Combine(app, @"Dorlaren\CB-Link SV\ContentsJump");
                    return folder;
                }

                /// <summary>
                /// ユーザーデータへのフォルダパスを取得
                /// </summary>
                public static string GetUserDataFolder()
                {
                    // CSIDL_PERSONAL is the user's Documents folder, so this gives
                    // Documents\CB-Link SV.
                    string app = Func.Common.SHGetSpecialFolderLocation(win32api.CSIDL.CSIDL_PERSONAL);
                    string folder = Path.Combine(app, @"CB-Link SV");

                    return folder;
                }

                public static string GetLogFolder()
                {
                    string folder = string.Empty;
                    string app = string.Empty;

                    // Like the add-on folder, the log folder does not depend on the Windows
                    // version or on any INI setting.
                    app = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    folder = Path.Combine(app, @"Dorlaren\CB-Link SV\Log");

                    return folder;
                }

                #endregion
                
            }

            /// <summary>
            /// INI file locations for SV.
            /// </summary>
            public class File
            {
                public static string GetCbsyssvIniPath()
                {
                    string path;
                    // Must pass true. Before NT 6, false would read cbsyssv.ini to find
                    // cbsyssv.ini, and the calls would never end.
                    string folder = Folder.GetSettingFolderCommon(true);
                    path = Path.Combine(folder, @"cbsyssv.ini");
                       
                    return path;
                }

                public static string GetCbboxifmIniPath()
                {
                    // Before NT 6 this reads cbsyssv.ini first to learn the install folder. From
                    // NT 6 on it returns the same ProgramData folder that holds cbsyssv.ini.
                    string folder = Folder.GetSettingFolderCommon(false);
                    string path = Path.Combine(folder, @"CBBoxIFM.ini");
                    return path;
                }

                public static string GetCblinkIniPath(bool allUsers)
                {
                    string path = string.Empty;

                    // true picks the machine-wide cblink.ini and false picks the current user's
                    // copy. Both have the same file name.
                    if (allUsers)
                    {
                        path = Path.Combine(Folder.GetSettingFolderAllusers(), @"cblink.ini");
                    }
                    else
                    {
                        path = Path.Combine(Folder.GetSettingFolderUser(), @"cblink.ini");
                    }

                    return path;
                }

                public static string GetSystemInfoIniPath()
                {
                    string path = string.Empty;
                    // Depends on the install folder from cbsyssv.ini; if that is missing, the
                    // result is just the file name.
                    path = Path.Combine(Folder.GetInstallFolder(), @"System_Info.ini");
                    return path;
                }
            }

            /// <summary>
            /// Finds SV processes and windows.
            /// </summary>
            public class Process
            {
            
                /// <summary>
                /// cblink.exeが動作しているか
                /// </summary>
                public static bool IsCblinkSvExist()
                {
                    bool flag = false;

                    // Goes through the full lookup, so each check enumerates processes and reads
                    // cbsyssv.ini again.
                    if (GetCblinkSvProcess() != null) flag = true;
                    
                    return flag;
                }

                /// <summary>
                /// CBBoxIFM.exeが動作しているか
                /// </summary>
                public static bool IsCbBoxIfmExist()
                {
                    bool flag = false;

                    if (GetCbBoxIfmProcess() != null) flag = true;
                    
                    return flag;
                }
                
                /// <summary>
                /// cblink.exeのプロセスを取得する
                /// </summary>
                public static System.Diagnostics.Process GetCblinkSvProcess()
                {
                    // GetProcessesByName takes the name without the .exe extension, so "CBLink"
                    // finds CBLink.exe.
                    return GetSingleProcess("CBLink");
                }

                /// <summary>
                /// CBBoxIFM.exeのプロセスを取得する
                /// </summary>
                public static System.Diagnostics.Process GetCbBoxIfmProcess()
                {
                    return GetSingleProcess("CBBoxIFM");
                }
                
                /// <summary>
                /// プロセスを取得する
                /// </summary>
                private static System.Diagnostics.Process GetSingleProcess(string processName)
                {
                    System.Diagnostics.Process rp = null;

                    // Can return several processes with the same name. The install-folder test
                    // below picks the product's own one.
                    System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName(processName);
                    // Read once, before the loop, and used for every candidate.
                    string folder = Folder.GetInstallFolder();
                    foreach (System.Diagnostics.Process p in processes)
                    {
                        // A process whose main module can't be read (another user, elevation or
                        // bitness, or one that has ended) is not the product's.
                        try
                        {
                            // The match needs the executable path to begin with the install folder
                            // text. IndexOf here is case-sensitive, so a path that differs only in
                            // letter case does not match.
                            if (folder != string.Empty && p.MainModule.FileName.IndexOf(folder) == 0)
                            {
                                rp = p;
                                // The first match wins; any further matching processes are not
                                // looked at.
                                break;
                            }
                        }
                        catch { }
                    }

                    // null when no process has that name, when the install folder is empty, or
                    // when no main module path matched.
                    return rp;
                }

                /// <summary>
                /// cblink.exeのウィンドウハンドルを取得する
                /// </summary>
                public static IntPtr GetCbLinkSvHandle()
                {
                    // Found by window class and title; returns IntPtr.Zero if no such window
                    // exists.
                    IntPtr hwnd = win32api.FindWindow("ScyAnnClass", "SCyAnn");
                    // Looked up by window class and title both, unlike GetCbBoxIfmHandle, which
                    // uses the title only.
                    return hwnd;
                }

                /// <summary>
                /// CBBoxIFM/CBBoxIFM.exeのウィンドウハンドルを取得する
                /// </summary>
                public static IntPtr GetCbBoxIfmHandle()
                {
                    // Found by title only, the same lookup PostEcMessage uses.
                    IntPtr hwnd = win32api.FindWindow(null, "CBBoxIFM");
                    return hwnd;
                }
            }
        }
    }
}
