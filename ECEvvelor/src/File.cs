using System.IO;

namespace Dorlaren.GARNOVO.ECEvvelor
{
    /// <summary>
    /// Files of the EC module and of the controller driver's settings.
    /// </summary>
    public class File
    {
        /// <summary>
        /// ドライバの設定ファイル
        /// </summary>
        public static string GetSettingFilePath()
        {
            return Path.Combine(Folder.GetSettingFolderPath(), "appexe.ini");
        }

        /// <summary>
        /// SV用設定のバックアップ(これがあればSV設定)
        /// </summary>
        public static string GetSettingBackUpFileSvPath()
        {
            return Path.Combine(Folder.GetECModuleFolderPath(), "appexe_buckup_sv.ini");
        }

        /// <summary>
        /// Default設定のバックアップ
        /// </summary>
        public static string GetSettingBackUpFileDefaultPath()
        {
            return Path.Combine(Folder.GetSettingFolderPath(), "appexe_backup_default.ini");
        }

        /// <summary>
        /// セットアップで取り込む設定ファイル
        /// </summary>
        public static string GetSettingInstallFilePath()
        {
            return Path.Combine(Folder.GetECModuleFolderPath(), "irtsconSettingSV.ntk");
        }

        /// <summary>
        /// CBECReceiverのパス
        /// </summary>
        public static string GetCBECReceiverPath()
        {
            return Path.Combine(Folder.GetECModuleFolderPath(), "CBECReceiver.exe");
        }
    }
}
