/*
 * Detects whether another process already registered under a given name and lets later launches
 * signal the first. Check creates or opens a 4-byte named shared memory block. The process that
 * created it builds a hidden window, stores its handle there and listens for a message registered
 * under the same name. A later process that gets false from Check calls DoNotify, which reads the
 * handle and sends that message, and the first process raises Notify. Check must run before
 * DoNotify, since both use the mapping it opens.
 */
using System;
using System.Windows;
using System.Security.AccessControl;
using System.Runtime.InteropServices;

namespace Common.Windows
{
    public class DuplicateChecker
    {
        public const string Kernel32LIB = "kernel32.dll";
        private const uint ERROR_ALREADY_EXISTS = 183;
        private const uint PAGE_READWRITE = 0x04;
        private const uint FILE_MAP_WRITE = 0x2;
        private const uint FILE_MAP_READ = 0x4;

        [DllImport(Kernel32LIB, SetLastError = true)]
        private static extern IntPtr CreateFileMapping(
           IntPtr hFile, IntPtr lpAttributes, uint flProtect,
           uint dwMaximumSizeHigh, uint dwMaximumSizeLow, string lpName);

        [DllImport(Kernel32LIB)]
        private static extern IntPtr MapViewOfFileEx(
             IntPtr hFileMappingObject, uint dwDesiredAccess,
             uint dwFileOffsetHigh, uint dwFileOffsetLow, uint dwNumberOfBytesToMap,
             IntPtr lpBaseAddress);

        [DllImport(Kernel32LIB)]
        private static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);


        public const string User32LIB = "user32.dll";

        [DllImport(User32LIB)]
        private static extern uint RegisterWindowMessage(string lpString);

        [DllImport(User32LIB)]
        private static extern int SendMessage(IntPtr hWnd, uint Msg, int wParam,int lParam);
        

        /// <summary>
        /// Kept open for the object's lifetime so the named block and the handle stored in it
        /// persist while this process runs.
        /// </summary>
        private IntPtr m_File;
        private bool m_FirstProcess = false;
        private int m_Msg;
        private NotifyWindowLL m_Window;

        public event System.EventHandler Notify;

        private void Init( string name)
        {
            // Runs once per instance; a later Check returns the first result even for a different
            // name.
            if (m_File == IntPtr.Zero)
            {
                m_File = CreateFileMapping(new IntPtr(-1), IntPtr.Zero, PAGE_READWRITE, 0, 4, name );
                // The marshaler saves CreateFileMapping's last error before any other call can
                // overwrite it.
                m_FirstProcess = Marshal.GetLastWin32Error() != ERROR_ALREADY_EXISTS && m_File!=IntPtr.Zero;
                
                // RegisterWindowMessage returns the same id for the same string in every process,
                // so sender and receiver agree on the message.
                m_Msg = (int)RegisterWindowMessage(name + "_NotifyMessage");

                if (m_FirstProcess)
                {
                    m_Window = new NotifyWindowLL();
                    m_Window.Init(WndProc);
                    SetWindow(m_Window.Handle);
                    // Requires a running WPF Application; the hidden window is destroyed when it
                    // exits.
                    System.Windows.Application.Current.Exit += ApplicationExit;
                }
            }
        }

        private void ApplicationExit(object sender, ExitEventArgs e)
        {
            if (m_Window != null)
            {
                m_Window.Dispose();
                m_Window = null;
            }
        }

        /// <summary>
        /// Raises Notify with a null sender on the thread that called Check, while the sending
        /// process waits in SendMessage.
        /// </summary>
        private IntPtr WndProc( IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled )
        {
            if (msg == m_Msg)
            {
                if( Notify!=null)	Notify(null,EventArgs.Empty);
                handled = true;
                return IntPtr.Zero;
            }
            handled = false;
            return IntPtr.Zero;
        }

        /// <summary>
        /// 指定されたname値を持つ自分以外のプロセスが起動していなければtrue
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool Check(string name)
        {
            Init(name);
            return m_FirstProcess;
        }

        private void SetWindow(IntPtr wnd)
        {
            if (m_File != IntPtr.Zero)
            {
                IntPtr pData = MapViewOfFileEx(m_File, FILE_MAP_WRITE, 0, 0, 0, IntPtr.Zero);

                if (pData != IntPtr.Zero)
                {
                    try
                    {
                        // Only 4 bytes were reserved, matching this single Int32 write and the
                        // read in DoNotify.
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
        /// 最初のプロセスへメッセージを送る
        /// </summary>
        public void DoNotify()
        {
            IntPtr wnd = IntPtr.Zero;

            if (m_File != IntPtr.Zero)
            {
                IntPtr pData = MapViewOfFileEx(m_File, FILE_MAP_READ, 0, 0, 0, IntPtr.Zero);
                if (pData != IntPtr.Zero)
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

            // Nothing is sent if the first process has not yet stored its window handle.
            if (wnd != IntPtr.Zero)
            {
                SendMessage(wnd,(uint)m_Msg,0,0);
            }
        }

        /// <summary>
        /// Shared instance so Check and DoNotify work on the same mapping.
        /// </summary>
        private static DuplicateChecker g_Default = new DuplicateChecker();
        public static DuplicateChecker Default
        {
            get
            {
                return g_Default;
            }
        }

    }
}
