// Stand-in for the window functions of user32, on this machine's X server (DISPLAY). Mono's
// Windows Forms draws each form as a top-level X window that carries the title, with the form's
// Handle as its child; that child is the window handle here. A message posted to it is the
// ClientMessage that Mono's own PostMessage sends, so it arrives in the form's WndProc, from any
// process. The process of a window comes from the server (X-Resource extension).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Dorlaren.GARNOVO
{
    public partial class win32api
    {
        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        public static IntPtr FindWindow(string lpClassName, string lpWindowName)
        {
            IntPtr found = IntPtr.Zero;
            WithDisplay(d =>
            {
                foreach (IntPtr top in Children(d, XDefaultRootWindow(d)))
                {
                    if (lpWindowName != null && lpWindowName != WindowName(d, top)) continue;
                    // The class is matched against the X class hint's res_class rather than a
                    // registered window class as on Windows, and the handle returned is the titled
                    // frame's first child rather than the top-level window itself.
                    if (lpClassName != null && lpClassName != ClassName(d, top)) continue;
                    found = Handle(d, top);
                    break;
                }
            });
            return found;
        }

        public static bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam)
        {
            List<IntPtr> list = new List<IntPtr>();
            if (!WithDisplay(d => { foreach (IntPtr top in Children(d, XDefaultRootWindow(d))) list.Add(Handle(d, top)); })) return false;
            Enumerate(list, lpEnumFunc, lParam);
            return true;
        }

        /// <summary>Every window below hWndParent, children before their own children.</summary>
        public static bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam)
        {
            List<IntPtr> list = new List<IntPtr>();
            WithDisplay(d =>
            {
                Queue<IntPtr> queue = new Queue<IntPtr>(Children(d, hWndParent));
                while (queue.Count > 0)
                {
                    IntPtr w = queue.Dequeue();
                    list.Add(w);
                    foreach (IntPtr c in Children(d, w)) queue.Enqueue(c);
                }
            });
            Enumerate(list, lpEnumFunc, lParam);
            // Windows leaves this return value unused; here it is false when hWndParent has no
            // descendants or no display could be opened.
            return list.Count > 0;
        }

        private static void Enumerate(List<IntPtr> list, EnumWindowsProc lpEnumFunc, IntPtr lParam)
        {
            foreach (IntPtr h in list)
            {
                if (!lpEnumFunc(h, lParam)) break;
            }
        }

        /// <summary>Returns the thread that made the window: here the main thread, whose id is the process id.</summary>
        public static uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId)
        {
            uint pid = 0;
            if (hWnd != IntPtr.Zero) WithDisplay(d =>
            {
                XResClientIdSpec spec = new XResClientIdSpec { client = hWnd, mask = XRES_CLIENT_ID_PID_MASK };
                long num;
                IntPtr ids;
                if (XResQueryClientIds(d, 1, ref spec, out num, out ids) != 0) return;
                for (int i = 0; i < num; i++)
                {
                    IntPtr value = ids + i * 32;
                    if ((Marshal.ReadInt32(value, 8) & XRES_CLIENT_ID_PID_MASK) != 0 && Marshal.ReadInt64(value, 16) == 4)
                    {
                        pid = (uint)Marshal.ReadInt32(Marshal.ReadIntPtr(value, 24));
                    }
                }
                XResClientIdsDestroy(num, ids);
            });
            lpdwProcessId = pid;
            return pid;
        }

        public static bool PostMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam)
        {
            bool sent = false;
            // A zero handle fails here, whereas Windows posts such a message to the calling
            // thread's queue and succeeds.
            if (hWnd == IntPtr.Zero) return sent;
            return WithDisplay(d =>
            {
                // XClientMessageEvent: type, serial, send_event, display, window, message_type,
                // format, then data.l[0..4]; an XEvent is 24 longs.
                IntPtr[] ev = new IntPtr[24];
                ev[0] = (IntPtr)33;
                ev[4] = hWnd;
                ev[5] = XInternAtom(d, "_SWF_PostMessageAtom", false);
                ev[6] = (IntPtr)32;
                ev[7] = hWnd;
                ev[8] = (IntPtr)Msg;
                ev[9] = wParam;
                ev[10] = lParam;
                sent = XSendEvent(d, hWnd, false, IntPtr.Zero, ev) != 0;
            }) && sent && !_xerror;
        }

        public static bool SetForegroundWindow(IntPtr hWnd)
        {
            bool top = false;
            return WithDisplay(d =>
            {
                IntPtr root = XDefaultRootWindow(d), w = hWnd, parent = hWnd;
                while (parent != root && parent != IntPtr.Zero)
                {
                    w = parent;
                    Children(d, w, out parent);
                }
                // Only the outermost frame is raised; unlike Windows, no activation or keyboard
                // focus is given to the window.
                XRaiseWindow(d, w);
                top = parent == root;
            }) && top && !_xerror;
        }

        /// <summary>The same name gives the same message, in 0xC000..0xFFFF, in every process of the display.</summary>
        public static int RegisterWindowMessage(string lpString)
        {
            int msg = 0;
            WithDisplay(d => { msg = 0xC000 | ((int)XInternAtom(d, lpString, false) & 0x3FFF); });
            return msg;
        }

        #region X server

        [ThreadStatic]
        private static bool _xerror;
        private static readonly XErrorHandler _onError = (d, e) => { _xerror = true; return 0; };
        private static readonly object _xlock = new object();
        private static IntPtr _display;

        /// <summary>
        /// Runs f on this process's own connection to the server, one call at a time; an X error
        /// (a window gone meanwhile) is ignored, and left in _xerror once the requests are done.
        /// </summary>
        private static bool WithDisplay(Action<IntPtr> f)
        {
            lock (_xlock)
            {
                if (_display == IntPtr.Zero) _display = OpenDisplay();
                if (_display == IntPtr.Zero) return false;
                IntPtr prev = XSetErrorHandler(_onError);
                _xerror = false;
                try
                {
                    f(_display);
                    XSync(_display, false);
                }
                finally
                {
                    XSetErrorHandler(prev);
                }
            }
            return true;
        }

        /// <summary>A busy server turns a new connection away for a moment (EAGAIN): try again.</summary>
        private static IntPtr OpenDisplay()
        {
            try
            {
                for (int i = 0; i < 20; i++)
                {
                    IntPtr d = XOpenDisplay(IntPtr.Zero);
                    if (d != IntPtr.Zero || string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) return d;
                    System.Threading.Thread.Sleep(50);
                }
            }
            catch (DllNotFoundException)
            {
            }
            return IntPtr.Zero;
        }

        /// <summary>A titled top-level window stands for its child, the form's Handle.</summary>
        private static IntPtr Handle(IntPtr d, IntPtr top)
        {
            List<IntPtr> c = Children(d, top);
            return (c.Count > 0 && WindowName(d, top) != null) ? c[0] : top;
        }

        private static List<IntPtr> Children(IntPtr d, IntPtr w)
        {
            IntPtr parent;
            return Children(d, w, out parent);
        }

        private static List<IntPtr> Children(IntPtr d, IntPtr w, out IntPtr parent)
        {
            List<IntPtr> list = new List<IntPtr>();
            IntPtr root, children;
            int n;
            if (XQueryTree(d, w, out root, out parent, out children, out n) == 0)
            {
                parent = IntPtr.Zero;
                return list;
            }
            for (int i = 0; i < n; i++) list.Add(Marshal.ReadIntPtr(children, i * IntPtr.Size));
            if (children != IntPtr.Zero) XFree(children);
            return list;
        }

        private static string WindowName(IntPtr d, IntPtr w)
        {
            IntPtr p;
            if (XFetchName(d, w, out p) == 0 || p == IntPtr.Zero) return null;
            string s = Marshal.PtrToStringAnsi(p);
            XFree(p);
            return s;
        }

        private static string ClassName(IntPtr d, IntPtr w)
        {
            XClassHint hint = new XClassHint();
            if (XGetClassHint(d, w, ref hint) == 0) return null;
            string s = Marshal.PtrToStringAnsi(hint.res_class);
            XFree(hint.res_name);
            XFree(hint.res_class);
            return s;
        }

        private const int XRES_CLIENT_ID_PID_MASK = 2;

        [StructLayout(LayoutKind.Sequential)]
        private struct XClassHint
        {
            public IntPtr res_name;
            public IntPtr res_class;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct XResClientIdSpec
        {
            public IntPtr client;
            public int mask;
        }

        private delegate int XErrorHandler(IntPtr display, IntPtr errorEvent);

        [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] private static extern IntPtr XDefaultRootWindow(IntPtr d);
        [DllImport("libX11.so.6")] private static extern int XQueryTree(IntPtr d, IntPtr w, out IntPtr root, out IntPtr parent, out IntPtr children, out int n);
        [DllImport("libX11.so.6")] private static extern int XFetchName(IntPtr d, IntPtr w, out IntPtr name);
        [DllImport("libX11.so.6")] private static extern int XGetClassHint(IntPtr d, IntPtr w, ref XClassHint hint);
        [DllImport("libX11.so.6")] private static extern int XFree(IntPtr p);
        [DllImport("libX11.so.6")] private static extern IntPtr XInternAtom(IntPtr d, string name, bool onlyIfExists);
        [DllImport("libX11.so.6")] private static extern int XSendEvent(IntPtr d, IntPtr w, bool propagate, IntPtr mask, IntPtr[] ev);
        [DllImport("libX11.so.6")] private static extern int XRaiseWindow(IntPtr d, IntPtr w);
        [DllImport("libX11.so.6")] private static extern int XSync(IntPtr d, bool discard);
        [DllImport("libX11.so.6")] private static extern IntPtr XSetErrorHandler(XErrorHandler handler);
        [DllImport("libX11.so.6", EntryPoint = "XSetErrorHandler")] private static extern IntPtr XSetErrorHandler(IntPtr handler);
        [DllImport("libXRes.so.1")] private static extern int XResQueryClientIds(IntPtr d, long numSpecs, ref XResClientIdSpec specs, out long numIds, out IntPtr ids);
        [DllImport("libXRes.so.1")] private static extern void XResClientIdsDestroy(long numIds, IntPtr ids);

        #endregion
    }
}
