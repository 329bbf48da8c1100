/*
 * Creates a hidden, zero-sized window and passes its messages to an HwndSourceHook callback,
 * giving default handling to any message the hook leaves unhandled. The window class is registered
 * once per process with a static start-up procedure. During CreateWindowEx that procedure receives
 * the new window's first message, finds the instance being created through g_CreatingObj, and
 * replaces the window procedure with that instance's WndProc. Dispose destroys the window.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace Common.Windows
{
    class NotifyWindowLL : IDisposable
    {
        delegate IntPtr WNDPROC(IntPtr hwnd, uint uMsg, IntPtr wParam, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential)]
        struct WNDCLASSEX
        {
            public uint cbSize;
            public uint style;
            public IntPtr lpfnWndProc;
            public int cbClsExtra;
            public int cbWndExtra;
            public IntPtr hInstance;
            public IntPtr hIcon;
            public IntPtr hCursor;
            public IntPtr hbrBackground;
            public IntPtr lpszMenuName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpszClassName;
            public IntPtr hIconSm;
        }

        const string user32 = "user32.dll";

        [DllImport(user32, CharSet = CharSet.Auto)]
        static extern IntPtr CreateWindowEx(uint dwExStyle,
            string lpClassName,
            IntPtr lpWindowName,
            uint dwStyle,
            int x,
            int y,
            int nWidth,
            int nHeight,
            IntPtr hWndParent,
            IntPtr hMenu,
            IntPtr hInstance,
            IntPtr lpParam);
        [DllImport(user32)]
        static extern bool DestroyWindow(IntPtr hWnd);
        [DllImport(user32, CharSet = CharSet.Auto)]
        static extern IntPtr RegisterClassEx(ref WNDCLASSEX lpwcx);
        [DllImport(user32)]
        static extern IntPtr DefWindowProc(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
        const int GWL_WNDPROC = -4;
        [DllImport(user32)]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        [DllImport(user32)]
        static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        const string WindowClassName = "NotifyWindowLL";
        /// <summary>
        /// Kept in a static field so the delegate behind the class's window procedure pointer is
        /// never collected.
        /// </summary>
        static WNDPROC g_InitWndProc = InitWndProc;

        static IntPtr InitWndProc(IntPtr hwnd, uint uMsg, IntPtr wParam, IntPtr lParam)
        {
            // 64-bit user32 needs SetWindowLongPtr, while 32-bit user32 exports only
            // SetWindowLong, so the pointer size picks the call.
            if(IntPtr.Size == 8)
            {
                SetWindowLongPtr(hwnd, GWL_WNDPROC, Marshal.GetFunctionPointerForDelegate(g_CreatingObj.m_proc));
            }
            else if(IntPtr.Size == 4)
            {
                SetWindowLong(hwnd, GWL_WNDPROC, (int)Marshal.GetFunctionPointerForDelegate(g_CreatingObj.m_proc));
            }
            // The first message itself gets default handling; only later messages reach the
            // instance's WndProc.
            return DefWindowProc(hwnd, uMsg, wParam, lParam);
        }

        static IntPtr g_ClassAtom;
        static NotifyWindowLL g_CreatingObj;

        static bool InitClass()
        {
            // A nonzero atom means the class is already registered, and every later instance
            // reuses it.
            if(g_ClassAtom != IntPtr.Zero)
            {
                return true;
            }
            WNDCLASSEX wndcls = new WNDCLASSEX();
            wndcls.cbSize = (uint)Marshal.SizeOf(wndcls);
            wndcls.lpfnWndProc = Marshal.GetFunctionPointerForDelegate(g_InitWndProc);
            wndcls.hInstance = Marshal.GetHINSTANCE(System.Reflection.Assembly.GetEntryAssembly().GetModules()[0]);
            wndcls.lpszClassName = WindowClassName;
            g_ClassAtom = RegisterClassEx(ref wndcls);
            return g_ClassAtom != IntPtr.Zero;
        }

        /// <summary>
        /// Keeps the subclass delegate alive for as long as the window can call it.
        /// </summary>
        WNDPROC m_proc;
        IntPtr m_wnd;
        HwndSourceHook m_HookProc;

        public IntPtr Handle
        {
            get
            {
                return m_wnd;
            }
        }

        public bool Init(HwndSourceHook proc)
        {
            if(!InitClass())
            {
                return false;
            }
            m_proc = WndProc;
            m_HookProc = proc;
            // g_CreatingObj is set only around CreateWindowEx, which sends the first message
            // synchronously, so InitWndProc finds this instance. It is cleared even if creation
            // throws.
            g_CreatingObj = this;
            try
            {
                m_wnd = CreateWindowEx(0, WindowClassName, IntPtr.Zero, 0, 0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            }
            finally
            {
                g_CreatingObj = null;
            }
            // Returns false if class registration or window creation fails, and Handle is then
            // zero.
            return m_wnd != IntPtr.Zero;
        }

        IntPtr WndProc(IntPtr hwnd, uint uMsg, IntPtr wParam, IntPtr lParam)
        {
            bool handled = false;
            // Uses the same hook signature WPF uses for HwndSource, with the message cast to int.
            IntPtr ret = m_HookProc(hwnd, (int)uMsg, wParam, lParam, ref handled);
            if(handled)
            {
                return ret;
            }
            return DefWindowProc(hwnd, uMsg, wParam, lParam);
        }

        public void Dispose()
        {
            // A second Dispose finds a zero handle and does nothing.
            if(m_wnd != IntPtr.Zero)
            {
                DestroyWindow(m_wnd);
                m_wnd = IntPtr.Zero;
                m_proc = null;
                m_HookProc = null;
            }
        }
    }
}
