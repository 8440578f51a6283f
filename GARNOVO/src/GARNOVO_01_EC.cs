/*
 * Simulates a press and release of one numbered button by posting a registered window message to
 * another application's window, found by its title.
 */
using System;

namespace Dorlaren.GARNOVO
{
    public partial class GARNOVO
    {
        public partial class Func
        {
            public class GARNOVO_01_EC
            {
                // BOXIFMへの送信メッセージが登録されているか
                private static int _msgToBoxIFM = 0;
                private const string WMSG_ADKECTOIFM_NOTIFY = "WMSG_ADKECTOIFM_NOTIFY";
                private const string CBBOXIFM_APPNAME = "CBBoxIFM";

                private const int EC_BTN_DOWN = 1;
                private const int EC_BTN_UP = 0;

                private const int EC_BTN_WAIT = 100;

                /// <summary>
                /// EC登録ボタンに対してのメッセージを送信する
                /// </summary>
                public static bool PostEcMessage(int btn)
                {
                    bool ret = false;
                    // Valid buttons are 1 to 17. The message carries them zero-based, so button 1
                    // is sent as 0.
                    if (btn < 1 || 17 < btn) return ret;

                    btn--;

                    // The message is registered once and cached. 0 means not yet registered, so a
                    // failed registration is retried on the next call.
                    if(_msgToBoxIFM == 0) _msgToBoxIFM = win32api.RegisterWindowMessage(WMSG_ADKECTOIFM_NOTIFY);

                    IntPtr hwnd = win32api.FindWindow(null, CBBOXIFM_APPNAME);
                    if (hwnd != IntPtr.Zero)
                    {
                        // Posts down (lParam 1), waits 100 ms, then posts up (lParam 0). The
                        // result is true if either post was queued, and false when the window is
                        // not found.
                        ret |= win32api.PostMessage(hwnd, _msgToBoxIFM, (IntPtr)btn, (IntPtr)EC_BTN_DOWN);
                        System.Threading.Thread.Sleep(EC_BTN_WAIT);
                        ret |= win32api.PostMessage(hwnd, _msgToBoxIFM, (IntPtr)btn, (IntPtr)EC_BTN_UP);
                    }

                    return ret;

                }
            }
        }
    }
}
