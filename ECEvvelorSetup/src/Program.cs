/*
 * Installs or removes an add-on module and reports the outcome in a message box and as the process
 * exit code. Main checks for administrator rights, reads the -u and -s switches into static flags,
 * and then either runs Unsetup or checks the host version and runs Setup. Setup runs its steps in
 * a fixed order: stop the old receiver, copy files, add a Run registry value, create shortcuts,
 * record an install entry in an INI file, run the settings tool, then remove the IRTSCON package.
 * On the first failing step it calls Unsetup to roll back. Each failure is an Enum_ERROR value,
 * which GetMessageText turns into text and an icon.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

using static Dorlaren.GARNOVO.GARNOVO;

#endregion

namespace Dorlaren.GARNOVO.ECEvvelor
{
  /// <summary>
  /// Static entry class whose steps share state only through the three static fields and the file
  /// system, registry and INI files they touch.
  /// </summary>
  internal static class Program
  {
    #region Fields

    #region Constant

    //-----------------------------------
    // ConstField

    // メッセージ 
    private const string MSG_TITLE = "イージーコントローラー セットアップ";
    private const string MSG_SUCCESS = "セットアップが完了しました。";
    private const string MSG_NOT_ADMIN = "管理者権限がありません。\n管理者にてセットアップを実行してください。";
    private const string MSG_NOT_SV_INSTALLED = "CB-Link SV 2.06以降がインストールされていません。";
    private const string MSG_NOT_IRTSCON_INSTALLED = "イージーコントローラードライバのインストールが完了していません。";
    /// <summary>
    /// Composite failure text: {0} takes the numeric error code and {1} takes the step-specific
    /// message, as filled in by GetMessageText.
    /// </summary>
    private const string MSG_FAILURE_FORMAT = "セットアップに失敗しました。\nイージーコントローラーを接続して再実行してください。\n\n ErrorCode={0}\n({1})";
    private const string MSG_FAILURE_FILECOPY = "ファイルのコピーに失敗しました。";
    private const string MSG_FAILURE_SET_REGISTRY = "スタートアップへの登録に失敗しました。";
    private const string MSG_FAILURE_CREATE_SHORTCUT = "ショートカットの生成に失敗しました。";
    private const string MSG_FAILURE_SETTING_REFLECT = "イージーコントローラーが接続されていません。";

    // アンセットアップ
    private const string MSG_SUCCESS_UNSETUP = "アンセットアップが完了しました。";

    // アンセットアップ
    private const string PARAM_UNSETUP = "-u";    
    private const string PARAM_SILENT = "-s";


    #endregion

    #region Enum

    /// <summary>
    /// Result codes; Main writes the chosen value to Environment.ExitCode, so success is 0 and each
    /// failure or the unsetup outcome is a distinct negative exit code.
    /// </summary>
    public enum Enum_ERROR
    {
      SUCCESS = 0,
      NOT_ADMIN = -1,
      NOT_SV_INSTALLED = -2,
      NOT_IRTSCON_INSTALLED = -3,
      FAILURE_FILECOPY = -4,
      FAILURE_SET_REGISTRY = -5,
      FAILURE_CREATE_SHORTCUT = -6,
      FAILURE_SETTING_REFLECT = -7,
      
      // アンセットアップ
      SUCCESS_UNSETUP = -9,
    }

    /// <summary>
    /// Outcome of CompareInstalledVersion, which ranks the recorded install against the version
    /// shipped beside this executable.
    /// </summary>
    private enum Enum_InstalledVersion
    {
      OldVersion = 0,
      NewVersion = 1,
      SameVersion = 2,
      NotInstalled = 3,
    }

    #endregion

    #region Static

    /// <summary>
    /// Set by Main from CompareInstalledVersion before Setup runs.
    /// </summary>
    private static Enum_InstalledVersion _installedVersion;
    /// <summary>
    /// Set by AnalyzeParam when -u is present; Main then runs Unsetup instead of Setup.
    /// </summary>
    private static bool _isUnsetupMode;
    /// <summary>
    /// Set by AnalyzeParam when -s is present; suppresses the final message box but not the exit
    /// code.
    /// </summary>
    private static bool _isSilentMode;

    #endregion

    #endregion

    #region Method

    #region Public

    /// <summary>
    /// Single-threaded apartment, as Windows Forms message boxes and the COM shell shortcut objects
    /// used by MakeShortcut expect.
    /// </summary>
    [STAThread]
    private static void Main()
    {
      // Starts as SUCCESS and each branch overwrites it before throwing, so the finally block and
      // the exit code see the last value assigned.
      Program.Enum_ERROR result = Enum_ERROR.SUCCESS;
      // Both flags are reset before the admin check, so a non-admin run shows its message even
      // when -s was passed, because the command line has not been parsed yet.
      _isUnsetupMode = false;
      _isSilentMode = false;
      // Exceptions act as a jump to the finally block: every branch sets result first and then
      // throws, and the empty catch discards the exception.
      try
      {
        // 管理者権限チェック
        if (!Func.Common.CheckAdmin())
        {
          result = Enum_ERROR.NOT_ADMIN;
          throw new Exception(result.ToString());
        }

        // Must run before the unsetup and silent checks below, which read the flags it sets.
        AnalyzeParam();

        // アンセットアップ処理
        if (true == _isUnsetupMode)
        {
          Unsetup();

          // Unsetup swallows its own errors, so this branch always reports SUCCESS_UNSETUP, exit
          // code -9.
          result = Enum_ERROR.SUCCESS_UNSETUP;
          throw new Exception(result.ToString());
        }

        // CBSV導入チェック
        if (!CheckSVInstalled())
        {
          // SV未導入
          result = Enum_ERROR.NOT_SV_INSTALLED;
          throw new Exception(result.ToString());
        }

        // インストール済みのパッケージのバージョン取得
        _installedVersion = CompareInstalledVersion();

        // セットアップ処理
        result = Setup();

        // Setup has already rolled back by the time a non-success code reaches here; throwing only
        // skips to the message output.
        if (result != Enum_ERROR.SUCCESS)
        {
          // Setup処理異常
          throw new Exception(result.ToString());
        }
      }
      catch (Exception)
      {
      }
      finally
      {
        // メッセージ出力
        MessageBoxIcon iconType;
        // Shown in the finally block so that every path, including the early exits thrown above,
        // produces a message.
        String msgText = GetMessageText(result, out iconType);

        if (_isSilentMode == false)
        {
          MessageBox.Show(msgText, MSG_TITLE, MessageBoxButtons.OK, iconType);
        }
      }

      // Runs after the finally block, so even failures end with the numeric code, e.g.
      // NOT_SV_INSTALLED gives -2.
      System.Environment.ExitCode = (int)result;
      return;
    }

    /// <summary>
    /// Maps a result to display text and an icon in two passes: the first switch picks the base
    /// message, and the second picks the icon and wraps step failures in MSG_FAILURE_FORMAT.
    /// </summary>
    private static string GetMessageText(Enum_ERROR error, out MessageBoxIcon icon)
    {
      string msgText = string.Empty;
      // Defaults used for codes with no case in either switch: empty text with the Asterisk icon.
      icon = MessageBoxIcon.Asterisk;

      switch (error)
      {
        case Enum_ERROR.SUCCESS:
          msgText = MSG_SUCCESS;
          break;
        case Enum_ERROR.NOT_ADMIN:
          msgText = MSG_NOT_ADMIN;
          break;
        case Enum_ERROR.NOT_SV_INSTALLED:
          msgText = MSG_NOT_SV_INSTALLED;
          break;
        case Enum_ERROR.NOT_IRTSCON_INSTALLED:
          msgText = MSG_NOT_IRTSCON_INSTALLED;
          break;
        case Enum_ERROR.FAILURE_FILECOPY:
          msgText = MSG_FAILURE_FILECOPY;
          break;
        case Enum_ERROR.FAILURE_SET_REGISTRY:
          msgText = MSG_FAILURE_SET_REGISTRY;
          break;
        case Enum_ERROR.FAILURE_SETTING_REFLECT:
          msgText = MSG_FAILURE_SETTING_REFLECT;
          break;
        case Enum_ERROR.FAILURE_CREATE_SHORTCUT:
          msgText = MSG_FAILURE_CREATE_SHORTCUT;
          break;
        case Enum_ERROR.SUCCESS_UNSETUP:
          msgText = MSG_SUCCESS_UNSETUP;
          break;
        default:
          break;
      }

      // Runs after msgText is set so that step-failure cases can embed it in the composite format.
      switch (error)
      {
        case Enum_ERROR.SUCCESS_UNSETUP:
        case Enum_ERROR.SUCCESS:
          icon = MessageBoxIcon.Asterisk;
          break;
        case Enum_ERROR.NOT_IRTSCON_INSTALLED:
        case Enum_ERROR.NOT_SV_INSTALLED:
        case Enum_ERROR.NOT_ADMIN:
          icon = MessageBoxIcon.Exclamation;
          break;
        case Enum_ERROR.FAILURE_SETTING_REFLECT:
        case Enum_ERROR.FAILURE_CREATE_SHORTCUT:
        case Enum_ERROR.FAILURE_SET_REGISTRY:
        case Enum_ERROR.FAILURE_FILECOPY:
          // Example: FAILURE_FILECOPY yields the retry text with ErrorCode=-4 followed by the
          // file-copy message in parentheses.
          msgText = string.Format(MSG_FAILURE_FORMAT, (int)error, msgText);
          icon = MessageBoxIcon.Exclamation;
          break;
        default:
          break;
      }

      return msgText;
    }

    /// <summary>
    /// コマンドライン解析処理
    /// </summary>
    /// <returns></returns>
    private static Boolean AnalyzeParam()
    {
      // Never changed below, so callers get false whatever the arguments are; the useful output is
      // the two static flags.
      Boolean result = false;
      
      // Element 0 is the program path, hence the loop starts at index 1.
      string[] paramArray = Environment.GetCommandLineArgs();

      int paramCount = paramArray.Length;

      if ( paramCount > 1 )
      {
        // Flags are only ever set, never cleared, so order and repetition do not matter; "-u -s"
        // and "-S -U" both enable both modes.
        for ( int i = 1; i < paramCount; ++i )
        {
          string param = paramArray[i].ToLower();

          // Comparison is case-insensitive and must match the whole argument, so "-u" matches but
          // "-unsetup" does not.
          if ( String.Compare(param, PARAM_UNSETUP, true) == 0 )
          {
            _isUnsetupMode = true;
          }

          if ( String.Compare(param, PARAM_SILENT, true) == 0 )
          {
            _isSilentMode = true;
          }

        }
      }

      return result;
    }

    #endregion

    #region Private

    /// <summary>
    /// CBSV 導入チェック
    /// </summary>
    /// <returns></returns>
    private static Boolean CheckSVInstalled()
    {
      // Returns true only when the host is installed and its version meets the minimum; otherwise
      // returns false.
      Boolean result = false;

      // CBSV 導入チェック
      if (Func.Info.IsSVInstalled() == true)
      {
        // バーションチェック
        int nMVer;
        int nSVer;
        int nSrvVer;
        int nRev;

        // バージョン情報の取得
        Func.Info.GetSystemVersion(out nMVer, out nSVer, out nSrvVer, out nRev);

        // CB-Link SV 2.06以上でなければならない
        if (nMVer > 2 || (nMVer == 2 && nSVer >= 6))
        {
          // Reached when the major version is above 2, or is 2 with minor at least 6: 2.5 fails,
          // while 2.6 and 3.0 pass. Service-pack and revision values are ignored.
          result = true;
        }
      }

      return result;
    }

    /// <summary>
    /// Returns true at once when IRTSCON is already installed; otherwise runs Setup.msi from this
    /// executable's folder and returns the result of checking again.
    /// </summary>
    private static Boolean CheckAndInstallIrtscon()
    {
      Boolean result = true;

      // IRTSCONドライバチェック
      if (Common.IsInstalledIRTSCON() == false)
      {
        // インストーラ実行
        string executableDir = Func.Common.GetExecutableDir();
        string setupPath = Path.Combine(executableDir, "Setup.msi");
        // The MSI path is quoted so folders with spaces survive; /passive shows progress without
        // prompts.
        string arg = "/passive /i \"" + setupPath + "\"";
        Process installProc = Process.Start("msiexec.exe", arg);
        // Blocks until msiexec exits so the check that follows sees the finished install.
        installProc.WaitForExit();
        result = Common.IsInstalledIRTSCON();
      }

      return result;
    }

    /// <summary>
    /// バージョン比較
    /// </summary>
    /// <returns></returns>
    private static Enum_InstalledVersion CompareInstalledVersion()
    {
      // Result is NotInstalled or OldVersion when the INI has no version, else a four-part
      // comparison against the packaged ECModule.ini.
      Enum_InstalledVersion versionResult = Enum_InstalledVersion.NotInstalled;

      string installedVer = Setting.GetIniVersion();

      // With no recorded version, the presence of the older sv_setting data decides between
      // OldVersion and NotInstalled.
      if (String.IsNullOrEmpty(installedVer))
      {
        // iniにバージョンなし

        // sv_settingの存在チェック
        if (Common.IsSvSetting())
        {
          versionResult = Enum_InstalledVersion.OldVersion;
        }
        else
        {
          versionResult = Enum_InstalledVersion.NotInstalled;
        }
      }
      else
      {
        // ECModule Setup Version
        string executableDir = Func.Common.GetExecutableDir();
        // The version to be installed comes from the ECModule.ini shipped beside this executable,
        // not from the installed copy.
        string iniPath = Path.Combine(executableDir, "ECModule.ini");
        string writeVersion = Func.Common.GetIniStringData("COMMON", "version", iniPath);

        int[] writeInt = new int[4];
        int[] installedInt = new int[4];

        // Both strings are split into four integers so the loop below can compare them part by
        // part.
        Common.GetECVersion(writeVersion, out writeInt[0], out writeInt[1], out writeInt[2], out writeInt[3]);
        Common.GetECVersion(installedVer, out installedInt[0], out installedInt[1], out installedInt[2], out installedInt[3]);

        // Stays SameVersion only if all four parts are equal.
        versionResult = Enum_InstalledVersion.SameVersion;

        for (int i = 0; i < 4; ++i)
        {
          if (installedInt[i] < writeInt[i])
          {
            versionResult = Enum_InstalledVersion.OldVersion;
            break;
          }
          else if (installedInt[i] > writeInt[i])
          {
            versionResult = Enum_InstalledVersion.NewVersion;
            break;
          }
          else
          {
            continue;
          }
        }
      }

      return versionResult;
    }

    /// <summary>
    /// セットアップ
    /// </summary>
    /// <returns></returns>
    private static Enum_ERROR Setup()
    {
      // Stays SUCCESS unless a step fails; each failure sets its own code before throwing, so the
      // catch keeps the code of the step that failed.
      Enum_ERROR result = Enum_ERROR.SUCCESS;

      try
      {
        // セットアップ共通処理
        PreSetup();

        // セットアップ処理　ファイルコピー
        if (Setup_FileCopy() == false)
        {
          // Later steps are skipped once one fails, so at most one failure code is set.
          result = Enum_ERROR.FAILURE_FILECOPY;
          throw new Exception(result.ToString());
        }
        // セットアップ処理　レジストリ設定
        if (Setup_SetRegistry() == false)
        {
          result = Enum_ERROR.FAILURE_SET_REGISTRY;
          throw new Exception(result.ToString());
        }
        // セットアップ　ショートカット
        if (Setup_CreateShortcut() == false)
        {
          result = Enum_ERROR.FAILURE_CREATE_SHORTCUT;
          throw new Exception(result.ToString());
        }

        // Its return value is not checked, so a missing or unwritable install-info file does not
        // fail the setup.
        Setup_UpdateSystemInfoInstallOption(true);

        // セットアップ　設定反映ツール起動
        if (Setup_StartEcSettingReflect() == false)
        {
          result = Enum_ERROR.FAILURE_SETTING_REFLECT;
          throw new Exception(result.ToString());
        }

        // Runs only after every earlier step has succeeded; it removes IRTSCON and its setting
        // folder if they are present.
        UnInstallIrtsCon();
      }
      catch (Exception)
      {
        // Rollback after any failed step; errors during rollback are discarded so that the
        // original failure code is still returned.
        try
        {
          Unsetup();
        }
        catch
        {
        }

      }


      return result;
    }

    /// <summary>
    /// Stops and removes the earlier receiver before files are copied: it deletes the
    /// common-startup shortcut, kills running instances and deletes its files. Each error is
    /// swallowed, so a partial cleanup does not stop setup.
    /// </summary>
    private static void PreSetup()
    {
      try
      {
        //共通スタートアップフォルダ
        string ppPath = Func.Common.SHGetSpecialFolderLocation(win32api.CSIDL.CSIDL_COMMON_STARTUP);
        string lnkPath = Path.Combine(ppPath, "Ec15EventReceiver.lnk");
        if (System.IO.File.Exists(lnkPath))
        {
          System.IO.File.Delete(lnkPath);        
        }

        Process[] procsInProgramData = Process.GetProcessesByName("Ec15EventReceiver");
        foreach (Process process in procsInProgramData)
        {
          // Processes are killed before the file deletion below, since the executable of a running
          // process cannot be deleted.
          process.Kill();
          System.Threading.Thread.Sleep(100);
        }

        //ECModule
        string ecFolder = Folder.GetECModuleFolderPath();
        
        // Removes every extension of the receiver, such as exe and config files, from the module
        // folder.
        string[] fileList = Directory.GetFiles(ecFolder, "Ec15EventReceiver.*");
        foreach(string file in fileList)
        {
          System.IO.File.Delete(file);
        }

      }
      catch { }
    }



    /// <summary>
    /// ファイルコピー
    /// </summary>
    /// <returns></returns>
    private static Boolean Setup_FileCopy()
    {
      // Becomes true only when the copy steps finish without an exception; any exception, such as
      // a missing core DLL, leaves it false.
      Boolean result = false;

      // 実行フォルダ
      string executableDir = Func.Common.GetExecutableDir();

      // ECモジュール実行フォルダ
      string addonFolder = SV.Folder.GetAddonFolder();
      // Directory.CreateDirectory also returns the folder if it already exists, so reinstalling
      // over an existing folder takes the same path.
      string ecFolder = Folder.GetECModuleFolderPath();

      try
      {
        // ECモジュール フォルダ生成
        DirectoryInfo dirInfo = Directory.CreateDirectory(ecFolder);

        // フォルダ作成チェック
        if (dirInfo.Exists == true)
        {
          // 該当フォルダのプロセスを終了
          Setup_KillAllDirectoriesProcess(ecFolder);


          // ECモジュール ファイルコピー
          string srcFilePath = Path.Combine(executableDir, "*.*");

          // ECModule
          Func.File.ShellCopy(srcFilePath, ecFolder, IntPtr.Zero);

          // AddonTool\ECModule\core
          string corePath = Path.Combine(ecFolder, "core");
          // Kills processes whose executables are in the target folder before copying, so that
          // running files can be overwritten.
          if (Directory.Exists(corePath) == false)
          {
            Directory.CreateDirectory(corePath);
          }

          // These DLLs arrive in the module folder with the bulk copy and are then moved into the
          // core subfolder; if any one is missing, File.Copy throws and the copy step fails.
          String[] coreFileList = { "AudioCore.dll", "HttpCom.dll", "TVnet.dll", "TVnetAdapter.dll" };
          foreach (String coreFile in coreFileList)
          {
            String srcCoreFilePath = Path.Combine(ecFolder, coreFile);
            String dstCoreFilePath = Path.Combine(corePath, coreFile);
            System.IO.File.Copy(srcCoreFilePath, dstCoreFilePath, true);
            // Deleting the source after a successful overwrite-copy makes this a move that also
            // replaces an older copy in core.
            System.IO.File.Delete(srcCoreFilePath);
          }
        }

        // Addon\System\Soft-ECコピー
        {
          // SoftEC.dll is copied only when this System folder already exists; otherwise the step
          // is skipped without failing.
          string systemFolderPath = Path.Combine(SV.Folder.GetAddonFolder(), "System");
          if (Directory.Exists(systemFolderPath) == true)
          {
            // CBBoxIFM.exeは必ずは落ちている前提で・・
            {
              // CBBoxIFM is killed first so the DLL it may hold open can be overwritten; the 500
              // ms pause gives each process time to exit.
              Process[] procs = Process.GetProcessesByName("CBBoxIFM");

              if (procs.Length > 0)
              {
                foreach (Process process in procs)
                {
                  process.Kill();
                  System.Threading.Thread.Sleep(500);
                }
              }

              System.IO.File.Copy(Path.Combine(executableDir, "SoftEC.dll"), Path.Combine(systemFolderPath, "SoftEC.dll"), true);
            }
          }

          result = true;
        }
      }
      catch (Exception)
      {
      }

      return result;
    }

    /// <summary>
    /// Kills only processes whose main module path equals, case-insensitively, an .exe file found
    /// anywhere under dir, and never this process. Matching by name alone would also kill
    /// same-named programs elsewhere.
    /// </summary>
    private static void Setup_KillAllDirectoriesProcess(String dir)
    {
      //アクセスできないファイルがあったら絶対落ちます（・∀・）
      if (Directory.Exists(dir) == true)
      {
        // AllDirectories includes subfolders such as core, so executables placed there are also
        // matched.
        String[] exeFiles = Directory.GetFiles(dir, "*.exe", SearchOption.AllDirectories);
        foreach (String exe in exeFiles)
        {
          try
          {
            String exeFileName = Path.GetFileNameWithoutExtension(exe);
            // Name lookup is a first filter only; the full path check below decides which
            // processes to kill.
            Process[] procsInAddon = Process.GetProcessesByName(exeFileName);

            foreach (Process process in procsInAddon)
            {
              //自プロセスまたは別パスのプロセスは対象外
              if (process.Id == Process.GetCurrentProcess().Id || String.Compare(process.MainModule.FileName, exe, true) != 0)
                continue;

              process.Kill();
              System.Threading.Thread.Sleep(100);
            }
          }
          catch
          {
            // Reading another process's MainModule can throw, for example when access is denied;
            // the catch moves on to the next executable and skips that one's remaining processes.
            continue;
          }
        }
      }
    }


    /// <summary>
    /// レジストリ設定
    /// </summary>
    /// <returns></returns>
    private static Boolean Setup_SetRegistry()
    {
      // Writes the EC_MODULE value under the machine-wide Run key so the settings tool starts at
      // logon; this needs the admin rights checked in Main.
      Boolean result = false;

      try
      {
        // スタートアップパス
        string startup = Path.Combine(Folder.GetECModuleFolderPath(), "ECSettingReflect.exe");

        // スタートアップ設定
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true))
        {
          // A null key means the Run key could not be opened, which leaves the result false.
          if (key != null)
          {
            // The path is quoted so that a module folder with spaces is launched as one command.
            key.SetValue("EC_MODULE", "\"" + startup + "\"");
            key.Close();
            result = true;
          }
        }
      }
      catch (Exception)
      {
      }

      return result;
    }

    /// <summary>
    /// ショートカット
    /// </summary>
    /// <returns></returns>
    private static Boolean Setup_CreateShortcut()
    {
      // Rebuilds the ECModule shortcut folder from scratch. It returns true only if the five
      // required shortcuts exist at the end; the two SwitchEc shortcuts are not checked.
      Boolean result = false;

      try
      {
        //ECModuleフォルダ作成
        string ecShortcutFolderPath = Path.Combine(SV.Folder.GetAddonToolFolder(), "ECModule");

        if (Directory.Exists(ecShortcutFolderPath) == true)
        {
          // Polls up to 30 times at 100 ms, about 3 s, for the deleted folder to disappear before
          // recreating it; a timeout returns false.
          int ci = 0;
          Directory.Delete(ecShortcutFolderPath, true);
          do
          {
            ci += 1;
            if (ci > 30)
              return result;
            System.Threading.Thread.Sleep(100);
          } while (Directory.Exists(ecShortcutFolderPath) == true);
        }
        Directory.CreateDirectory(ecShortcutFolderPath);

        string ecModuleFolderPath = Folder.GetECModuleFolderPath();

        // カスタムボタン登録ツールのショートカットを作成
        string toolLnkPath = Path.Combine(ecShortcutFolderPath, "カスタムボタン登録ツール.lnk");
        string toolTargetPath = Path.Combine(ecModuleFolderPath, "ECCustomButtonTool.exe");

        // Any COM error from MakeShortcut is rethrown and lands in this method's catch, so the
        // whole step fails rather than one shortcut.
        MakeShortcut(toolLnkPath, toolTargetPath, "-gui");

        // アンセットアップを行うショートカットを作成
        string unsetupLnkPath = Path.Combine(ecShortcutFolderPath, "UnSetup.lnk");
        string unsetupTargetPath = Path.Combine(ecModuleFolderPath, "ECEvvelorSetup.exe");

        // The shortcut points at the copy of this setup program in the module folder and passes
        // -u, so running it takes the unsetup branch in Main.
        MakeShortcut(unsetupLnkPath, unsetupTargetPath, PARAM_UNSETUP);

        // CBECReceiver
        string cbecPath = File.GetCBECReceiverPath();
        // CBECReceiver開始のショートカットを作成
        string cbecstartLnkPath = Path.Combine(ecShortcutFolderPath, "イージーコントローラ開始.lnk");

        MakeShortcut(cbecstartLnkPath, cbecPath, string.Empty);

        // CBECReceiver停止のショートカットを作成
        string cbecstopLnkPath = Path.Combine(ecShortcutFolderPath, "イージーコントローラ停止.lnk");

        MakeShortcut(cbecstopLnkPath, cbecPath, "-c");

        // SwitchEC
        string switchPath = Path.Combine(ecModuleFolderPath, "SwitchEc.exe");
        // SwitchECショートカットを作成(V)
        string switchVolumeLnkPath = Path.Combine(ecShortcutFolderPath, "イージーコントローラ切り替え_ボリューム版.lnk");

        MakeShortcut(switchVolumeLnkPath, switchPath, "-v");

        // SwitchECショートカットを作成(P)
        String switchXsyncLnkPath = Path.Combine(ecShortcutFolderPath, "イージーコントローラ切り替え_xSync版.lnk");

        MakeShortcut(switchXsyncLnkPath, switchPath, "-x");

        // ツールフォルダショートカットダウンロードリンクからツールフォルダへ
        string pp = Func.Common.SHGetSpecialFolderLocation(win32api.CSIDL.CSIDL_COMMON_PROGRAMS);
        string shiftLnkPath = Path.Combine(pp, "CB-Link SV\\ツール.lnk");

        //CB-Link SV\ツールがなかった場合のみ作成
        if (System.IO.File.Exists(shiftLnkPath) == false)
        {
          // Created only if missing, so an existing tools link is left as it is; its target is a
          // folder, not an executable.
          MakeShortcut(shiftLnkPath, SV.Folder.GetAddonToolFolder(), string.Empty);
        }

        // いずれかが作られない場合をエラー判定
        if ((System.IO.File.Exists(toolLnkPath) == true) && (System.IO.File.Exists(unsetupLnkPath) == true) &&
            (System.IO.File.Exists(cbecstartLnkPath) == true) && (System.IO.File.Exists(cbecstopLnkPath) == true) && (System.IO.File.Exists(shiftLnkPath) == true))
        {
          // Reached only when all five required shortcut files exist.
          result = true;
        }
      }
      catch (Exception)
      {
        // ショートカット作成失敗
      }

      return result;
    }

    /// <summary>
    /// Creates a .lnk file through the Windows Script Host COM object and returns whether the file
    /// exists afterwards. An empty or null lnkPath skips creation and returns false, and exceptions
    /// are rethrown to the caller.
    /// </summary>
    private static Boolean MakeShortcut(string lnkPath, string targetPath, string arguments)
    {
      Boolean result = false;

      try
      {
        // ショートカットの作成
        if (string.IsNullOrEmpty(lnkPath) == false)
        {
          IWshRuntimeLibrary.WshShellClass WshShell = new IWshRuntimeLibrary.WshShellClass();
          IWshRuntimeLibrary.WshShortcut Shortcut =
              (IWshRuntimeLibrary.WshShortcut)WshShell.CreateShortcut(lnkPath);
          Shortcut.TargetPath = targetPath;
          Shortcut.Arguments = arguments;
          // The working directory is the target's parent folder; for a folder target this is the
          // folder that contains it.
          Shortcut.WorkingDirectory = Path.GetDirectoryName(targetPath);
          // The shortcut object is released explicitly after saving, so the COM reference is freed
          // at once rather than at garbage collection.
          Shortcut.Save();
          // 後始末
          System.Runtime.InteropServices.Marshal.ReleaseComObject(Shortcut);
        }

        if (System.IO.File.Exists(lnkPath))
        {
          result = true;
        }
      }
      catch (Exception)
      {
        // ショートカット作成失敗
        throw;
      }

      return result;
    }

    /// <summary>
    /// セットアップ　設定反映ツール起動
    /// </summary>
    /// <returns></returns>
    private static Boolean Setup_StartEcSettingReflect()
    {
      // Success means the tool started and exited with code 0; a missing executable makes
      // Process.Start throw, which yields false.
      Boolean result = false;

      string exePath = Path.Combine(Folder.GetECModuleFolderPath(), "ECSettingReflect.exe");

      try
      {
        // Process 
        Process process = Process.Start(exePath, "-sv");
        // Blocks until the tool ends, so setup does not report success before its settings are
        // applied.
        process.WaitForExit();

        if (process.ExitCode == 0)
        {
          result = true;
        }
      }
      catch (Exception)
      {
      }

      return result;
    }

    /// <summary>
    /// システム情報取得ツールの対応と削除
    /// </summary>
    /// <returns></returns>
    private static Boolean Setup_UpdateSystemInfoInstallOption(Boolean setup)
    {
      // Not set to true on any path below, so callers cannot use it to tell success; the work is
      // the INI update.
      Boolean result = false;
      // This string is the entry that is added to or removed from the INSTALL_INFO list; an empty
      // value ends the method before the INI is touched.
      String ecModuleVersion = Setting.GetIniSystemInfoInstallOption();

      //バージョンが不正ならここで終わり
      if (String.IsNullOrEmpty(ecModuleVersion) == true)
        return result;

      try
      {
        string cbsysIniPath = SV.File.GetCbsyssvIniPath();
        if (System.IO.File.Exists(cbsysIniPath) == true)
        {
          int ecModuleIndex = -1;

          // Entries are numbered from 1 with two-digit keys: i = 0 reads OP_01 and i = 9 reads
          // OP_10.
          int opCount = (int)Func.Common.GetIniIntData("INSTALL_INFO", "OP_COUNT", cbsysIniPath);
          List<string> installOp = new List<string>();
          for (int i = 0; i < opCount; ++i)
          {
            string ecModule = Func.Common.GetIniStringData("INSTALL_INFO", string.Format("OP_{0:00}", i + 1), cbsysIniPath);
            installOp.Add(ecModule);

            if (String.Compare(ecModule, ecModuleVersion, true) == 0)
            {
              // A case-insensitive match records its position; with duplicates, the last match
              // wins.
              ecModuleIndex = i;
            }
          }

          //セットアップ
          if (setup == true)
          {
            // Adding is skipped if the entry already exists, so repeated setups do not duplicate
            // it. Example: OP_COUNT 3 becomes 4 and the entry is written as OP_04.
            if (ecModuleIndex < 0)
            {
              //情報を追加
              opCount++;
              Func.Common.SetIniIntData("INSTALL_INFO", "OP_COUNT", opCount, cbsysIniPath);
              Func.Common.SetIniStringData("INSTALL_INFO", string.Format("OP_{0:00}", opCount), ecModuleVersion, cbsysIniPath);
            }
          }
          else
          {
            // Removal compacts the list so the numbering has no gaps. Example: OP_01=A,
            // OP_02=entry, OP_03=B becomes OP_COUNT=2 with OP_01=A and OP_02=B.
            if (ecModuleIndex >= 0)
            {
              //アンセットアップ
              int ecCount = installOp.Count;

              //一致するやつが消えた場合
              if (installOp.Remove(installOp[ecModuleIndex]) == true)
              {
                //全消し
                for (int i = 0; i < opCount; ++i)
                {
                  // Null is written to every old key up to the old count, so that once the list
                  // shrinks, the highest old key does not keep its previous value.
                  Func.Common.SetIniStringData("INSTALL_INFO", string.Format("OP_{0:00}", i + 1), null, cbsysIniPath);
                }

                //足したり消したり
                ecCount = installOp.Count;
                // The count is updated before the remaining entries are rewritten from the
                // in-memory list in their original order.
                Func.Common.SetIniIntData("INSTALL_INFO", "OP_COUNT", ecCount, cbsysIniPath);
                for (int i = 0; i < ecCount; ++i)
                {
                  Func.Common.SetIniStringData("INSTALL_INFO", string.Format("OP_{0:00}", i + 1), installOp[i], cbsysIniPath);
                }
              }
            }
          }
        }
      }
      catch { }

      return result;
    }

    #endregion

    #region UnSetup

    /// <summary>
    /// Reverses setup: it removes the Run value and IRTSCON, deletes the backup INI, stops module
    /// processes, drops the install-info entry, deletes ECModule.ini and deletes the shortcut
    /// folder. One try block covers all steps, so the first exception skips every later step.
    /// </summary>
    private static void Unsetup()
    {
      try
      {
        #region レジストリ設定の解除

        using (RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true))
        {
          if (key != null)
          {
            // Passing false means a missing value is not an error, so unsetup also works after a
            // setup that failed before the registry step.
            key.DeleteValue("EC_MODULE", false);
            key.Close();
          }
        }

        // Runs while Setup.msi is still in the module folder, because the uninstall command reads
        // it from there.
        UnInstallIrtsCon();
        //バックアップファイルを削除
        {
          String backupFile = Path.Combine(Folder.GetECModuleFolderPath(), "appexe_buckup_sv.ini");
          if (System.IO.File.Exists(backupFile) == true)
            System.IO.File.Delete(backupFile);
        }

        // Module executables are stopped, but files in the module folder are left in place.
        Setup_KillAllDirectoriesProcess(Folder.GetECModuleFolderPath());

        // The install entry is removed before ECModule.ini is deleted below, since the entry name
        // comes from that INI through Setting.
        Setup_UpdateSystemInfoInstallOption(false);

        #endregion

        #region ECModule.iniの削除

        // ECModule.iniのパス
        String iniFilePath = Setting.GetEcModuleIniPath();

        // ECModule.iniの削除
        if (System.IO.File.Exists(iniFilePath) == true)
        {
          System.IO.File.Delete(iniFilePath);
        }

        #endregion

        #region ショートカットの解除

        // ECModuleショートカットフォルダの削除
        {
          string ecShortcutFolderPath = Path.Combine(SV.Folder.GetAddonToolFolder(), "ECModule");
          if (Directory.Exists(ecShortcutFolderPath) == true)
          {
            // The recursive delete removes every shortcut that Setup_CreateShortcut put in this
            // folder.
            Directory.Delete(ecShortcutFolderPath, true);
          }
        }

        #endregion
      }
      catch (Exception)
      {
      }

      return;
    }

    /// <summary>
    /// Does nothing when IRTSCON is not installed. Otherwise it closes IRTSCON, uninstalls the
    /// package with msiexec /x using the Setup.msi copied into the module folder, and deletes the
    /// setting folder.
    /// </summary>
    private static void UnInstallIrtsCon()
    {
      if (Common.IsInstalledIRTSCON() == true)
      {
        // IRTSCON is closed before msiexec runs so its files are not in use during the uninstall.
        Common.CloseIRTSCON();
        string ecFolder = Folder.GetECModuleFolderPath();
        string setupPath = Path.Combine(ecFolder, "Setup.msi");
        string arg = "/passive /x \"" + setupPath + "\"";
        Process installProc = Process.Start("msiexec.exe", arg);
        // The setting folder is deleted only after msiexec has exited.
        installProc.WaitForExit();

        string settingFolder = Folder.GetSettingFolderPath();
        if (Directory.Exists(settingFolder) == true)
        {
          Directory.Delete(settingFolder, true);
        }
      }
    }

    #endregion

    #endregion
  }
}
