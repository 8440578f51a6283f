/*
 * Starts the custom button tool as one instance. A second launch finds the waiting window by its
 * title, posts it the form's message and exits; only the first launch runs the form.
 */
using System;
using System.Windows.Forms;

namespace Dorlaren.GARNOVO.ECEvvelor
{
    //--------------------------------------------------------------------------------
    // EC カスタムボタンツール 起動
    //--------------------------------------------------------------------------------
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Only the first argument counts and case is ignored, so "-GUI x" gives true, and no
            // arguments give false.
            bool gui = (args.Length > 0 && string.Compare(args[0], "-gui", true) == 0);

            // 既に待機中のツールがあれば、そちらに押されたことを伝えて終了する
            IntPtr hWnd = win32api.FindWindow(null, ECCustomButtonToolForm.FORM_TITLE);
            if(hWnd != IntPtr.Zero)
            {
                win32api.PostMessage(hWnd, ECCustomButtonToolForm.WM_MYMESSAGE, IntPtr.Zero, IntPtr.Zero);
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ECCustomButtonToolForm(gui));
        }
    }
}
