/*
 * Calls the library's public helpers directly and checks what they return. The areas covered are
 * ini reading and writing, a registry under a temporary folder, special-folder paths, window and
 * process lookup, shell file operations, UDP messaging, key generation and the product's install
 * paths. Each test makes its own temporary folders, so files never collide. Tests that need
 * processes or product folders use a Machine, whose Apply sets the environment that the product
 * path functions read. The static constructor has to run before any registry call, because the
 * registry location is read only once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Dorlaren.GARNOVO;
using Xunit;
using Common = Dorlaren.GARNOVO.GARNOVO.Func.Common;
using Func = Dorlaren.GARNOVO.GARNOVO.Func;
using SV = Dorlaren.GARNOVO.GARNOVO.SV;
using CM = Dorlaren.GARNOVO.GARNOVO.CM;

namespace Dorlaren.Tests
{
    /// <summary>The GARNOVO library through its public calls, as a caller uses it.</summary>
    public class LibraryTests
    {
        /// <summary>
        /// Runs before any test in the class, so that SetRegistryData and GetRegistryData use a
        /// fresh temporary folder for this process.
        /// </summary>
        static LibraryTests()
        {
            // This process's own machine registry; Mono reads the setting at its first use.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", TempDir());
        }

        private static string TempDir()
        {
            // A GUID in the name makes each call a new, empty folder: garnovo- followed by 32 hex
            // digits.
            string dir = Path.Combine(Path.GetTempPath(), "garnovo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static string TempFile(string name)
        {
            // Each file gets its own folder, so no two tests share an ini.
            return Path.Combine(TempDir(), name);
        }

        [Fact]
        public void IniValuesDefaultsSectionsAndPresence()
        {
            string ini = TempFile("a.ini");
            Assert.True(Common.SetIniStringData("Main", "name", "text", ini));
            Assert.True(Common.SetIniIntData("Main", "count", 42, ini));
            Assert.True(Common.SetIniFloatData("Other", "rate", 1.5f, ini));

            // Section and key names match regardless of case.
            Assert.Equal("text", Common.GetIniStringData("MAIN", "Name", ini));
            // A default comes back only for a missing key; the int and float overloads follow the
            // same rule.
            Assert.Equal("def", Common.GetIniStringData("Main", "none", "def", ini));
            Assert.Equal(42u, Common.GetIniIntData("Main", "count", ini));
            Assert.Equal(7u, Common.GetIniIntData("Main", "none", 7, ini));
            Assert.Equal(1.5f, Common.GetIniFloatData("Other", "rate", ini));
            Assert.Equal(2.5f, Common.GetIniFloatData("Other", "none", 2.5f, ini));
            // Section names come back in the order they were written.
            Assert.Equal(new List<string> { "Main", "Other" }, Common.GetIniAllSectionNames(ini));

            string value;
            Assert.True(Common.GetIniStringData("Main", "name", out value, ini));
            Assert.Equal("text", value);
            // The out overload reports a missing key with false and a null value, unlike the
            // overload that takes a default.
            Assert.False(Common.GetIniStringData("Main", "none", out value, ini));
            Assert.Null(value);
            Assert.False(Common.IsIniEmptyKey("Main", "name", ini));

            // A null value deletes the key.
            Assert.True(Common.SetIniStringData("Main", "name", null, ini));
            // Deleting one key leaves the other keys in its section in place.
            Assert.True(Common.IsIniEmptyKey("Main", "name", ini));
            Assert.Equal(42u, Common.GetIniIntData("Main", "count", ini));
        }

        [Fact]
        public void IniReadingRules()
        {
            string ini = TempFile("b.ini");
            // A file that does not exist yet has no sections and raises no error.
            Assert.Empty(Common.GetIniAllSectionNames(ini));
            // The file is written by hand to reach cases the setters cannot make: an empty value,
            // quotes, letters after digits, a minus sign, and a 600-character value.
            System.IO.File.WriteAllText(ini, "[S]\r\nempty=\r\nquoted=\"a b\"\r\nlead=12abc\r\nneg=-5\r\nlong=" + new string('x', 600) + "\r\n");

            // An empty value is present; the quotes around a value go; a long value is cut to the buffer.
            Assert.False(Common.IsIniEmptyKey("S", "empty", ini));
            uint n;
            // A key that is present but empty still fails the strict integer overload.
            Assert.False(Common.GetIniIntData("S", "empty", out n, ini));
            Assert.Equal("a b", Common.GetIniStringData("S", "quoted", ini));
            // The 600 characters come back as 519, the most the read buffer holds.
            Assert.Equal(519, Common.GetIniStringData("S", "long", ini).Length);
            // Integers take the leading digits; a negative one is 0, and fails the strict overload.
            Assert.Equal(12u, Common.GetIniIntData("S", "lead", ini));
            Assert.Equal(0u, Common.GetIniIntData("S", "neg", 9, ini));
            Assert.False(Common.GetIniIntData("S", "neg", out n, ini));
            // A value with no leading number reads as 0 as a float.
            Assert.Equal(0f, Common.GetIniFloatData("S", "quoted", ini));
        }

        [Fact]
        public void RegistryAdminSpecialFoldersPathsAndWords()
        {
            string data;
            // The key path is relative to the registry folder chosen in the static constructor.
            Assert.True(Common.SetRegistryData(@"Software\Dorlaren\Test", "key", "value"));
            Assert.True(Common.GetRegistryData(@"Software\Dorlaren\Test", "key", out data));
            Assert.Equal("value", data);
            // A missing key path and a missing value both return false with an empty string, not
            // null.
            Assert.False(Common.GetRegistryData(@"Software\Dorlaren\None", "key", out data));
            Assert.Equal(string.Empty, data);
            Assert.False(Common.GetRegistryData(@"Software\Dorlaren\Test", "none", out data));
            Assert.Equal(string.Empty, data);

            // These three checks fix how the library sees this platform: it reports admin rights,
            // not Vista, and an unknown version.
            Assert.True(Common.CheckAdmin());
            Assert.False(Common.IsVista());
            Assert.Equal(Common.ENUM_OSVersion.UnKnown, Common.GetOsVersion());

            string profile = TempDir();
            // The special-folder lookups below follow USERPROFILE, set just here.
            Environment.SetEnvironmentVariable("USERPROFILE", profile);
            string docs = Common.SHGetSpecialFolderLocation(win32api.CSIDL.CSIDL_PERSONAL);
            Assert.Equal(Path.Combine(profile, "Documents"), docs);
            Assert.Equal(profile, Common.SHGetSpecialFolderLocation(win32api.CSIDL.CSIDL_PROFILE));
            string path = Path.Combine(docs, "sub", "a.txt");
            // A path under a special folder is stored as that folder's CSIDL in angle brackets,
            // followed by the rest of the path with forward slashes. Here CSIDL_PERSONAL gives
            // <0x0005>/sub/a.txt, and converting it back restores the full path.
            string special = Common.CreateIncludeSpecialFolderPath(path);
            Assert.Equal("<0x0005>/sub/a.txt", special);
            Assert.True(Common.IsIncludeSpecialFolderPath(special));
            Assert.Equal(path, Common.ConvertIncludeSpecialFolderPath(special));
            // A path under no special folder passes through unchanged and is not treated as
            // converted.
            Assert.Equal("/elsewhere/a.txt", Common.CreateIncludeSpecialFolderPath("/elsewhere/a.txt"));
            Assert.False(Common.IsIncludeSpecialFolderPath("/elsewhere/a.txt"));

            // The relative path uses backslashes and keeps spaces and plus signs as they are.
            Assert.Equal(@"b c+e\d.txt", Common.GetRelativePath("/tmp/a", "/tmp/a/b c+e/d.txt"));
            // 0x0001FFFF splits into a signed low word 0xFFFF, read as -1, and a high word of 1.
            // MakeLong(-1, 2) puts the low 16 bits of -1 under a high word of 2.
            Assert.Equal(-1, Common.GetLoWord(0x0001FFFF));
            Assert.Equal(1, Common.GetHiWord(0x0001FFFF));
            Assert.Equal(0x0002FFFFL, Common.MakeLong(-1, 2));
        }

        [Fact]
        public void WindowsProcessesShutdownAndAnimation()
        {
            using (Machine m = new Machine())
            using (Form form = new Form())
            {
                // A box window run by another process, found among the top-level windows by its
                // process id.
                Process box = m.Start("CBBoxIFM.exe");
                Assert.True(Machine.WaitFor(() => win32api.FindWindow(null, "CBBoxIFM") != IntPtr.Zero));
                Assert.Contains(Common.EnumWindows(), h => Common.GetWindowThreadProcess(h)?.Id == box.Id);

                Button button = new Button();
                form.Controls.Add(button);
                form.Show();
                // Enumerating child windows needs real handles, which Show and the Handle property
                // create.
                Assert.Contains(button.Handle, Common.EnumChildWindows(form.Handle));
                Assert.Equal(Process.GetCurrentProcess().Id, Common.GetWindowThreadProcess(form.Handle).Id);
                // A zero handle gives no process, not an exception.
                Assert.Null(Common.GetWindowThreadProcess(IntPtr.Zero));

                Common.KillAllDirectoriesProcess(Machine.Out);
                // A request to reboot fails here and returns false.
                Assert.False(Common.ExitWindows(win32api.ExitWindows.Reboot));
            }

            // SetAnimataion returns the previous setting. The original value is restored at the
            // end because the setting lives outside the test.
            bool before = Common.GetAnimataion();
            Assert.Equal(before, Common.SetAnimataion(!before));
            Assert.Equal(!before, Common.GetAnimataion());
            Common.SetAnimataion(before);
        }

        [Fact]
        public void ProductPathsAndInfo()
        {
            // Apply puts the Machine's environment in place, so every path below comes from its
            // Windows folder, user profile and install folder.
            using (Machine m = new Machine().Apply())
            {
                string windir = m.Env["windir"];
                Assert.Equal(Path.Combine(windir, "cbsyssv.ini"), SV.File.GetCbsyssvIniPath());
                Assert.Equal(m.SvFolder, SV.Folder.GetInstallFolder());
                Assert.Equal(Path.Combine(m.SvFolder, "System_Info.ini"), SV.File.GetSystemInfoIniPath());
                Assert.Equal(Path.Combine(m.SvFolder, "CBBoxIFM.ini"), SV.File.GetCbboxifmIniPath());
                Assert.True(Directory.Exists(SV.Folder.GetAddonFolder()));
                Assert.True(Directory.Exists(Path.Combine(SV.Folder.GetAddonToolFolder(), "..", "System")));
                Assert.StartsWith(Path.Combine(m.Env["USERPROFILE"], "AppData/Roaming"), SV.File.GetCblinkIniPath(false));
                // The flag selects either a per-user file under the roaming folder or a shared
                // one.
                Assert.StartsWith("/usr/share/", SV.File.GetCblinkIniPath(true));

                Assert.True(Func.Info.IsSVInstalled());
                int major, minor, build, revision;
                // The version string comes back as written and each part is parsed as a number, so
                // the minor 06 gives 6.
                Assert.Equal("2.06.0.0", Func.Info.GetSystemVersion(out major, out minor, out build, out revision));
                Assert.Equal(new[] { 2, 6, 0, 0 }, new[] { major, minor, build, revision });
                string sysInfo = SV.File.GetSystemInfoIniPath();
                Common.SetIniStringData("SYSTEM_VERSION", "SYS_VER", "2.07", sysInfo);
                // A version with only two parts is still returned as text, but major comes back as
                // 0.
                Assert.Equal("2.07", Func.Info.GetSystemVersion(out major, out minor, out build, out revision));
                Assert.Equal(0, major);

                // The education edition: NEW_INST_TYPE first, INST_TYPE when that is absent.
                string cbsyssv = SV.File.GetCbsyssvIniPath();
                Assert.False(Func.Info.IsEducationInstalled());
                Common.SetIniIntData("INSTALL_INFO", "INST_TYPE", 1, cbsyssv);
                Assert.True(Func.Info.IsEducationInstalled());
                // NEW_INST_TYPE takes precedence once present, even though INST_TYPE still says 1.
                Common.SetIniIntData("INSTALL_INFO", "NEW_INST_TYPE", 0, cbsyssv);
                Assert.False(Func.Info.IsEducationInstalled());

                // COLLABO reads its install folder from cbsyspb.ini in the Windows folder.
                Common.SetIniStringData("APPLICATION", "folder", "/opt/collabo", Path.Combine(windir, "cbsyspb.ini"));
                // The executable path is joined to the folder read from cbsyspb.ini.
                Assert.Equal(Path.Combine("/opt/collabo", "CBCollabo.exe"), CM.File.GetCbcollaboExePath());
                Assert.Equal(Path.Combine(m.Env["USERPROFILE"], "AppData/Roaming", @"CB-Link SV COLLABO\system", "CBCollaboStatus.xml"), CM.File.GetCbcollabostatusXmlPath(false));
                Assert.Equal(Path.Combine("/usr/share", @"Dorlaren\CB-Link SV COLLABO\Log"), CM.Folder.GetLogFolder());

                // SV's processes are found in its install folder, its CBBoxIFM window by title.
                Assert.False(SV.Process.IsCbBoxIfmExist());
                // A copy of sleep named CBBoxIFM in the install folder gives a process that
                // IsCbBoxIfmExist finds, though it has no window. GetCbBoxIfmHandle stays zero
                // until the real box window is up.
                System.IO.File.Copy("/bin/sleep", Path.Combine(m.SvFolder, "CBBoxIFM"));
                m.Start(Path.Combine(m.SvFolder, "CBBoxIFM"), "60");
                Assert.True(Machine.WaitFor(() => SV.Process.IsCbBoxIfmExist()));
                Assert.False(SV.Process.IsCblinkSvExist());
                Assert.Equal(IntPtr.Zero, SV.Process.GetCbBoxIfmHandle());
                m.Start("CBBoxIFM.exe");
                Assert.True(Machine.WaitFor(() => SV.Process.GetCbBoxIfmHandle() != IntPtr.Zero));
                Assert.Equal(IntPtr.Zero, SV.Process.GetCbLinkSvHandle());

                // Moving windir away from the Machine's Windows folder makes the install check
                // fail.
                Environment.SetEnvironmentVariable("windir", m.Drive);
                Assert.False(Func.Info.IsSVInstalled());
            }
        }

        [Fact]
        public void ShellCopyMoveDeleteAndValidFileName()
        {
            string src = TempDir();
            // The destination is a sibling name that does not exist yet, so the copy has to create
            // it.
            string dst = Path.Combine(Path.GetDirectoryName(src), Guid.NewGuid().ToString("N"));
            System.IO.File.WriteAllText(Path.Combine(src, "a.txt"), "a");
            System.IO.File.WriteAllText(Path.Combine(src, "noext"), "n");
            Directory.CreateDirectory(Path.Combine(src, "sub"));
            System.IO.File.WriteAllText(Path.Combine(src, "sub", "c.txt"), "c");

            // *.* takes every file and folder, and the new destination folder is made.
            Assert.Equal(0, Func.File.ShellCopy(Path.Combine(src, "*.*"), dst, IntPtr.Zero));
            Assert.Equal("c", System.IO.File.ReadAllText(Path.Combine(dst, "sub", "c.txt")));
            Assert.True(System.IO.File.Exists(Path.Combine(dst, "noext")));

            // Moving onto an existing folder puts the file inside it; moving onto a new name
            // renames it.
            Assert.Equal(0, Func.File.ShellMove(Path.Combine(dst, "a.txt"), Path.Combine(dst, "sub"), IntPtr.Zero));
            Assert.False(System.IO.File.Exists(Path.Combine(dst, "a.txt")));
            Assert.True(System.IO.File.Exists(Path.Combine(dst, "sub", "a.txt")));
            Assert.Equal(0, Func.File.ShellMove(Path.Combine(dst, "noext"), Path.Combine(dst, "renamed"), IntPtr.Zero));
            Assert.Equal("n", System.IO.File.ReadAllText(Path.Combine(dst, "renamed")));

            // Deleting *.* empties the folder but keeps it. A second delete with nothing to match
            // returns nonzero, as copying a missing file does.
            Assert.Equal(0, Func.File.ShellDelete(Path.Combine(dst, "*.*"), IntPtr.Zero));
            Assert.Empty(Directory.GetFileSystemEntries(dst));
            Assert.NotEqual(0, Func.File.ShellCopy(Path.Combine(src, "missing.txt"), dst, IntPtr.Zero));
            Assert.NotEqual(0, Func.File.ShellDelete(Path.Combine(dst, "*.*"), IntPtr.Zero));

            // The slash, which is not allowed in a file name, is dropped.
            Assert.Equal("dirname.txt", Func.File.ValidFileName("dir/name.txt"));
        }

        [Fact]
        public void UdpStringsBytesAndLoopbackFilter()
        {
            // With true, a and b accept datagrams from the loopback address. quiet is made without
            // it and must drop the one sent to it from localhost.
            using (Func.Udp a = new Func.Udp(47801, true))
            using (Func.Udp b = new Func.Udp(47802, true))
            using (Func.Udp quiet = new Func.Udp(47803))
            {
                List<string> got = new List<string>();
                // The handlers may run off the test thread, so the list is locked and the counter
                // is incremented atomically.
                b.EventReceiveData += (s, e) => { lock (got) got.Add(Func.Udp.ConvertByteToString(e.Data) + "@" + e.IPEndPoint.Port); };
                int heard = 0;
                quiet.EventReceiveData += (s, e) => Interlocked.Increment(ref heard);

                // 'héll' is four characters but five bytes here, since é takes two, and SendString
                // returns the byte count.
                Assert.Equal(5, a.SendString("héllo".Substring(0, 4), "127.0.0.1", 47802));
                Assert.Equal(3, a.SendData(new byte[] { 0x61, 0x62, 0x63 }, System.Net.IPAddress.Loopback, 47802));
                a.SendString("x", "localhost", 47803);
                Assert.True(Machine.WaitFor(() => { lock (got) return got.Count == 2; }, 5000));
                // Each entry records the text and the sender's port, showing that both arrived
                // from a's port in the order sent.
                Assert.Equal(new[] { "héll@47801", "abc@47801" }, got);
                // A pause before checking that quiet received nothing.
                Thread.Sleep(300);
                Assert.Equal(0, heard);
            }
        }

        [Fact]
        public void UserAndTrialKeys()
        {
            // The key is eleven digits, a dash and a letter; the same base is needed to check it
            // or to get the prime back.
            string key = Func.Userkey.MakeUserkey(7919, 104729);
            Assert.Matches(@"^\d{11}-[A-Z]$", key);
            Assert.True(Func.Userkey.IsUserkey(7919, key));
            Assert.Equal(104729, Func.Userkey.GetPrimeNumber(7919, key));
            Assert.False(Func.Userkey.IsUserkey(7907, key));
            Assert.False(Func.Userkey.IsUserkey(7919, "1234-A"));
            // A second number that is not prime, 104730, gives an empty key.
            Assert.Equal(string.Empty, Func.Userkey.MakeUserkey(7919, 104730));
            // The table lists the primes up to and including the limit.
            Assert.Equal(new List<long> { 2, 3, 5, 7, 11, 13 }, Func.Userkey.GetPrimeTable(13));

            DateTime limit = new DateTime(2027, 3, 31);
            // The trial key starts with the limit date as yyyyMMdd followed by a dash.
            string trial = Func.TrialKey.MakeTrialKey(7919, 13, limit);
            Assert.StartsWith("20270331-", trial);
            Assert.True(Func.TrialKey.IsTrialKey(trial, 7919));
            // The days count down to the limit and go negative after it: ten days before gives 10,
            // and three days after gives -3.
            Assert.Equal(10, Func.TrialKey.GetTrialDays(trial, 7919, limit.AddDays(-10)));
            Assert.Equal(-3, Func.TrialKey.GetTrialDays(trial, 7919, limit.AddDays(3)));
            long prime;
            DateTime date;
            Assert.True(Func.TrialKey.SplitTrialKey(trial, 7919, out prime, out date));
            Assert.Equal(13, prime);
            Assert.Equal(limit, date);
            // Another date, base, or a date that is no date: refused.
            Assert.False(Func.TrialKey.IsTrialKey("20270401" + trial.Substring(8), 7919));
            Assert.False(Func.TrialKey.IsTrialKey(trial, 7907));
            // An impossible date such as month 13 gives -1 rather than an exception.
            Assert.Equal(-1, Func.TrialKey.GetTrialDays("20271399" + trial.Substring(8), 7919, limit));
        }

        [Fact]
        public void PostEcMessagePressAndRelease()
        {
            using (Machine m = new Machine())
            {
                // The box window is not running yet, so there is nowhere to post and the call
                // fails.
                Assert.False(Func.GARNOVO_01_EC.PostEcMessage(1));
                string log = Path.Combine(Machine.Out, "CBBoxIFM.log");
                System.IO.File.Delete(log);
                m.Start("CBBoxIFM.exe");
                Assert.True(Machine.WaitFor(() => win32api.FindWindow(null, "CBBoxIFM") != IntPtr.Zero));

                // 0 and 18 are refused, and 17 is accepted.
                Assert.False(Func.GARNOVO_01_EC.PostEcMessage(0));
                Assert.False(Func.GARNOVO_01_EC.PostEcMessage(18));
                Assert.True(Func.GARNOVO_01_EC.PostEcMessage(17));
                // The box logs each message it receives as the registered message id in four hex
                // digits, followed by two numbers.
                string msg = win32api.RegisterWindowMessage("WMSG_ADKECTOIFM_NOTIFY").ToString("X4");
                Assert.True(Machine.WaitFor(() => System.IO.File.Exists(log) && System.IO.File.ReadAllLines(log).Length == 2));
                // One post gives a press and a release: the value 17 arrives as 16 with 1, then 16
                // with 0.
                Assert.Equal(new[] { msg + " 16 1", msg + " 16 0" }, System.IO.File.ReadAllLines(log));
            }
        }
    }
}
