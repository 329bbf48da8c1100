/*
 * Detects whether another process has already started under the same name, and lets later
 * processes signal the first one. Check creates or opens a 4-byte named memory mapping backed by
 * the paging file. The process that creates the mapping counts as first: it builds a hidden
 * NotifyWindowLL and stores that window's handle in the mapping. A later process calls DoNotify,
 * which reads the handle back and sends that window a message registered under the same name. The
 * first process's WndProc turns the message into the Notify event. Check must run before DoNotify,
 * because both rely on the mapping handle and message id that Init sets up.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;

namespace Common.Windows
{
    /// <summary>
    /// 程序重复启动检查工具
    /// </summary>
    public class DuplicateChecker
    {
        public const string Kernel32LIB = "kernel32.dll";
        const uint ERROR_ALREADY_EXISTS  = 183;

        const uint PAGE_READWRITE = 0x04
            , FILE_MAP_WRITE = 0x0002
            , FILE_MAP_READ = 0x0004
            ;

        [DllImport(Kernel32LIB, SetLastError = true)]
        static extern IntPtr CreateFileMapping(IntPtr hFile, IntPtr lpAttributes, uint flProtect, uint dwMaximumSizeHigh, uint dwMaximumSizeLow, string lpName);

        [DllImport(Kernel32LIB)]
        static extern IntPtr MapViewOfFileEx(IntPtr hFileMappingObject, uint dwDesiredAccess, uint dwFileOffsetHigh, uint dwFileOffsetLow, uint dwNumberOfBytesToMap, IntPtr lpBaseAddress);
        [DllImport(Kernel32LIB)]
        static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);

        public const string User32LIB = "user32.dll";
        [DllImport(User32LIB)]
        static extern uint RegisterWindowMessage(string lpString);

        [DllImport(User32LIB)]
        static extern int SendMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);

        /// <summary>
        /// Handle of the named mapping. It is nonzero after the first successful Init, and that
        /// makes later Init calls do nothing.
        /// </summary>
        IntPtr m_File;
        bool m_FirstProcess;
        /// <summary>
        /// Every process that registers the same name gets the same message id, so the sender and
        /// the receiver agree on it.
        /// </summary>
        int m_Msg;
        NotifyWindowLL m_Window;
        private static readonly DuplicateChecker g_Default = new DuplicateChecker();

        /// <summary>
        /// 当收到通知时触发
        /// </summary>
        public event EventHandler Notify;

        void Init(string name)
        {
            if(m_File == IntPtr.Zero)
            {
                // A handle of -1 asks for a mapping with no file behind it, and 4 bytes is room
                // for one 32-bit window handle.
                m_File = CreateFileMapping(new IntPtr(-1), IntPtr.Zero, PAGE_READWRITE, 0, 4, name);
                // The marshaler saves CreateFileMapping's last error before any other call can
                // overwrite it.
                m_FirstProcess = Marshal.GetLastWin32Error() != ERROR_ALREADY_EXISTS && m_File != IntPtr.Zero;
                m_Msg = (int)RegisterWindowMessage(name + "_NotifyMessage");
                // Only the process that created the mapping gets a window. If creating the mapping
                // failed, m_FirstProcess is false and Check reports a duplicate.
                if(m_FirstProcess)
                {
                    m_Window = new NotifyWindowLL();
                    m_Window.Init(WndProc);
                    SetWindow(m_Window.Handle);
                    // The window is destroyed when the WPF application exits, so the first process
                    // needs Application.Current set when Check runs.
                    Application.Current.Exit += ApplicationExit;
                }
            }
        }

        void ApplicationExit(object sender, ExitEventArgs e)
        {
            if(m_Window != null)
            {
                m_Window.Dispose();
                m_Window = null;
            }
        }

        IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if(msg == m_Msg)
            {
                if(Notify != null)
                {
                    // Notify is raised with a null sender. Handlers run inside the sender's
                    // SendMessage call, so the notifying process waits until they return.
                    Notify(null, EventArgs.Empty);
                }
                handled = true;
                return IntPtr.Zero;
            }
            handled = false;
            return IntPtr.Zero;
        }

        /// <summary>
        /// 判断是否是程序的第一次启动
        /// </summary>
        /// <param name="name">状态标识</param>
        public bool Check(string name)
        {
            Init(name);
            return m_FirstProcess;
        }

        void SetWindow(IntPtr wnd)
        {
            if(m_File != IntPtr.Zero)
            {
                // A size of 0 maps the whole 4-byte object.
                IntPtr pData = MapViewOfFileEx(m_File, FILE_MAP_WRITE, 0, 0, 0, IntPtr.Zero);
                if(pData != IntPtr.Zero)
                {
                    try
                    {
                        // The handle is stored as a 32-bit value, and DoNotify reads it back the
                        // same way.
                        Marshal.WriteInt32(pData, (int)wnd);
                    }
                    finally
                    {
                        UnmapViewOfFile(pData);
                    }
                }
            }
        }

        /// <summary>
        /// 发出通知
        /// </summary>
        public void DoNotify()
        {
            IntPtr wnd = IntPtr.Zero;
            if(m_File != IntPtr.Zero)
            {
                IntPtr pData = MapViewOfFileEx(m_File, FILE_MAP_READ, 0, 0, 0, IntPtr.Zero);
                if(pData != IntPtr.Zero)
                {
                    try
                    {
                        wnd = new IntPtr(Marshal.ReadInt32(pData));
                    }
                    finally
                    {
                        UnmapViewOfFile(pData);
                    }
                }
            }
            // A zero handle means no message is sent. This happens when the mapping failed or when
            // Check was never called.
            if(wnd != IntPtr.Zero)
            {
                SendMessage(wnd, (uint)m_Msg, 0, 0);
            }
        }

        /// <summary>
        /// 获取默认检查对象
        /// </summary>
        public static DuplicateChecker Default
        {
            get
            {
                return g_Default;
            }
        }
    }
}
