/*
 * Entry point: reads the mode from the first command-line argument, then runs ECSettingReflectForm
 * with that mode on the UI thread.
 */
using System;
using System.Windows.Forms;

namespace Dorlaren.GARNOVO.ECEvvelor
{
    public static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            // The mode is parsed before the WinForms setup and passed to the form's constructor.
            ECSettingReflect.EnumAplMode mode = AnalyzeParams();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ECSettingReflectForm(mode));
        }

        /// <summary>
        /// コマンドライン引数を解析する
        /// </summary>
        private static ECSettingReflect.EnumAplMode AnalyzeParams()
        {
            // Auto is used when there is no argument or the argument is not recognized.
            ECSettingReflect.EnumAplMode mode = ECSettingReflect.EnumAplMode.Auto;

            // コマンドライン引数の取得
            string[] cmdLineArgs = Environment.GetCommandLineArgs();

            //引数の数を調べて、そのあと要素に分けている。
            if (cmdLineArgs.Length >= 2)
            {
                // Element 0 is the program itself, so only the first real argument is read. It is
                // compared in lower case, so "-SV" also selects SV.
                string switchParam = cmdLineArgs[1].ToLower();

                switch (switchParam)
                {
                    case "-sv":
                        mode = ECSettingReflect.EnumAplMode.SV;
                        break;
                    case "-default":
                        mode = ECSettingReflect.EnumAplMode.Default;
                        break;
                    case "-gui":
                        mode = ECSettingReflect.EnumAplMode.Gui;
                        break;
                    case "-reboot":
                        mode = ECSettingReflect.EnumAplMode.Reboot;
                        break;
                }
            }

            return mode;
        }
    }
}
