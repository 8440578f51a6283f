/*
 * Helpers for the EC module and the controller driver IRTSCON. They check for the SV settings
 * backup and split version strings into four numbers. They also find, stop and restart the driver
 * executable under ProgramFiles. A restart first kills every running driver process, then launches
 * the executable again from its own folder.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Dorlaren.GARNOVO.ECEvvelor
{
    /// <summary>
    /// EC module checks, and the controller driver IRTSCON. The driver is installed in
    /// %ProgramFiles%\IRTSCON. Deriving from GARNOVO's Common keeps its helpers in reach here.
    /// </summary>
    public class Common : GARNOVO.Func.Common
    {
        private const string IRTSCON_NAME = "IRTSCON";

        /// <summary>
        /// SV用設定になっているか(SV用設定のバックアップがある)
        /// </summary>
        public static bool IsSvSetting()
        {
            return System.IO.File.Exists(File.GetSettingBackUpFileSvPath());
        }

        /// <summary>
        /// バージョン文字列(1.2.3.4)を数値に分解する。ない部分は0
        /// </summary>
        public static void GetECVersion(string version, out int major, out int minor, out int build, out int revision)
        {
            int[] v = new int[4];
            // A null version is treated as empty, which gives one part that fails to parse and
            // leaves all four numbers at zero.
            string[] sa = (version ?? string.Empty).Split('.');
            // Parts beyond four are ignored, and a failed TryParse writes 0. For example, "2.6"
            // gives 2,6,0,0 and "1.x.3" gives 1,0,3,0.
            for (int i = 0; i < v.Length && i < sa.Length; i++)
            {
                int.TryParse(sa[i], out v[i]);
            }

            major = v[0];
            minor = v[1];
            build = v[2];
            revision = v[3];
        }

        /// <summary>
        /// ドライバがインストールされているか
        /// </summary>
        public static bool IsInstalledIRTSCON()
        {
            return System.IO.File.Exists(GetIRTSCONPath());
        }

        /// <summary>
        /// ドライバを終了する
        /// </summary>
        public static void CloseIRTSCON()
        {
            // Each process with the driver's name is killed and waited for. One that cannot be
            // killed or has already exited is skipped, so the rest are still handled.
            foreach (Process p in Process.GetProcessesByName(IRTSCON_NAME))
            {
                try
                {
                    p.Kill();
                    p.WaitForExit();
                }
                catch { } // ignore exception
            }
        }

        /// <summary>
        /// ドライバを再起動する
        /// </summary>
        public static bool RebootIRTSCON()
        {
            // Returns false without touching processes when the executable is missing. Otherwise
            // it returns whether a process was started, and a failed start returns false instead
            // of throwing.
            if (!IsInstalledIRTSCON()) return false;

            CloseIRTSCON();
            try
            {
                string path = GetIRTSCONPath();
                ProcessStartInfo info = new ProcessStartInfo(path);
                // The driver runs with its own folder as working directory rather than the
                // caller's.
                info.WorkingDirectory = Path.GetDirectoryName(path);
                return Process.Start(info) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string GetIRTSCONPath()
        {
            // A missing ProgramFiles variable gives an empty base, so the path becomes the
            // relative "IRTSCON\IRTSCON.exe".
            string programFiles = Environment.GetEnvironmentVariable("ProgramFiles") ?? string.Empty;
            return Path.Combine(programFiles, IRTSCON_NAME, IRTSCON_NAME + ".exe");
        }
    }
}
