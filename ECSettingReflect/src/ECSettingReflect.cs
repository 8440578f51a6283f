/*
 * Applies the settings for the mode chosen at startup. Auto raises the current user's
 * LowLevelHooksTimeout registry value to the ini value when it is lower, then launches the
 * receiver program. SV, only when forced, does the same raise for the current user and for every
 * non-hidden profile that has an NTUSER.DAT, mounting each hive with reg.exe load and unmounting
 * it afterwards. Default does nothing and reports success. The import methods show a CoverForm for
 * the duration of a settings-file import and always hide and dispose it in finally. Unqualified
 * File in this class resolves to ECEvvelor.File; System.IO.File is always written out in full.
 */
using Microsoft.Win32;
using static Dorlaren.GARNOVO.GARNOVO.Func;
using static Dorlaren.GARNOVO.win32api;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Dorlaren.GARNOVO.ECEvvelor
{
    public class ECSettingReflect
    {

        /// <summary>
        /// Gui and Reboot can be parsed from the command line, but Reflect has no case for them, so
        /// they return false.
        /// </summary>
        public enum EnumAplMode
        {
            Auto,
            SV,
            Default,
            Gui,
            Reboot
        }

        /// <summary>
        /// Holds the mode given to the constructor; Reflect() with no arguments uses it with force
        /// set to false.
        /// </summary>
        EnumAplMode _mode = EnumAplMode.Auto;

        /// <summary>
        /// These paths are resolved once per instance, when the object is constructed.
        /// </summary>
        readonly string SETTING_PATH = ECEvvelor.File.GetSettingFilePath();
        readonly string SETTING_BACKUP_SV_PATH = ECEvvelor.File.GetSettingBackUpFileSvPath();
        readonly string SETTING_BACKUP_DEFAULT_PATH = ECEvvelor.File.GetSettingBackUpFileDefaultPath();
        readonly string SETTING_INSTALL_PATH = ECEvvelor.File.GetSettingInstallFilePath();

        public ECSettingReflect(EnumAplMode mode)
        {
            _mode = mode;
        }

        /// <summary>
        /// アプリケーション設定変更(強制モードがAutoモード)
        /// </summary>
        /// <returns><c>true</c>成功 / <c>false</c>失敗</returns>
        public bool Reflect()
        {
            // Force is always false here, so SV mode reached through this overload always returns
            // false.
            return Reflect(_mode, false);
        }

        /// <summary>
        /// アプリケーション設定変更
        /// </summary>
        /// <param name="mode">-SV時はSV設定 / -Default時はDefault設定 / それ以外はAuto動作</param>
        /// <param name="force">SetModeで上書き指定</param>
        /// <returns><c>true</c>成功 / <c>false</c>失敗</returns>
        public bool Reflect(EnumAplMode mode, bool force)
        {
            bool result = false;

            // A mode with no case, Gui or Reboot, leaves result at false.
            switch (mode)
            {
                case EnumAplMode.Auto:
                    result = Reflect_Auto();
                    break;
                case EnumAplMode.SV:
                    result = Reflect_SV(force);
                    break;
                case EnumAplMode.Default:
                    result = Reflect_Default(force);
                    break;
            }

            return result;
        }

        /// <summary>
        /// アプリケーション設定変更(Auto動作)
        /// </summary>
        /// <returns><c>true</c>成功 / <c>false</c>失敗</returns>
        private bool Reflect_Auto()
        {
            // Only an exception turns this false; the bool returned by SetLowLevelHooksTimeout is
            // ignored, so a failed registry write still counts as success.
            Boolean result = true;

            try
            {
                Int32 LowLevelHooksTimeout = Setting.GetIniLowLevelHooksTimeout();
                Int32 LowLevelHooksTimeout_Actual = GetLowLevelHooksTimeout();
                // The value is only raised, never lowered. With an ini value of 10000 and an
                // actual value of 300, 300 < 10000 and 10000 is written; with an actual value of
                // 20000 nothing changes.
                if (LowLevelHooksTimeout_Actual < LowLevelHooksTimeout)
                {
                    //タイムアウト値を特定の値に上書き
                    SetLowLevelHooksTimeout(LowLevelHooksTimeout, false);
                }
                
                // The receiver is started with the module folder as its working directory. The
                // call does not wait for it to exit.
                ProcessStartInfo processInfo = new ProcessStartInfo(File.GetCBECReceiverPath());
                processInfo.WorkingDirectory = Folder.GetECModuleFolderPath();
                Process.Start(processInfo);
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// アプリケーション設定変更(-SV動作)
        /// </summary>
        /// <param name="force">強制モードにするか</param>
        /// <returns><c>true</c>成功 / <c>false</c>失敗</returns>
        private bool Reflect_SV(bool force)
        {
            bool rst = true;

            // Unlike Auto, this path writes to every user profile, so it runs only when the caller
            // passes force explicitly.
            if (force)
            {
                Int32 LowLevelHooksTimeout = Setting.GetIniLowLevelHooksTimeout();
                Int32 LowLevelHooksTimeout_Actual = GetLowLevelHooksTimeout();
                if (LowLevelHooksTimeout_Actual < LowLevelHooksTimeout)
                {
                    //タイムアウト値を特定の値に上書き
                    //ドライバによる動作防止アラームが鳴らない
                    SetLowLevelHooksTimeout(LowLevelHooksTimeout, true);
                }
            }
            else
            {
                // Without force nothing is touched and the call reports failure.
                rst = false;
            }


            return rst;
        }

        /// <summary>
        /// アプリケーション設定変更(Default)
        /// </summary>
        /// <param name="force">強制モードにするか</param>
        /// <returns><c>true</c>成功 / <c>false</c>失敗</returns>
        /// <remarks>ClickOnceにより利用者権限で実行時にシステムクリティカルレベルにアプリケーションの配置ができないため使用不可</remarks>
        private bool Reflect_Default(bool force)
        {
            return true;
        }

        #region 設定ファイル入出力

        /// <summary>
        /// 設定ファイルのインポート(SV用に初期化する)
        /// </summary>
        /// <returns><c>true</c>成功 / <c>false</c>失敗</returns>
        private bool Import_SV()
        {
            bool rst = false;
            // The cover form is shown for the duration of the import and is hidden and disposed in
            // finally, on both success and failure.
            CoverForm cf = new CoverForm();

            try
            {
                cf.Show();

                ECEvvelor.Setting.GetIniCommonSVMode();
                bool isSv = ECEvvelor.Common.IsSvSetting();

                string filename = File.GetSettingFilePath();
                string filein = Path.Combine(Folder.GetSettingFolderPath(), "appexe_backup_default.ini");
                string fileout = Path.Combine(Folder.GetECModuleFolderPath(), "appexe_buckup_sv.ini");

                // An existing settings file is moved aside to the default backup only when SV mode
                // is not already set. This keeps the backup from being overwritten by an SV copy.
                if (System.IO.File.Exists(filename) && !isSv)
                {
                    System.IO.File.Copy(filename, filein, true);
                    System.IO.File.Delete(filename);
                }

                string importFilePath = Path.Combine(Folder.GetECModuleFolderPath(), "irtsconSettingSV.ntk");
                ECEvvelor.Setting.Enum_SettingErr ret = ECEvvelor.Setting.ImportExportSettingFile(true, importFilePath);
                // The imported settings file is copied to the SV backup, and the SV flag is set,
                // only after a clean import. The returned value is the result of setting that
                // flag.
                if (ret == ECEvvelor.Setting.Enum_SettingErr.NoErr)
                {
                    System.IO.File.Copy(filename, fileout, true);
                    rst = ECEvvelor.Setting.SetIniCommonSVMode(true);
                }
            }
            catch (Exception)
            {
                rst = false;
            }
            finally
            {
                cf.Hide();
                cf.Dispose();
            }

            return rst;
        }

        /// <summary>
        /// 設定ファイルのインポート(Default用に初期化する)
        /// </summary>
        /// <returns><c>true</c>成功 / <c>false</c>失敗</returns>
        private bool Import_Default()
        {
            CoverForm cf = new CoverForm();
            bool rst = false;

            try
            {
                cf.Show();

                ECEvvelor.Setting.GetIniCommonSVMode();
                ECEvvelor.Common.IsSvSetting();

                // The same import sequence as Import_SV, using the default settings file, with no
                // backup step, and clearing the SV flag on success.
                string importFilePath = Path.Combine(Folder.GetECModuleFolderPath(), "irtsconSettingDefault.ntk");
                ECEvvelor.Setting.Enum_SettingErr ret = ECEvvelor.Setting.ImportExportSettingFile(true, importFilePath);
                if (ret == ECEvvelor.Setting.Enum_SettingErr.NoErr)
                {
                    rst = ECEvvelor.Setting.SetIniCommonSVMode(false);
                }
            }
            catch (Exception)
            {
                rst = false;
            }
            finally
            {
                cf.Hide();
                cf.Dispose();
            }

            return rst;
        }

        #endregion

        #region Utility

        /// <summary>
        /// ユーザーのLowLevelHooksTimeoutキーの値を取得する
        /// </summary>
        /// <returns>LowLevelHooksTimeoutキーの値</returns>
        /// <remarks>LowLevelHooksTimeoutキーが存在しないとき規定値を返す</remarks>
        private Int32 GetLowLevelHooksTimeout()
        {
            // 300 is returned whenever the key is missing, the value is absent, or reading it
            // throws.
            Int32 value = 300;

            try
            {
                //CURRENT_USERの配下にあるKeyを開く
                //第二引数がtrueで書き込み可能で開く、falseで読み取り専用で開く
                using (RegistryKey rkey = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", false))
                {
                    if (rkey != null)
                    {
                        //第一引数のキー設定値を取得する
                        //第二引数はキー設定値取得失敗時の値を入れておくか、nullを標準にする
                        value =(Int32)rkey.GetValue("LowLevelHooksTimeout", 300);
                        rkey.Close();
                    }

                }
            }
            catch
            {
            }

            return value;
        }
        /// <summary>
        /// 指定データのLowLevelHooksTimeoutキーの値をを設定する
        /// </summary>
        /// <param name="value">設定値</param>
        /// <param name="alluser"><c>true</c>すべてのユーザーに設定する / <c>false</c>現在のユーザーのみ設定する</param>
        /// <returns><c>true</c>成功 / <c>false</c>失敗</returns>
        /// <remarks>LowLevelHooksTimeoutキーが存在しないとき作成する</remarks>
        private bool SetLowLevelHooksTimeout(Int32 value, Boolean alluser)
        {
            bool rst = false;
            try
            {
                // The result reflects only this current-user write; the per-profile writes below
                // never change it.
                using (RegistryKey rkey = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true))
                {
                    if (rkey != null)
                    {
                        rkey.SetValue("LowLevelHooksTimeout", value, RegistryValueKind.DWord);
                        rkey.Close();
                        rst = true;
                    }
                }
            }
            catch
            {
            }


            if (alluser == true)
            {
                // Profiles are found as the sibling folders of the current user's profile folder.
                string profilePath = Dorlaren.GARNOVO.GARNOVO.Func.Common.SHGetSpecialFolderLocation(CSIDL.CSIDL_PROFILE);
                DirectoryInfo parentProfilePathInfo = Directory.GetParent(profilePath);
                DirectoryInfo[] profileDir = parentProfilePathInfo.GetDirectories();
                foreach (DirectoryInfo item in profileDir)
                {
                    // Hidden profile folders are skipped.
                    if ((item.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                    {
                        //フォルダが隠し属性でないプロファイルの場合
                        string userdatPath = Path.Combine(item.FullName, @"NTUSER.DAT");
                        if (System.IO.File.Exists(userdatPath))
                        {
                            // The hive is mounted under HKU using the folder name as its key. If
                            // the mount does not happen, OpenSubKey below returns null and the
                            // write is skipped. The exit code of the load is not checked.
                            LoadRegistryHive(item.Name, userdatPath);
                            try
                            {
                                using (RegistryKey rkey = Registry.Users.OpenSubKey(item.Name + @"\Control Panel\Desktop", true))
                                {
                                    if (rkey != null)
                                    {
                                        rkey.SetValue("LowLevelHooksTimeout", value, RegistryValueKind.DWord);
                                        rkey.Close();
                                    }
                                }
                            }
                            catch
                            {
                            }
                            // Unload runs after every load attempt, even when the write threw,
                            // because the try/catch only wraps the write.
                            UnloadRegistryHive(item.Name);
                        }
                    }
                }
            }

            return rst;
        }

        /// <summary>
        /// RegLoadKeyを実行する
        /// </summary>
        /// <param name="username">ユーザー名</param>
        /// <param name="userDatPath">User.datファイルのパス</param>
        /// <returns>実行結果</returns>
        private int LoadRegistryHive(string username, string userDatPath)
        {
            int rst = 0;

            try
            {
                // Runs `reg.exe load "HKU\<username>" "<path>"` in a hidden window and waits for
                // it to exit.
                ProcessStartInfo processInfo = new ProcessStartInfo("reg.exe");
                processInfo.Arguments += @"load ";
                processInfo.Arguments += "\"HKU\\" + username + "\" ";
                processInfo.Arguments += "\"" + userDatPath + "\"";
                processInfo.WindowStyle = ProcessWindowStyle.Hidden;

                // プロセスを起動する
                Process p = Process.Start(processInfo);
                p.WaitForExit();
                // The exit code is returned, but 0 is also returned when starting the process
                // throws.
                rst = p.ExitCode;
                p.Dispose();
            }
            catch
            {
            }

            return rst;
        }

        /// <summary>
        /// RegUnLoadKeyを実行する
        /// </summary>
        /// <param name="username">ユーザー名</param>
        /// <returns>実行結果</returns>
        private int UnloadRegistryHive(string username)
        {
            int rst = 0;

            try
            {
                // Runs `reg.exe unload "HKU\<username>"` in a hidden window and waits for it to
                // exit; 0 is also returned if starting the process throws.
                ProcessStartInfo processInfo = new ProcessStartInfo("reg.exe");
                processInfo.Arguments += @"unload ";
                processInfo.Arguments += "\"HKU\\" + username + "\"";
                processInfo.WindowStyle = ProcessWindowStyle.Hidden;

                // プロセスを起動する
                Process p = Process.Start(processInfo);
                p.WaitForExit();
                rst = p.ExitCode;
                p.Dispose();
            }
            catch
            {
            }

            return rst;
        }

        #endregion
    }

}
