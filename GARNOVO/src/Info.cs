/*
 * Answers installation questions from the file system and from INI files whose paths come from
 * SV.Folder and SV.File. It checks whether the install folder exists, whether the recorded install
 * type is 1, and reads the system version string with its four numeric parts.
 */
using System;

namespace Dorlaren.GARNOVO
{
    public partial class GARNOVO
    {
        public partial class Func
        {
            public class Info
            {
                private const string SEC_SYSTEM_VERSION = "SYSTEM_VERSION";
                private const string KEY_SYS_VER = "SYS_VER";

                private const string SEC_INSTALL_INFO = "INSTALL_INFO";
                private const string KEY_NEW_INST_TYPE = "NEW_INST_TYPE";
                private const string KEY_INST_TYPE = "INST_TYPE";

                /// <summary>
                /// SVがインストールされているか
                /// </summary>
                public static bool IsSVInstalled()
                {
                    bool flag = false;
                    if (System.IO.Directory.Exists(SV.Folder.GetInstallFolder()))
                    {
                        flag = true;
                    }
                    return flag;
                }


                /// <summary>
                /// 教育版がインストールされているか
                /// </summary>
                public static bool IsEducationInstalled()
                {
                    bool flag = false;

                    string iniPath = SV.File.GetCbsyssvIniPath();
                    // int.MaxValue is a sentinel for a missing NEW_INST_TYPE key. Only then is the
                    // older INST_TYPE key read, which gives 0 when it is missing too.
                    uint type = win32api.GetPrivateProfileInt(SEC_INSTALL_INFO, KEY_NEW_INST_TYPE, int.MaxValue, iniPath);
                    if (type == int.MaxValue)
                    {
                        type = Func.Common.GetIniIntData(SEC_INSTALL_INFO, KEY_INST_TYPE, iniPath);
                    }

                    // Only type 1 counts; any other value, including a missing key, returns false.
                    if (type == 1) flag = true;

                    return flag;
                }

                /// <summary>
                /// システムバージョン文字列を取得します。
                /// </summary>
                public static string GetSystemVersion()
                {
                    int major, minor, build, revision;
                    // The parsed parts are discarded.
                    return GetSystemVersion(out major, out minor, out build, out revision);
                }

                /// <summary>
                /// システムバージョン文字列を取得します。
                /// </summary>
                public static string GetSystemVersion(out int major, out int minor, out int build, out int revision)
                {
                    major = 0;
                    minor = 0;
                    build = 0;
                    revision = 0;

                    string iniPath = SV.File.GetSystemInfoIniPath();
                    string ver = Func.Common.GetIniStringData(SEC_SYSTEM_VERSION, KEY_SYS_VER, iniPath);

                    if(!string.IsNullOrEmpty(ver))
                    {
                        string[] sa = ver.Split('.');
                        if (sa.Length >= 4)
                        {
                            // 有効なバージョン文字列？

                            int.TryParse(sa[0], out major);
                            int.TryParse(sa[1], out minor);
                            int.TryParse(sa[2], out build);
                            int.TryParse(sa[3], out revision);
                        }
                    }


                    // The raw INI text is returned even when it could not be parsed; an absent key
                    // gives an empty string.
                    return ver;
                }
            }
        }
    }
}
