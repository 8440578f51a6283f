using System.IO;

namespace Dorlaren.GARNOVO.ECEvvelor
{
    /// <summary>
    /// Folders of the EC module and of the controller driver (IRTSCON).
    /// </summary>
    public class Folder
    {
        /// <summary>
        /// ECモジュールのフォルダ(SVのアドオンフォルダ下)
        /// </summary>
        public static string GetECModuleFolderPath()
        {
            return Path.Combine(GARNOVO.SV.Folder.GetAddonFolder(), "ECModule");
        }

        /// <summary>
        /// ドライバの設定フォルダ
        /// </summary>
        public static string GetSettingFolderPath()
        {
            string app = GARNOVO.Func.Common.SHGetSpecialFolderLocation(win32api.CSIDL.CSIDL_COMMON_APPDATA);
            return Path.Combine(app, "IRTSCON");
        }
    }
}
