using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Dorlaren.GARNOVO;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Dorlaren.Tests
{
    /// <summary>
    /// A stand-in Windows machine for one test, laid out by stubs/drive.sh in a folder of its own,
    /// with the programs of out/ started on it as the README starts them. The module folder is
    /// the one place all share (Mono's common application data), so it starts empty.
    /// </summary>
    public sealed class Machine : IDisposable
    {
        public static readonly string Root = FindRoot();
        public static readonly string Out = Path.Combine(Root, "out");
        public const string Module = "/usr/share/Dorlaren/CB-Link SV/Addon/ECModule";
        public const string ToolFolder = "/usr/share/Dorlaren/CB-Link SV/Addon/Tool/ECModule";
        public const string StartMenuFolder = "/usr/share/Microsoft/Windows/Start Menu/Programs/CB-Link SV";
        public const int WM_CLOSE = 0x0010;

        public readonly string Drive = Path.Combine(Path.GetTempPath(), "drive-" + Guid.NewGuid().ToString("N"));
        public readonly Dictionary<string, string> Env = new Dictionary<string, string>();

        public Machine(string svVersion = "2.06.0.0")
        {
            Env["windir"] = Path.Combine(Drive, "Windows");
            Env["ProgramFiles"] = Path.Combine(Drive, "Program Files");
            Env["HOME"] = Env["USERPROFILE"] = Path.Combine(Drive, "Users", "me");
            Env["MONO_REGISTRY_PATH"] = Path.Combine(Drive, "registry");
            Env["MONO_IOMAP"] = "all";
            Env["PATH"] = Path.Combine(Drive, "Windows", "System32") + ":" + Environment.GetEnvironmentVariable("PATH");
            Directory.CreateDirectory(Env["HOME"]);
            foreach (string dir in new[] { Module, ToolFolder, StartMenuFolder }) if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Assert(Run("/bin/sh", Quote(Path.Combine(Root, "stubs", "drive.sh")) + " " + Quote(Drive) + " " + svVersion) == 0, "drive.sh");
        }

        public string SvFolder { get { return Path.Combine(Drive, "Program Files", "CB-Link SV"); } }
        public string IniPath { get { return Path.Combine(Module, "ECModule.ini"); } }
        public string UserRegistry { get { return Path.Combine(Env["HOME"], ".mono/registry/CurrentUser/control panel/desktop/values.xml"); } }

        /// <summary>HKCU\Control Panel\Desktop\LowLevelHooksTimeout of the machine's user, in Mono's registry file.</summary>
        public int? HooksTimeout
        {
            get
            {
                XElement v = System.IO.File.Exists(UserRegistry) ? XDocument.Load(UserRegistry).Root.Elements("value").FirstOrDefault(e => (string)e.Attribute("name") == "LowLevelHooksTimeout") : null;
                return v == null ? (int?)null : int.Parse(v.Value);
            }
            set
            {
                System.IO.File.WriteAllText(UserRegistry, "<values><value name=\"LowLevelHooksTimeout\" type=\"int\">" + value + "</value></values>");
            }
        }

        /// <summary>Gives this process the machine's environment, for the library's own calls.</summary>
        public Machine Apply()
        {
            foreach (string key in new[] { "windir", "ProgramFiles", "USERPROFILE" }) Environment.SetEnvironmentVariable(key, Env[key]);
            return this;
        }

        /// <summary>Writes ECModule.ini into the module folder, as the setup leaves it, plus extra lines.</summary>
        public void WriteModuleIni(params string[] lines)
        {
            Directory.CreateDirectory(Module);
            System.IO.File.WriteAllLines(IniPath, System.IO.File.ReadAllLines(Path.Combine(Out, "ECModule.ini")).Concat(lines));
        }

        /// <summary>Starts a program of out/ (by its name, with mono) or a native one (by its path) with the machine's environment.</summary>
        public Process Start(string program, string args = "")
        {
            bool managed = !program.Contains("/");
            ProcessStartInfo info = new ProcessStartInfo(managed ? "mono" : program, managed ? Quote(Path.Combine(Out, program)) + " " + args : args);
            info.UseShellExecute = false;
            info.WorkingDirectory = Path.GetTempPath();
            foreach (KeyValuePair<string, string> e in Env) info.EnvironmentVariables[e.Key] = e.Value;
            return Process.Start(info);
        }

        /// <summary>Runs a program to its end and returns its exit code as the program set it.</summary>
        public int Run(string program, string args = "", int timeout = 30000)
        {
            using (Process p = Start(program, args))
            {
                if (!p.WaitForExit(timeout))
                {
                    p.Kill();
                    throw new TimeoutException(program + " " + args);
                }
                return (sbyte)p.ExitCode;
            }
        }

        /// <summary>The top-level windows of a process, as the win32api stand-in sees them.</summary>
        public static List<IntPtr> Windows(int pid)
        {
            List<IntPtr> list = new List<IntPtr>();
            win32api.EnumWindows((h, l) =>
            {
                uint id;
                win32api.GetWindowThreadProcessId(h, out id);
                if (id == pid) list.Add(h);
                return true;
            }, IntPtr.Zero);
            return list;
        }

        /// <summary>Closes every window of a process, as a user closing its message boxes, until it ends.</summary>
        public static bool CloseUntilEnded(Process p)
        {
            return WaitFor(() =>
            {
                foreach (IntPtr h in Windows(p.Id)) win32api.PostMessage(h, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                return p.WaitForExit(500);
            }, 20000);
        }

        public static bool WaitFor(Func<bool> condition, int timeout = 15000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > timeout) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>Runs a program's forms on a UI thread of this process.</summary>
        public static Thread RunUi(ThreadStart body)
        {
            Thread t = new Thread(body);
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            return t;
        }

        public static T OpenForm<T>(Func<T, bool> match = null) where T : Form
        {
            T found = null;
            WaitFor(() => (found = Application.OpenForms.Cast<Form>().ToArray().OfType<T>().FirstOrDefault(f => match == null || match(f))) != null);
            return found;
        }

        /// <summary>Closes the message box that a form of this process shows (Mono's own form); returns its text.</summary>
        public static string CloseMessageBox()
        {
            Form box = OpenForm<Form>(f => f.GetType().Name == "MessageBoxForm");
            if (box == null) return null;
            string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            box.Invoke((MethodInvoker)box.Close);
            return text;
        }

        public static string Quote(string s)
        {
            return "\"" + s + "\"";
        }

        public void Dispose()
        {
            // Residents started on this machine: the receiver, the driver, programs of the module.
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    string cmd = System.IO.File.ReadAllText("/proc/" + p.Id + "/cmdline").Replace(@"\", "/");
                    if (p.Id != Process.GetCurrentProcess().Id && (cmd.Contains(Drive) || cmd.Contains(Module) || cmd.Contains(Out + "/"))) p.Kill();
                }
                catch (Exception)
                {
                }
            }
            Directory.Delete(Drive, true);
        }

        private static void Assert(bool condition, string what)
        {
            if (!condition) throw new InvalidOperationException(what);
        }

        private static string FindRoot()
        {
            string dir = Path.GetDirectoryName(new Uri(typeof(Machine).Assembly.CodeBase).LocalPath);
            while (!System.IO.File.Exists(Path.Combine(dir, "Dorlaren.slnx"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
