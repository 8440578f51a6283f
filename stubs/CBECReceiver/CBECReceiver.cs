// Stand-in for CBECReceiver.exe, the Easy Controller's event receiver (another program). It
// records each start (its arguments and working folder) in CBECReceiver.log beside itself and
// stays resident, its process id in CBECReceiver.pid; with -c it stops that one and ends.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

static class CBECReceiver
{
    static void Main(string[] args)
    {
        string exe = Assembly.GetEntryAssembly().Location;
        string pid = Path.ChangeExtension(exe, ".pid");
        File.AppendAllText(Path.ChangeExtension(exe, ".log"), string.Join(" ", args) + "\t" + Environment.CurrentDirectory + "\n");
        if (args.Length > 0 && args[0] == "-c")
        {
            try
            {
                Process.GetProcessById(int.Parse(File.ReadAllText(pid))).Kill();
            }
            catch (Exception)
            {
            }
            File.Delete(pid);
            return;
        }
        File.WriteAllText(pid, Process.GetCurrentProcess().Id.ToString());
        Thread.Sleep(Timeout.Infinite);
    }
}
