/*
 * Builds the fixed folder and file paths the program uses for settings, logs and its executable.
 * Most results start from a shell special folder returned by
 * Func.Common.SHGetSpecialFolderLocation, with a fixed subfolder appended, and Func.Common.IsVista
 * picks between the older and newer layouts. The install folder is not fixed: GetInstallFolder
 * reads it from the common INI file, whose path File.GetCbsyspbIniPath builds from
 * GetSettingFolderCommon. GetCbcollaboExePath therefore depends on that INI being present and
 * filled in.
 */
using System;
using System.IO;

namespace Dorlaren.GARNOVO
{
    public partial class GARNOVO
    {
        public class CM
        {
            /// <summary>
            /// Section and key of the INI entry that holds the install folder.
            /// </summary>
            private const string SEC_APPLICATION = "APPLICATION";
            private const string KEY_FOLDER = "folder";

            private const string DEF_FOLDER = "";

            public class Folder
            {
                /// <summary>
                /// Reads the install folder from the common INI. When the file or key is missing,
                /// the read falls back to DEF_VALUE, so the result is an empty string rather than
                /// null.
                /// </summary>
                public static string GetInstallFolder()
                {
                    string folder = string.Empty;
                    // File here resolves to the sibling class CM.File, not System.IO.File.
                    string iniPath = File.GetCbsyspbIniPath();
                    folder = Func.Common.GetIniStringData(SEC_APPLICATION, KEY_FOLDER, iniPath);

                    return folder;
                }

                /// <summary>
                /// 共通INIファイルの置き場所の取得
                /// </summary>
                public static string GetSettingFolderCommon()
                {
                    string folder = string.Empty;

                    // IsVista is true for any NT version 6 or later, so every newer Windows takes
                    // this branch. If the common application-data lookup returns empty, the method
                    // returns an empty string.
                    if (Func.Common.IsVista())
                    {
                        string app = Func.Common.SHGetSpecialFolderLocation(win32api.CSIDL.CSIDL_COMMON_APPDATA);
                        if (!string.IsNullOrEmpty(app))
                        {
                            folder = Path.Combine(app, @"Dorlaren\CB-Link SV COLLABO");
                        }
                    }
                    else
                    {
                        // On older systems the shared INI sits directly in the Windows folder.
                        folder = Func.Common.SHGetSpecialFolderLocation(win32api.CSIDL.CSIDL_WINDOWS);
                    }

                    return folder;
                }

                /// <summary>
                ///  共通ユーザー設定情報の取得
                /// </summary>
                public static string GetSettingFolderAllusers()
                {
                    string folder = string.Empty;

                    string app = Func.Common.SHGetSpecialFolderLocation(win32api.CSIDL.CSIDL_COMMON_APPDATA);
                    // Both branches append to the common application-data folder and differ only
                    // in the subfolder.
                    if (Func.Common.IsVista())
                    {
                        folder = Path.Combine(app, @"Dorlaren\CB-Link SV COLLABO\AllUsers");
                    }
                    else
                    {
                        folder = Path.Combine(app, @"CB-Link SV COLLABO\system");

                    }

                    return folder;
                }

                /// <summary>
                /// ユーザー個別ユーザー設定情報の取得
                /// </summary>
                public static string GetSettingFolderUser()
                {
                    string folder = string.Empty;
                    string app = Func.Common.SHGetSpecialFolderLocation(win32api.CSIDL.CSIDL_APPDATA);
                    // Per-user application-data folder, not the common one used by the two methods
                    // above.
                    folder = Path.Combine(app, @"CB-Link SV COLLABO\system");
                    return folder;
                }

                /// <summary>
                /// 学校素材集コーナーへのフォルダパスを取得
                /// </summary>
                public static string GetSchoolMaterialCollectionFolder()
                {
                    // Starts from the shared pictures folder of all users.
                    string pic = Func.Common.SHGetSpecialFolderLocation(win32api.CSIDL.CSIDL_COMMON_PICTURES);

                    string doc = Path.Combine(pic, "学校素材集");

                    return doc;
                }

                /// <summary>
                /// ログフォルダの取得
                /// </summary>
                public static string GetLogFolder()
                {
                    string folder = string.Empty;

                    string app = Func.Common.SHGetSpecialFolderLocation(win32api.CSIDL.CSIDL_COMMON_APPDATA);
                    // If the lookup comes back empty, the log folder is left empty instead of
                    // becoming a relative path.
                    if (!string.IsNullOrEmpty(app))
                    {
                        folder = Path.Combine(app, @"Dorlaren\CB-Link SV COLLABO\Log");
                    }

                    return folder;
                }
            }

            public class File
            {
                /// <summary>
                /// Always under GetSettingFolderCommon, so its location switches with the OS check
                /// there.
                /// </summary>
                public static string GetCbsyspbIniPath()
                {
                    return Path.Combine(Folder.GetSettingFolderCommon(), @"cbsyspb.ini");
                }

                /// <summary>
                /// bAllUsers picks the shared all-users settings folder, and false picks the
                /// current user's application-data folder. The file name is the same in both cases.
                /// </summary>
                public static string GetCbcollabostatusXmlPath(bool bAllUsers)
                {
                    string path = string.Empty;

                    if (bAllUsers)
                    {
                        path = Path.Combine(Folder.GetSettingFolderAllusers(), @"CBCollaboStatus.xml");
                    }
                    else
                    {
                        path = Path.Combine(Folder.GetSettingFolderUser(), @"CBCollaboStatus.xml");
                    }
                    

                    return path;
                }

                public static string GetCbcollaboExePath()
                {
                    return Path.Combine(Folder.GetInstallFolder(), @"CBCollabo.exe");
                }
            }
        }
    }
}
