/*
 * Creates a hidden zero-size Win32 window whose messages go to an HwndSourceHook, falling back to
 * default handling when the hook does not mark them handled. The window class is registered once
 * per process with a static bootstrap procedure. While Init calls CreateWindowEx, the first
 * message reaches that procedure, which finds the instance through g_CreatingObj and switches the
 * window to the instance's own procedure. Dispose destroys the window.
 */
using System;
using System.Reflection;
using System.Windows.Interop;
using System.Runtime.InteropServices;

namespace Common.Windows
{
    class NotifyWindowLL : IDisposable
    {
        private struct WNDCLASSEX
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


        private const string user32 = "user32.dll";

        private const int GWL_WNDPROC = -4;

        [DllImport(user32, CharSet = CharSet.Auto)]
        private static extern IntPtr CreateWindowEx(
           UInt32 dwExStyle,
           string lpClassName,
           IntPtr lpWindowName,
           UInt32 dwStyle,
           int x,
           int y,
           int nWidth,
           int nHeight,
           IntPtr hWndParent,
           IntPtr hMenu,
           IntPtr hInstance,
           IntPtr lpParam);

        [DllImport(user32)]
        private static extern bool DestroyWindow(IntPtr hWnd);

        [DllImport(user32, CharSet = CharSet.Auto)]
        private static extern IntPtr RegisterClassEx(ref WNDCLASSEX lpwcx);

        
        [DllImport(user32)]
        private static extern IntPtr DefWindowProc(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam);

        [DllImport(user32)]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport(user32)]
        private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        private delegate IntPtr WNDPROC(IntPtr hwnd, UInt32 uMsg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Held in a static field because native code keeps only a function pointer, and a
        /// collected delegate would fault on the next call.
        /// </summary>
        private static WNDPROC g_InitWndProc = new WNDPROC(InitWndProc);

        private static IntPtr g_ClassAtom = IntPtr.Zero;

        /// <summary>
        /// Runs for the first message sent during CreateWindowEx, while g_CreatingObj is still set;
        /// after the switch, later messages go straight to the instance. 32-bit user32 exports only
        /// SetWindowLong, hence the size check.
        /// </summary>
        private static IntPtr InitWndProc(IntPtr hwnd, UInt32 uMsg, IntPtr wParam, IntPtr lParam)
        {

            if (IntPtr.Size == 8) // 64-bit
            {
                SetWindowLongPtr(hwnd, GWL_WNDPROC, Marshal.GetFunctionPointerForDelegate(g_CreatingObj.m_proc));
            }
            else if (IntPtr.Size == 4) // 32-bit
            {
                SetWindowLong(hwnd, GWL_WNDPROC, (int)Marshal.GetFunctionPointerForDelegate(g_CreatingObj.m_proc));
            }
            return DefWindowProc(hwnd, uMsg, wParam, lParam);

        }


        private const string WindowClassName = "NotifyWindowLL";

        private static bool InitClass()
        {
            // Registered once; later windows reuse the class atom.
            if (g_ClassAtom != IntPtr.Zero)
            {
                return true;
            }
            WNDCLASSEX wc = new WNDCLASSEX();
            wc.cbSize = (uint)Marshal.SizeOf(wc);
            wc.lpfnWndProc = Marshal.GetFunctionPointerForDelegate(g_InitWndProc);
            wc.hInstance = Marshal.GetHINSTANCE(Assembly.GetEntryAssembly().GetModules()[0]);
            wc.lpszClassName = WindowClassName;
            g_ClassAtom = RegisterClassEx(ref wc);

            return g_ClassAtom != IntPtr.Zero;
        }

        /// <summary>
        /// Kept in a field for the window's lifetime so the delegate behind the native pointer is
        /// not collected.
        /// </summary>
        private WNDPROC m_proc;
        private IntPtr m_wnd;

        public IntPtr Handle
        {
            get
            {
                return m_wnd;
            }
        }


        /// <summary>
        ///  メッセージを受け取るウインドウを作る
        /// </summary>
        /// <returns></returns>
        public bool Init(HwndSourceHook proc)
        {

            if (!InitClass())
            {
                return false;
            }

            m_proc = new WNDPROC(WndProc);

            m_HookProc = proc;

            // Static handoff to InitWndProc, so Init must not run on two threads at once; it is
            // cleared in finally even if creation throws.
            g_CreatingObj = this;
            try
            {
                m_wnd = CreateWindowEx( 0,WindowClassName, IntPtr.Zero,0,0,0,0,0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            }
            finally
            {
                g_CreatingObj = null;
            }

            return m_wnd != IntPtr.Zero;
        }

        private static NotifyWindowLL g_CreatingObj;

        private IntPtr WndProc(IntPtr hwnd, UInt32 uMsg, IntPtr wParam, IntPtr lParam)
        {
            bool handled = false;
            // Adapts to the HwndSourceHook signature with an int message and a ref flag; only a
            // true flag skips DefWindowProc.
            IntPtr ret = m_HookProc(hwnd, (int)uMsg, wParam, lParam, ref handled);
            if (handled)
            {
                return ret;
            }
            return DefWindowProc(hwnd,uMsg,wParam,lParam);
        }


        #region IDisposable メンバ

        public void Dispose()
        {
            if (m_wnd != IntPtr.Zero)
            {
                // The window is destroyed first so no message can reach m_proc after the delegate
                // is released.
                DestroyWindow(m_wnd);
                m_wnd = IntPtr.Zero;
                m_proc = null;
                m_HookProc = null;
            }
        }

        #endregion

        private HwndSourceHook m_HookProc;
    }
}
