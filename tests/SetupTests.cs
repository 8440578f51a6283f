/*
 * Runs ECEvvelorSetup.exe silently on a fresh Machine and checks what it leaves: the module files,
 * the Run key entry, the shortcuts and the install record in cbsyssv.ini. It also checks the exit
 * codes for an old SV and for a failed step, and what a failed run and an uninstall remove. The
 * Run key is read as raw XML from Mono's registry files under MONO_REGISTRY_PATH, and shortcuts
 * are opened through the IWshRuntimeLibrary classes. cbsyssv.ini under the machine's windir is
 * read and seeded from this process with the Common ini helpers.
 */
using System.IO;
using Xunit;
using Common = Dorlaren.GARNOVO.GARNOVO.Func.Common;

namespace Dorlaren.Tests
{
    /// <summary>ECEvvelorSetup.exe: setup and uninstall of the module on a stand-in SV.</summary>
    public class SetupTests
    {
        private const string Setup = "ECEvvelorSetup.exe";
        /// <summary>
        /// The absolute parent of Machine.Module; SoftEC.dll is expected under its System folder
        /// rather than in the module folder.
        /// </summary>
        private const string Addon = "/usr/share/Dorlaren/CB-Link SV/Addon";

        /// <summary>
        /// Returns the HKLM Run values file as raw text, or an empty string when setup never wrote
        /// the key, so DoesNotContain also holds on a machine where nothing was registered.
        /// </summary>
        private static string RunKey(Machine m)
        {
            string values = Path.Combine(m.Env["MONO_REGISTRY_PATH"], "LocalMachine/software/microsoft/windows/currentversion/run/values.xml");
            return System.IO.File.Exists(values) ? System.IO.File.ReadAllText(values) : string.Empty;
        }

        /// <summary>
        /// CreateShortcut on a path whose .lnk already exists opens that file, so its target and
        /// arguments can be read.
        /// </summary>
        private static IWshRuntimeLibrary.IWshShortcut_Class Shortcut(string folder, string name)
        {
            return (IWshRuntimeLibrary.IWshShortcut_Class)new IWshRuntimeLibrary.IWshShell_ClassClass().CreateShortcut(Path.Combine(folder, name));
        }

        [Fact]
        public void SetupInstallsTheModule()
        {
            using (Machine m = new Machine())
            {
                Assert.Equal(0, m.Run(Setup, "-s"));

                Assert.True(System.IO.File.Exists(Path.Combine(Machine.Module, "ECSettingReflect.exe")));
                Assert.True(System.IO.File.Exists(Path.Combine(Machine.Module, "ECModule.ini")));
                Assert.True(System.IO.File.Exists(Path.Combine(Machine.Module, "core", "TVnetAdapter.dll")));
                // TVnetAdapter.dll goes into core, but AudioCore.dll must not land in the module
                // folder.
                Assert.False(System.IO.File.Exists(Path.Combine(Machine.Module, "AudioCore.dll")));
                Assert.True(System.IO.File.Exists(Path.Combine(Addon, "System", "SoftEC.dll")));
                Assert.Contains("name=\"EC_MODULE\"", RunKey(m));
                // &quot; is the XML escape of the quote that closes the quoted exe path in the Run
                // value.
                Assert.Contains("ECModule/ECSettingReflect.exe&quot;", RunKey(m));

                // Six links are expected in the tool folder. Two are checked for target and
                // arguments, and the SV start menu folder must get a link to the Tool folder.
                Assert.Equal(6, Directory.GetFiles(Machine.ToolFolder, "*.lnk").Length);
                IWshRuntimeLibrary.IWshShortcut_Class tool = Shortcut(Machine.ToolFolder, "カスタムボタン登録ツール.lnk");
                Assert.EndsWith("ECModule/ECCustomButtonTool.exe", tool.TargetPath.Replace('\\', '/'));
                Assert.Equal("-gui", tool.Arguments);
                Assert.Equal("-c", Shortcut(Machine.ToolFolder, "イージーコントローラ停止.lnk").Arguments);
                Assert.EndsWith("Addon/Tool", Shortcut(Machine.StartMenuFolder, "ツール.lnk").TargetPath.Replace('\\', '/'));

                // The install option once; ECSettingReflect -sv has run; the driver's uninstall was asked.
                string cbsyssv = Path.Combine(m.Env["windir"], "cbsyssv.ini");
                // The second -s run is what shows that the option is added once: OP_COUNT stays 1,
                // with ECModule as OP_01.
                Assert.Equal(0, m.Run(Setup, "-s"));
                Assert.Equal(1u, Common.GetIniIntData("INSTALL_INFO", "OP_COUNT", cbsyssv));
                Assert.Equal("ECModule", Common.GetIniStringData("INSTALL_INFO", "OP_01", cbsyssv));
                Assert.Equal(10000, m.HooksTimeout);
                // msiexec is found through the machine's PATH, which lists its System32 first, so
                // its log is read from there.
                Assert.Contains("/passive /x", System.IO.File.ReadAllText(Path.Combine(m.Env["windir"], "System32", "msiexec.log")));
            }
        }

        [Fact]
        public void SetupRefusesOldSvAndRollsBackAFailedStep()
        {
            using (Machine m = new Machine("2.05.0.0"))
            {
                Assert.Equal(-2, m.Run(Setup, "-s"));
                Assert.False(Directory.Exists(Machine.Module));
            }
            using (Machine m = new Machine())
            {
                // Without SV's start menu folder the tools link cannot be made.
                Directory.Delete(Machine.StartMenuFolder);
                // The failure comes from a later step, so the asserts check that the earlier steps
                // were undone: no Run entry, no ini and no tool folder.
                Assert.Equal(-6, m.Run(Setup, "-s"));
                Assert.DoesNotContain("EC_MODULE", RunKey(m));
                Assert.False(System.IO.File.Exists(Path.Combine(Machine.Module, "ECModule.ini")));
                Assert.False(Directory.Exists(Machine.ToolFolder));
            }
        }

        [Fact]
        public void UninstallRemovesTheModule()
        {
            using (Machine m = new Machine())
            {
                Assert.Equal(0, m.Run(Setup, "-s"));
                // A leftover backup ini, which uninstall must delete as well.
                System.IO.File.WriteAllText(Path.Combine(Machine.Module, "appexe_buckup_sv.ini"), "");
                string cbsyssv = Path.Combine(m.Env["windir"], "cbsyssv.ini");
                // Seeds a second option, so uninstall has to remove ECModule and move Other from
                // OP_02 down to OP_01.
                Common.SetIniIntData("INSTALL_INFO", "OP_COUNT", 2, cbsyssv);
                Common.SetIniStringData("INSTALL_INFO", "OP_02", "Other", cbsyssv);

                // Uninstall exits -9 here, yet every removal checked below must still have
                // happened.
                Assert.Equal(-9, m.Run(Setup, "-u -s"));
                Assert.DoesNotContain("EC_MODULE", RunKey(m));
                Assert.False(System.IO.File.Exists(Path.Combine(Machine.Module, "appexe_buckup_sv.ini")));
                Assert.False(System.IO.File.Exists(Path.Combine(Machine.Module, "ECModule.ini")));
                Assert.False(Directory.Exists(Machine.ToolFolder));
                Assert.Equal(1u, Common.GetIniIntData("INSTALL_INFO", "OP_COUNT", cbsyssv));
                Assert.Equal("Other", Common.GetIniStringData("INSTALL_INFO", "OP_01", cbsyssv));
                // After the shift, OP_02 reads as an empty string.
                Assert.Equal(string.Empty, Common.GetIniStringData("INSTALL_INFO", "OP_02", cbsyssv));
            }
        }
    }
}
