/*
 * Runs the custom button tool as separate processes and, for the registration window, inside this
 * process through its entry point. Each test builds a Machine and writes the [CUSTOM] and
 * [CUSTOM_DEFAULT] sections of its module ini. It then presses the button by running the tool and
 * watches the effect: either a line in the log that the copied target appends on each start, or
 * top-level windows found by title. The in-process helpers run every control access on the form's
 * UI thread with Invoke. Ended and Loaded wait for the UI thread and the window to settle before
 * the next step reads the ini or the controls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Dorlaren.GARNOVO;
using Dorlaren.GARNOVO.ECEvvelor;
using Xunit;
using Common = Dorlaren.GARNOVO.GARNOVO.Func.Common;

namespace Dorlaren.Tests
{
    /// <summary>ECCustomButtonTool.exe: the press, the registration window, repeated presses.</summary>
    public class CustomButtonToolTests
    {
        /// <summary>
        /// Executable name, run from the Machine's output folder; one test also drops it as a file
        /// so that its own folder becomes the work folder.
        /// </summary>
        private const string Tool = "ECCustomButtonTool.exe";
        /// <summary>
        /// Title of the message box whose presence the tests take as the warning shown with the
        /// registration window.
        /// </summary>
        private const string MessageTitle = "カスタムボタン";
        /// <summary>
        /// Title of the registration window; FindWindow with this title tells whether it is open.
        /// </summary>
        private const string WindowTitle = "カスタムボタン登録ツール";

        /// <summary>A program to register that records how it was started (a copy of the receiver stand-in).</summary>
        private static string Target(Machine m, out string log)
        {
            // The copy goes under an apps folder on the Machine's drive, which is created first
            // because File.Copy does not create folders. The log path is the same path with .log,
            // so apps/target.exe gives apps/target.log. File.Copy throws if the target already
            // exists, so each Machine can call this only once.
            string target = Path.Combine(m.Drive, "apps", "target.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            System.IO.File.Copy(Path.Combine(Machine.Out, "CBECReceiver.exe"), target);
            log = Path.ChangeExtension(target, ".log");
            return target;
        }

        /// <summary>
        /// Returns the log's lines, or an empty array before the target has started once, so counts
        /// can be polled without a missing-file exception.
        /// </summary>
        private static string[] Lines(string log)
        {
            return System.IO.File.Exists(log) ? System.IO.File.ReadAllLines(log) : new string[0];
        }

        /// <summary>
        /// An enabled entry with a parameter and a work folder gives one start, logged as the
        /// parameter, a tab, then the working folder: '-a b' and the drive give '-a b', a tab, then
        /// the drive.
        /// </summary>
        [Fact]
        public void PressStartsTheRegisteredTarget()
        {
            using (Machine m = new Machine())
            {
                string log, target = Target(m, out log);
                m.WriteModuleIni("[CUSTOM]", "enable=1", "file=" + target, "parameter=-a b", "workfolder=" + m.Drive);
                // Run returns the tool's exit code, but the target starts on its own, so the log
                // line is polled for.
                Assert.Equal(0, m.Run(Tool));
                Assert.True(Machine.WaitFor(() => Lines(log).Length == 1));
                Assert.Equal("-a b\t" + m.Drive, Lines(log)[0]);
            }
        }

        /// <summary>
        /// One Machine goes through four cases in order and they share one log. The fallback start
        /// in the second case is the single line that must still be there at the end.
        /// </summary>
        [Fact]
        public void DisabledUnregisteredAndFailingPresses()
        {
            using (Machine m = new Machine())
            {
                string log, target = Target(m, out log);

                // A disabled button ends and starts nothing.
                m.WriteModuleIni("[CUSTOM]", "enable=0", "file=" + target);
                Assert.Equal(0, m.Run(Tool));
                // With no event to wait for, a fixed pause gives a wrongly started target time to
                // write its line before the log is checked empty.
                Thread.Sleep(1000);
                Assert.Empty(Lines(log));

                // A target that cannot start falls back to the default entry.
                m.WriteModuleIni("[CUSTOM]", "file=/nowhere/app.exe", "[CUSTOM_DEFAULT]", "file=" + target, "parameter=default", "workfolder=/tmp");
                // Only [CUSTOM_DEFAULT] carries a parameter here, and the logged line starts with
                // it, so the fallback start uses the default entry's own values.
                Assert.Equal(0, m.Run(Tool));
                Assert.True(Machine.WaitFor(() => Lines(log).Length == 1));
                Assert.StartsWith("default\t", Lines(log)[0]);

                // Without it, or when it cannot start either, the registration window opens with the warning.
                foreach (string fallback in new[] { "", "/nowhere/default.exe" })
                {
                    // An empty default file and a default file that does not exist must both lead
                    // to the registration window.
                    m.WriteModuleIni("[CUSTOM]", "file=/nowhere/app.exe", "[CUSTOM_DEFAULT]", "file=" + fallback);
                    // The tool is started rather than run, because it stays open with its window;
                    // the test kills it once both windows are seen.
                    using (Process p = m.Start(Tool))
                    {
                        Assert.True(Machine.WaitFor(() => win32api.FindWindow(null, MessageTitle) != IntPtr.Zero));
                        Assert.NotEqual(IntPtr.Zero, win32api.FindWindow(null, WindowTitle));
                        p.Kill();
                    }
                    // Waiting for the message box to go keeps the next pass from finding the
                    // previous process's window.
                    Assert.True(Machine.WaitFor(() => win32api.FindWindow(null, MessageTitle) == IntPtr.Zero));
                }

                // Nothing registered and no ECModule.ini: blank entries, the window and its message.
                System.IO.File.Delete(m.IniPath);
                // With the ini deleted, the tool writes the default entry itself: the key then
                // reads back as present and empty.
                using (Process p = m.Start(Tool))
                {
                    Assert.True(Machine.WaitFor(() => win32api.FindWindow(null, MessageTitle) != IntPtr.Zero));
                    Assert.NotEqual(IntPtr.Zero, win32api.FindWindow(null, WindowTitle));
                    string file;
                    Assert.True(Common.GetIniStringData("CUSTOM_DEFAULT", "file", out file, m.IniPath));
                    Assert.Equal(string.Empty, file);
                    p.Kill();
                }
                // Only the fallback start from the second case reached the log.
                Assert.Single(Lines(log));
            }
        }

        /// <summary>Runs the tool's own Main in this process, so that the test can drive its window.</summary>
        private static Thread StartInProcess(params string[] args)
        {
            // The assembly's entry point is the tool's Main, and invoking it with the args array
            // runs its normal startup. The tests pass '-gui' and then expect the registration
            // form.
            MethodInfo main = typeof(ECCustomButtonToolForm).Assembly.EntryPoint;
            // RunUi gives Main its own thread and returns it, so Ended can join it.
            return Machine.RunUi(() => main.Invoke(null, new object[] { args }));
        }

        private static T On<T>(Control c, Func<T> f)
        {
            // Runs f on the control's UI thread and casts back the boxed result, because controls
            // are read from the thread that owns them.
            return (T)c.Invoke(f);
        }

        /// <summary>Waits for the program's end; its last X requests go out with this process's next.</summary>
        private static bool Ended(Thread ui)
        {
            // Allows up to ten seconds for Main to return. DoEvents then processes the messages
            // pending on this thread. The title check confirms the form is gone before the ini is
            // read.
            bool ok = ui.Join(10000);
            Application.DoEvents();
            return ok && Machine.WaitFor(() => win32api.FindWindow(null, ECCustomButtonToolForm.FORM_TITLE) == IntPtr.Zero);
        }

        /// <summary>Waits until the window shows what its Load puts in it, and the showing is over.</summary>
        private static bool Loaded(Form gui, Func<bool> shown)
        {
            // Polls the condition on the UI thread. The extra half second lets the showing finish,
            // so later drops and clicks come after it.
            bool ok = Machine.WaitFor(() => On(gui, shown));
            Thread.Sleep(500);
            return ok;
        }

        private static void Click(Form gui, string button)
        {
            // Find searches nested controls and the first match is used; PerformClick raises Click
            // on the UI thread, as a user press would.
            gui.Invoke((MethodInvoker)(() => ((Button)gui.Controls.Find(button, true)[0]).PerformClick()));
        }

        private static void Drop(Control label, IDataObject data)
        {
            // OnDragDrop is protected, so reflection calls it directly, raising DragDrop with the
            // given data and no real drag; the point and key state are all 0.
            MethodInfo onDragDrop = typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance);
            label.Invoke((MethodInvoker)(() => onDragDrop.Invoke(label, new object[] { new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) })));
        }

        [Fact]
        public void RegistrationWindowTakesDropsAndRegisters()
        {
            using (Machine m = new Machine())
            {
                // The starting entry, which the form must show on Load with the box ticked.
                m.WriteModuleIni("[CUSTOM]", "enable=1", "file=/old/app", "parameter=old", "workfolder=/old");
                string lnk = Path.Combine(m.Drive, "app.lnk");
                // A real shortcut written through the Windows Script Host object, so the drop
                // handler has to read its target, arguments and working folder.
                IWshRuntimeLibrary.WshShortcut shortcut = (IWshRuntimeLibrary.WshShortcut)new IWshRuntimeLibrary.WshShellClass().CreateShortcut(lnk);
                shortcut.TargetPath = "/opt/app/run.exe";
                shortcut.Arguments = "-a";
                shortcut.WorkingDirectory = "/opt/work";
                shortcut.Save();
                string url = Path.Combine(m.Drive, "site.url");
                // An internet shortcut file: the drop handler must put its URL value in the file
                // box, not the file's own path.
                System.IO.File.WriteAllText(url, "[InternetShortcut]\r\nURL=http://example.org/\r\n");

                Thread ui = StartInProcess("-gui");
                // OpenForm waits for the form to appear in this process. The later calls add a
                // filter that skips a disposed form left from the previous run.
                Form gui = Machine.OpenForm<ECCustomButtonToolGuiForm>();
                // The lambda captures the variable gui, so after gui is reassigned below it finds
                // controls on the new form.
                Func<string, Control> c = name => gui.Controls.Find(name, true)[0];
                Control label = c("labelExplanation"), file = c("textBoxFile"), param = c("textBoxParam");
                Assert.True(Loaded(gui, () => file.Text == "/old/app" && ((CheckBox)c("checkEnable")).Checked));
                Assert.Equal("old", On(gui, () => param.Text));
                Assert.True(On(gui, () => file.Enabled));

                // Every drop goes to the explanation label; a folder puts its own path in the file
                // box.
                Drop(label, new DataObject(DataFormats.FileDrop, new[] { m.Drive }));
                Assert.Equal(m.Drive, On(gui, () => file.Text));
                // Data that is not a file list is taken as it stands.
                Drop(label, new DataObject("mailto:someone@example.org"));
                Assert.Equal("mailto:someone@example.org", On(gui, () => file.Text));
                Drop(label, new DataObject(DataFormats.FileDrop, new[] { url }));
                Assert.Equal("http://example.org/", On(gui, () => file.Text));
                // The shortcut fills both the file box and the parameter box; its working folder
                // is checked after registering.
                Drop(label, new DataObject(DataFormats.FileDrop, new[] { lnk }));
                Assert.Equal("/opt/app/run.exe", On(gui, () => file.Text));
                Assert.Equal("-a", On(gui, () => param.Text));

                Click(gui, "buttonRegist");
                // Registering ends Main, and the ini values are read only after that.
                Assert.True(Ended(ui));
                Assert.Equal("/opt/app/run.exe", Common.GetIniStringData("CUSTOM", "file", m.IniPath));
                Assert.Equal("-a", Common.GetIniStringData("CUSTOM", "parameter", m.IniPath));
                Assert.Equal("/opt/work", Common.GetIniStringData("CUSTOM", "workfolder", m.IniPath));

                // A dropped file takes its own folder; unticked, the button is saved as disabled.
                ui = StartInProcess("-gui");
                gui = Machine.OpenForm<ECCustomButtonToolGuiForm>(f => !f.IsDisposed);
                Assert.True(Loaded(gui, () => c("textBoxFile").Text == "/opt/app/run.exe"));
                // The tool's own executable is dropped, so its folder replaces the shortcut's
                // working folder.
                Drop(c("labelExplanation"), new DataObject(DataFormats.FileDrop, new[] { Path.Combine(Machine.Out, Tool) }));
                // Unticking the box disables the file box, as the next assertion checks, and the
                // entry is saved with enable set to 0.
                gui.Invoke((MethodInvoker)(() => ((CheckBox)c("checkEnable")).Checked = false));
                Assert.False(On(gui, () => c("textBoxFile").Enabled));
                Click(gui, "buttonRegist");
                Assert.True(Ended(ui));
                Assert.Equal(Machine.Out, Common.GetIniStringData("CUSTOM", "workfolder", m.IniPath));
                Assert.Equal(0u, Common.GetIniIntData("CUSTOM", "enable", m.IniPath));

                // Cancel leaves the entry as it was.
                ui = StartInProcess("-gui");
                gui = Machine.OpenForm<ECCustomButtonToolGuiForm>(f => !f.IsDisposed);
                // Load shows the file saved by the second run and an unticked box.
                Assert.True(Loaded(gui, () => c("textBoxFile").Text.EndsWith(Tool) && !((CheckBox)c("checkEnable")).Checked));
                Drop(c("labelExplanation"), new DataObject(DataFormats.FileDrop, new[] { m.Drive }));
                // Cancel also ends the program, and the file entry keeps the second run's value
                // rather than the dropped drive.
                Click(gui, "buttonCancel");
                Assert.True(Ended(ui));
                Assert.Equal(Path.Combine(Machine.Out, Tool), Common.GetIniStringData("CUSTOM", "file", m.IniPath));
            }
        }

        [Fact]
        public void SecondPressRestartsTheWaitThirdOpensTheWindow()
        {
            using (Machine m = new Machine())
            {
                string log, target = Target(m, out log);
                m.WriteModuleIni("[CUSTOM]", "file=" + target);
                // A process that is waiting before it starts the target shows a window with this
                // title.
                Func<bool> waiting = () => win32api.FindWindow(null, ECCustomButtonToolForm.FORM_TITLE) != IntPtr.Zero;

                using (Process first = m.Start(Tool))
                {
                    Assert.True(Machine.WaitFor(waiting, 10000));
                    // Timed from the second press: the first process exits no earlier than
                    // WAIT_TIME after it, so the second press restarted the wait rather than
                    // letting it run out. The elapsed time doubles as the failure message.
                    Stopwatch sw = Stopwatch.StartNew();
                    Assert.Equal(0, m.Run(Tool));
                    Assert.True(first.WaitForExit(10000));
                    Assert.True(sw.ElapsedMilliseconds >= ECCustomButtonToolForm.WAIT_TIME, sw.ElapsedMilliseconds.ToString());
                }
                // Two presses led to a single start.
                Assert.True(Machine.WaitFor(() => Lines(log).Length == 1));

                using (Process first = m.Start(Tool))
                {
                    Assert.True(Machine.WaitFor(waiting, 10000));
                    // A third press during the wait opens the registration window instead, and the
                    // first process stays alive.
                    Assert.Equal(0, m.Run(Tool));
                    Assert.Equal(0, m.Run(Tool));
                    Assert.True(Machine.WaitFor(() => win32api.FindWindow(null, WindowTitle) != IntPtr.Zero));
                    Assert.False(first.HasExited);
                    first.Kill();
                }
                // Gives any late start time to reach the log; there must still be only the one
                // line from the first round.
                Thread.Sleep(500);
                Assert.Single(Lines(log));
            }
        }
    }
}
