/*
 * Drives ECSettingReflect.exe through each of its modes, each test on a fresh Machine, and checks
 * what each mode leaves behind: the LowLevelHooksTimeout value in the user's registry file, the
 * hives under the users folder, the receiver's log in the module folder and the driver process.
 * Auto, -sv, -default and -reboot run as child processes under mono. The dialog is built in this
 * process on an STA thread, after Apply copies the machine's environment in, so that its message
 * box can be read and closed through Mono's own form. The module folder is shared by every
 * Machine, and test parallelization is turned off for the assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Dorlaren.GARNOVO.ECEvvelor;
using Xunit;

namespace Dorlaren.Tests
{
    /// <summary>ECSettingReflect.exe: Auto, -sv, -default, -gui, -reboot.</summary>
    public class SettingReflectTests
    {
        /// <summary>
        /// Because the name has no slash, Machine.Start runs it with mono from out/.
        /// </summary>
        private const string Reflect = "ECSettingReflect.exe";

        /// <summary>
        /// Puts the setup's ini and the receiver into the shared module folder and returns the path
        /// of the log the receiver is expected to write. The ini is written first because
        /// WriteModuleIni creates the module folder, which the copy needs and which the Machine
        /// constructor deleted.
        /// </summary>
        private static string InstallReceiver(Machine m)
        {
            m.WriteModuleIni();
            System.IO.File.Copy(Path.Combine(Machine.Out, "CBECReceiver.exe"), Path.Combine(Machine.Module, "CBECReceiver.exe"));
            return Path.Combine(Machine.Module, "CBECReceiver.log");
        }

        [Fact]
        public void AutoRaisesTheTimeoutAndStartsTheReceiver()
        {
            using (Machine m = new Machine())
            {
                string log = InstallReceiver(m);
                Assert.Equal(0, m.Run(Reflect));
                Assert.Equal(10000, m.HooksTimeout);
                // The receiver keeps running after the reflect process has exited, so the test
                // polls until the log exists and ends in a newline, and only then compares it.
                Assert.True(Machine.WaitFor(() => System.IO.File.Exists(log) && System.IO.File.ReadAllText(log).EndsWith("\n")));
                // The log holds a tab and then the module folder. Backslashes become slashes and
                // the trailing newline is trimmed, so the path compares equal to the Unix
                // constant.
                Assert.Equal("\t" + Machine.Module, System.IO.File.ReadAllText(log).Replace('\\', '/').TrimEnd());
            }
        }

        [Fact]
        public void AutoNeverLowersAndFailsWithoutTheReceiver()
        {
            using (Machine m = new Machine())
            {
                InstallReceiver(m);
                // A value already above 10000 is left alone, so Auto only ever raises the timeout.
                m.HooksTimeout = 20000;
                Assert.Equal(0, m.Run(Reflect));
                Assert.Equal(20000, m.HooksTimeout);

                System.IO.File.Delete(Path.Combine(Machine.Module, "CBECReceiver.exe"));
                m.HooksTimeout = 300;
                // Without the receiver, Auto exits with -1: Run casts the exit code to sbyte, so
                // 255 reads as -1. The timeout of 300 is still raised to 10000, even though the
                // run fails.
                Assert.Equal(-1, m.Run(Reflect));
                Assert.Equal(10000, m.HooksTimeout);
            }
        }

        [Fact]
        public void SvRaisesEveryProfile()
        {
            using (Machine m = new Machine())
            {
                m.WriteModuleIni();
                string users = Path.GetDirectoryName(m.Env["HOME"]);
                // Each hive line holds key, value name, type and data separated by tabs. The
                // Wallpaper line checks that values other than the timeout survive the rewrite.
                string hive = "Control Panel\\Desktop\tLowLevelHooksTimeout\tDWord\t300\nControl Panel\\Desktop\tWallpaper\tString\tsea.bmp\n";
                // The hive of '.hidden' must come through byte for byte, unlike the one of
                // 'other'. 'Public' gets no NTUSER.DAT at all, and -sv must still exit 0.
                foreach (string user in new[] { "other", ".hidden" })
                {
                    Directory.CreateDirectory(Path.Combine(users, user));
                    System.IO.File.WriteAllText(Path.Combine(users, user, "NTUSER.DAT"), hive);
                }
                Directory.CreateDirectory(Path.Combine(users, "Public"));

                Assert.Equal(0, m.Run(Reflect, "-sv"));
                Assert.Equal(10000, m.HooksTimeout);
                string[] other = System.IO.File.ReadAllLines(Path.Combine(users, "other", "NTUSER.DAT"));
                Assert.Contains(other, l => l.EndsWith("\tLowLevelHooksTimeout\tDWord\t10000"));
                Assert.Contains(other, l => l.EndsWith("\tWallpaper\tString\tsea.bmp"));
                Assert.Equal(hive, System.IO.File.ReadAllText(Path.Combine(users, ".hidden", "NTUSER.DAT")));
                // -sv raises the timeouts but does not start the receiver, so no log appears.
                Assert.False(System.IO.File.Exists(Path.Combine(Machine.Module, "CBECReceiver.log")));
            }
        }

        [Fact]
        public void DefaultChangesNothing()
        {
            using (Machine m = new Machine())
            {
                InstallReceiver(m);
                Assert.Equal(0, m.Run(Reflect, "-default"));
                Assert.Null(m.HooksTimeout);
                // Gives a receiver started late the time to write its log before the test asserts
                // that there is none.
                Thread.Sleep(500);
                Assert.False(System.IO.File.Exists(Path.Combine(Machine.Module, "CBECReceiver.log")));
            }
        }

        /// <summary>Shows the dialog in this process and presses OK with one choice; returns the message.</summary>
        private static string ChooseAndOk(string choice, out bool preselectedSv)
        {
            ECSettingReflectForm form = null;
            Thread ui = Machine.RunUi(() => Application.Run(form = new ECSettingReflectForm(ECSettingReflect.EnumAplMode.Gui)));
            // form is assigned on the UI thread and read here, so the wait checks it for null and
            // for a created handle before it calls Invoke; the title is then compared on the UI
            // thread.
            Assert.True(Machine.WaitFor(() => form != null && form.IsHandleCreated && (bool)form.Invoke(new Func<bool>(() => form.Text == "切替ツール"))));
            Thread.Sleep(300);
            RadioButton sv = (RadioButton)form.Controls["radioButtonSv"];
            // Read through Invoke because the control belongs to the UI thread. This is the choice
            // the form made from SVMode in the ini, before the test touches anything.
            preselectedSv = (bool)form.Invoke(new Func<bool>(() => sv.Checked));
            // BeginInvoke rather than Invoke: the OK click shows a modal message box, so an Invoke
            // would block until that box closed, and the box is closed only by CloseMessageBox on
            // this thread.
            form.BeginInvoke((MethodInvoker)(() =>
            {
                ((RadioButton)form.Controls[choice]).Checked = true;
                ((Button)form.Controls["buttonOk"]).PerformClick();
            }));
            string text = Machine.CloseMessageBox();
            // Once the box is closed the form ends Application.Run, so the UI thread must finish.
            Assert.True(ui.Join(10000));
            return text;
        }

        [Fact]
        public void DialogPreselectsAndReports()
        {
            // Apply copies windir, ProgramFiles and USERPROFILE into this process, because the
            // form runs here and not in a child process.
            using (Machine m = new Machine().Apply())
            {
                bool preselectedSv;
                m.WriteModuleIni("SVMode=1");
                // SVMode=1 must preselect the SV button. Choosing SV gives the first message;
                // choosing Default after SVMode=0 gives the second.
                Assert.Equal("設定変更に失敗しました", ChooseAndOk("radioButtonSv", out preselectedSv));
                Assert.True(preselectedSv);

                m.WriteModuleIni("SVMode=0");
                Assert.Equal("設定を変更しました", ChooseAndOk("radioButtonDefault", out preselectedSv));
                Assert.False(preselectedSv);

                // Cancel must end the dialog without showing any message box, so the UI thread is
                // joined directly.
                ECSettingReflectForm form = null;
                Thread ui = Machine.RunUi(() => Application.Run(form = new ECSettingReflectForm(ECSettingReflect.EnumAplMode.Gui)));
                Assert.True(Machine.WaitFor(() => form != null && form.IsHandleCreated));
                form.BeginInvoke((MethodInvoker)(() => ((Button)form.Controls["buttonCancel"]).PerformClick()));
                Assert.True(ui.Join(10000));
            }
        }

        /// <summary>Runs -reboot, closing its message as a user would; returns the exit code.</summary>
        private static int Reboot(Machine m)
        {
            // CloseUntilEnded posts WM_CLOSE to every window of the process each half second until
            // it exits, giving up after 20 seconds. The sbyte cast turns an exit code of 255 into
            // -1.
            using (Process p = m.Start(Reflect, "-reboot"))
            {
                Machine.CloseUntilEnded(p);
                return (sbyte)p.ExitCode;
            }
        }

        [Fact]
        public void RebootRestartsTheDriver()
        {
            using (Machine m = new Machine())
            {
                // The driver is started from the machine's Program Files. -reboot must end this
                // instance and leave exactly one IRTSCON process running.
                Process driver = m.Start(Path.Combine(m.Env["ProgramFiles"], "IRTSCON", "IRTSCON.exe"));

                Assert.Equal(0, Reboot(m));
                Assert.True(driver.WaitForExit(5000));
                Assert.True(Machine.WaitFor(() => Process.GetProcessesByName("IRTSCON").Length == 1));

                // Without the driver it could not restart.
                m.Env["ProgramFiles"] = m.Drive;
                // Env is copied into each process only at start, so this second run sees
                // ProgramFiles pointing at the drive root and must return -1.
                Assert.Equal(-1, Reboot(m));
            }
        }
    }
}
