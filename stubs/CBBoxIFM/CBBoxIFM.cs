// Stand-in for CBBoxIFM (another program): a plain window titled CBBoxIFM that records each
// registered message it gets (message, wParam, lParam) as a line of CBBoxIFM.log beside itself.
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

class CBBoxIFM : Form
{
    [STAThread]
    static void Main()
    {
        Application.Run(new CBBoxIFM());
    }

    private readonly string _log = Path.ChangeExtension(Assembly.GetEntryAssembly().Location, ".log");

    CBBoxIFM()
    {
        Text = "CBBoxIFM";
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg >= 0xC000 && m.Msg <= 0xFFFF)
        {
            File.AppendAllText(_log, string.Format("{0:X4} {1} {2}\n", m.Msg, m.WParam, m.LParam));
        }
        base.WndProc(ref m);
    }
}
