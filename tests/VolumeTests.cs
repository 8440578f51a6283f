/*
 * Runs ecvolume.exe and the three copies it makes of itself, and checks the adapter state file.
 * That file holds one line per device, with name, volume and mute flag separated by tabs, and only
 * the first line is changed here. Each copy acts by its file name: up and down move the volume by
 * ten within 0 to 100, up clears mute, mute toggles, and the plain name ends at once. While a
 * first instance shows EC_VOLUME_WINDOW, later presses act on it, and it exits no sooner than a
 * second after the last press.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Dorlaren.GARNOVO;
using Xunit;

namespace Dorlaren.Tests
{
    /// <summary>ecvolume.exe and its copies, on the adapter stand-in's state.</summary>
    public class VolumeTests
    {
        /// <summary>
        /// The state file lives in out/ and not on the Machine's drive, so each test rewrites it
        /// through Devices before it relies on it.
        /// </summary>
        private static readonly string State = Path.Combine(Machine.Out, "core", "TVnetAdapter.state");
        private static readonly string[] Copies = { "volumeUp.exe", "volumeDown.exe", "volumeMute.exe" };

        private static void Devices(string lines)
        {
            System.IO.File.WriteAllText(State, lines);
        }

        private static string Speakers()
        {
            return System.IO.File.ReadAllLines(State)[0];
        }

        /// <summary>
        /// Old copies are deleted first, so the -c run has to create them again.
        /// </summary>
        private static void MakeCopies(Machine m)
        {
            foreach (string copy in Copies) System.IO.File.Delete(Path.Combine(Machine.Out, copy));
            Assert.Equal(0, m.Run("ecvolume.exe", "-c"));
        }

        [Fact]
        public void CopiesAndHelp()
        {
            using (Machine m = new Machine())
            {
                MakeCopies(m);
                byte[] exe = System.IO.File.ReadAllBytes(Path.Combine(Machine.Out, "ecvolume.exe"));
                foreach (string copy in Copies) Assert.Equal(exe, System.IO.File.ReadAllBytes(Path.Combine(Machine.Out, copy)));

                using (Process help = m.Start("ecvolume.exe", "-?"))
                {
                    // -? shows a window and keeps running until that window is closed.
                    Assert.True(Machine.WaitFor(() => Machine.Windows(help.Id).Count > 0));
                    Assert.False(help.HasExited);
                    Assert.True(Machine.CloseUntilEnded(help));
                }
            }
        }

        [Fact]
        public void UpDownAndMuteSteps()
        {
            using (Machine m = new Machine())
            {
                MakeCopies(m);
                // Speakers at 95 and muted: one up gives 100 and clears mute, a second up stays at
                // 100, and the Headset line is left untouched.
                Devices("Speakers\t95\t1\nHeadset\t20\t0\n");
                Assert.Equal(0, m.Run("volumeUp.exe"));
                Assert.Equal("Speakers\t100\t0", Speakers());
                Assert.Equal("Headset\t20\t0", System.IO.File.ReadAllLines(State)[1]);
                Assert.Equal(0, m.Run("volumeUp.exe"));
                Assert.Equal("Speakers\t100\t0", Speakers());
                Assert.Equal(0, m.Run("volumeDown.exe"));
                Assert.Equal("Speakers\t90\t0", Speakers());

                // From 3, down clamps to 0 and stays there; up from 0 then gives 10.
                Devices("Speakers\t3\t0\n");
                Assert.Equal(0, m.Run("volumeDown.exe"));
                Assert.Equal("Speakers\t0\t0", Speakers());
                Assert.Equal(0, m.Run("volumeDown.exe"));
                Assert.Equal("Speakers\t0\t0", Speakers());
                Assert.Equal(0, m.Run("volumeUp.exe"));
                Assert.Equal("Speakers\t10\t0", Speakers());

                Assert.Equal(0, m.Run("volumeMute.exe"));
                Assert.Equal("Speakers\t10\t1", Speakers());
                Assert.Equal(0, m.Run("volumeMute.exe"));
                Assert.Equal("Speakers\t10\t0", Speakers());

                // Any other name ends at once.
                Stopwatch sw = Stopwatch.StartNew();
                // Under its own name, with no argument, it must return within a second and leave
                // the state alone.
                Assert.Equal(0, m.Run("ecvolume.exe"));
                Assert.True(sw.ElapsedMilliseconds < 1000);
                Assert.Equal("Speakers\t10\t0", Speakers());
            }
        }

        [Fact]
        public void PressWhileShownGoesToTheShownWindow()
        {
            using (Machine m = new Machine())
            {
                MakeCopies(m);
                Devices("Speakers\t50\t0\n");
                using (Process first = m.Start("volumeUp.exe"))
                {
                    // The first instance keeps its window open; the test waits for the window
                    // before pressing again.
                    Assert.True(Machine.WaitFor(() => win32api.FindWindow(null, "EC_VOLUME_WINDOW") != IntPtr.Zero));
                    // Both presses act on the shown window: 50 plus two steps gives 70, and mute
                    // then sets the flag, for 70 and 1.
                    Assert.Equal(0, m.Run("volumeUp.exe"));
                    // Timed from the last press; the first instance must exit no sooner than one
                    // second after it.
                    Stopwatch sw = Stopwatch.StartNew();
                    Assert.Equal(0, m.Run("volumeMute.exe"));
                    Assert.True(Machine.WaitFor(() => Speakers() == "Speakers\t70\t1"));
                    Assert.True(first.WaitForExit(10000));
                    Assert.True(sw.ElapsedMilliseconds >= 1000, sw.ElapsedMilliseconds.ToString());
                }
                Assert.Equal("Speakers\t70\t1", Speakers());
            }
        }
    }
}
