/*
 * Reads and writes the EC module's settings in ECModule.ini and rebuilds that path from the EC
 * module folder on every call, so no state is kept between calls. All INI access goes through the
 * GARNOVO.Func.Common helpers. COMMON holds the version, the SV mode, the hook timeout and the
 * install option name. CUSTOM and CUSTOM_DEFAULT share one key layout through private overloads
 * that take the section name. ImportExportSettingFile instead copies the driver's setting file,
 * found by File.GetSettingFilePath, into or out of a given path.
 */
using System;
using System.IO;

namespace Dorlaren.GARNOVO.ECEvvelor
{
    /// <summary>
    /// Settings of the EC module in ECModule.ini of the module folder.
    /// </summary>
    public class Setting
    {
        private const string SEC_COMMON = "COMMON";
        private const string KEY_VERSION = "version";
        private const string KEY_SV_MODE = "SVMode";
        private const string KEY_LOW_LEVEL_HOOKS_TIMEOUT = "LowLevelHooksTimeout";
        private const string KEY_SYSTEM_INFO_INSTALL_OPTION = "SystemInfoInstallOption";

        private const string SEC_CUSTOM = "CUSTOM";
        private const string SEC_CUSTOM_DEFAULT = "CUSTOM_DEFAULT";
        private const string KEY_ENABLE = "enable";
        private const string KEY_FILE = "file";
        private const string KEY_PARAMETER = "parameter";
        private const string KEY_WORK_FOLDER = "workfolder";

        public enum Enum_SettingErr
        {
            NoErr = 0,
            FileNotFound,
            FileAccess,
        }

        /// <summary>
        /// ECModule.iniのパス
        /// </summary>
        public static string GetEcModuleIniPath()
        {
            return Path.Combine(Folder.GetECModuleFolderPath(), "ECModule.ini");
        }

        #region COMMON

        public static string GetIniVersion()
        {
            return GARNOVO.Func.Common.GetIniStringData(SEC_COMMON, KEY_VERSION, GetEcModuleIniPath());
        }

        public static bool GetIniCommonSVMode()
        {
            // Any nonzero value counts as SV mode, so a stored 2 reads as true, while
            // SetIniCommonSVMode writes only 1 or 0.
            return GARNOVO.Func.Common.GetIniIntData(SEC_COMMON, KEY_SV_MODE, GetEcModuleIniPath()) != 0;
        }

        public static bool SetIniCommonSVMode(bool svMode)
        {
            return GARNOVO.Func.Common.SetIniIntData(SEC_COMMON, KEY_SV_MODE, svMode ? 1 : 0, GetEcModuleIniPath());
        }

        public static Int32 GetIniLowLevelHooksTimeout()
        {
            return (Int32)GARNOVO.Func.Common.GetIniIntData(SEC_COMMON, KEY_LOW_LEVEL_HOOKS_TIMEOUT, GetEcModuleIniPath());
        }

        /// <summary>
        /// cbsyssv.iniのINSTALL_INFOに登録するインストールオプション名
        /// </summary>
        public static string GetIniSystemInfoInstallOption()
        {
            return GARNOVO.Func.Common.GetIniStringData(SEC_COMMON, KEY_SYSTEM_INFO_INSTALL_OPTION, GetEcModuleIniPath());
        }

        #endregion

        #region CUSTOM

        /// <summary>
        /// カスタムボタンを利用するか(設定がなければ利用する)
        /// </summary>
        public static bool GetIniCustomEnable()
        {
            return GARNOVO.Func.Common.GetIniIntData(SEC_CUSTOM, KEY_ENABLE, 1, GetEcModuleIniPath()) != 0;
        }

        public static bool SetIniCustomEnable(bool enable)
        {
            return GARNOVO.Func.Common.SetIniIntData(SEC_CUSTOM, KEY_ENABLE, enable ? 1 : 0, GetEcModuleIniPath());
        }

        public static void GetIniCustom(out string file, out string param, out string workFolder)
        {
            // The public pairs differ only in the section they pass: CUSTOM here and
            // CUSTOM_DEFAULT in the Default variants, so both sections hold the same file,
            // parameter and workfolder keys.
            GetIniCustom(SEC_CUSTOM, out file, out param, out workFolder);
        }

        public static bool SetIniCustom(string file, string param, string workFolder)
        {
            return SetIniCustom(SEC_CUSTOM, file, param, workFolder);
        }

        public static void GetIniCustomDefault(out string file, out string param, out string workFolder)
        {
            GetIniCustom(SEC_CUSTOM_DEFAULT, out file, out param, out workFolder);
        }

        public static bool SetIniCustomDefault(string file, string param, string workFolder)
        {
            return SetIniCustom(SEC_CUSTOM_DEFAULT, file, param, workFolder);
        }

        private static void GetIniCustom(string sec, out string file, out string param, out string workFolder)
        {
            // The path is built once and shared by the three reads of the same section.
            string iniPath = GetEcModuleIniPath();
            file = GARNOVO.Func.Common.GetIniStringData(sec, KEY_FILE, iniPath);
            param = GARNOVO.Func.Common.GetIniStringData(sec, KEY_PARAMETER, iniPath);
            workFolder = GARNOVO.Func.Common.GetIniStringData(sec, KEY_WORK_FOLDER, iniPath);
        }

        private static bool SetIniCustom(string sec, string file, string param, string workFolder)
        {
            string iniPath = GetEcModuleIniPath();
            // The &= operator does not short-circuit, so all three keys are written even after one
            // write fails, and the result is true only if every write succeeded. For example, a
            // failed parameter write still leaves file and workfolder written and returns false.
            bool flag = GARNOVO.Func.Common.SetIniStringData(sec, KEY_FILE, file, iniPath);
            flag &= GARNOVO.Func.Common.SetIniStringData(sec, KEY_PARAMETER, param, iniPath);
            flag &= GARNOVO.Func.Common.SetIniStringData(sec, KEY_WORK_FOLDER, workFolder, iniPath);
            return flag;
        }

        #endregion

        /// <summary>
        /// ドライバの設定ファイルの取込(import)または書出(export)
        /// </summary>
        public static Enum_SettingErr ImportExportSettingFile(bool import, string path)
        {
            // Import copies path over the driver's setting file, and export copies that file to
            // path. For example, import=true with path x.ini gives src x.ini and dst the driver's
            // appexe.ini.
            string settingPath = File.GetSettingFilePath();
            string src = import ? path : settingPath;
            string dst = import ? settingPath : path;

            // A missing source stops here with FileNotFound, before any folder is made at the
            // destination.
            if (!System.IO.File.Exists(src)) return Enum_SettingErr.FileNotFound;

            try
            {
                // The destination folder is made first, so a copy into a folder that does not
                // exist yet still succeeds. A dst that is a bare file name or a root gives no
                // usable folder, and the resulting throw ends as FileAccess.
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                System.IO.File.Copy(src, dst, true);
            }
            catch (Exception)
            {
                // Any failure in making the folder or copying, such as denied access or an invalid
                // path, is reported as FileAccess and the exception is discarded.
                return Enum_SettingErr.FileAccess;
            }

            return Enum_SettingErr.NoErr;
        }
    }
}
