/*
 * Wraps a named shared-memory block backed by the system paging file. Init creates it or opens an
 * existing one of the same name and maps a view, GetBuffer hands out the view's address, and
 * GetAlreadyExists tells whether another holder created it first. Cleanup, also run by Dispose,
 * unmaps the view and closes the handle, and can be called more than once.
 */
using System;
using System.Runtime.InteropServices;

namespace System.Windows.API
{
    class MMFile : IDisposable
    {
        private const string Kernel32Lib = "kernel32.dll";
        private const uint PAGE_READWRITE = 0x04;
        private const uint SEC_COMMIT = 0x08000000;
        private const int ERROR_ALREADY_EXISTS = 183;

        private const UInt32 SECTION_QUERY = 0x0001;
        private const UInt32 SECTION_MAP_WRITE = 0x0002;
        private const UInt32 SECTION_MAP_READ = 0x0004;
        private const UInt32 SECTION_MAP_EXECUTE = 0x0008;
        private const UInt32 SECTION_EXTEND_SIZE = 0x0010;

        private const UInt32 STANDARD_RIGHTS_REQUIRED = 0x000F0000;

        private const uint SECTION_ALL_ACCESS =
            SECTION_QUERY |
            SECTION_MAP_WRITE |
            SECTION_MAP_READ |
            SECTION_MAP_EXECUTE |
            SECTION_EXTEND_SIZE |
            STANDARD_RIGHTS_REQUIRED;

        private const UInt32 FILE_MAP_ALL_ACCESS = SECTION_ALL_ACCESS;

        /// <summary>
        /// Handle of the mapping object; zero until Init succeeds and again after Cleanup.
        /// </summary>
        private IntPtr m_File;
        /// <summary>
        /// Start of the mapped view, valid only between a successful Init and Cleanup.
        /// </summary>
        private IntPtr m_Buffer;
        
        private bool m_AlreadyExists = false;

        [DllImport(Kernel32Lib)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport(Kernel32Lib, CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr CreateFileMapping(IntPtr hFile, IntPtr lpFileMappingAttributes, uint flProtect, uint dwMaximumSizeHigh, uint dwMaximumSizeLow, string lpName);

        [DllImport(Kernel32Lib)]
        private static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject,uint dwDesiredAccess, uint dwFileOffsetHigh, uint dwFileOffsetLow, uint dwNumberOfBytesToMap);

        [DllImport(Kernel32Lib)]
        private static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);

        IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        public MMFile()
        {
        }

        public bool Init( UInt32 size,string name)
        {
            // -1を使うとPageFileを利用する  名前が既存なら既存を取る

            m_File = CreateFileMapping(INVALID_HANDLE_VALUE, IntPtr.Zero, PAGE_READWRITE | SEC_COMMIT, 0, size, name);
            // The marshaler saves the last error right after the call, before the runtime can
            // overwrite it.
            int err = Marshal.GetLastWin32Error();

            // Nothing is open on this path; if MapViewOfFile fails below, m_File stays open until
            // Cleanup.
            if (m_File == IntPtr.Zero)
            {
                return false;
            }

            // Lets the caller tell whether to initialise the memory or expect contents written by
            // another holder.
            m_AlreadyExists = (err == ERROR_ALREADY_EXISTS);

            // Offsets and byte count of zero map the whole object from its start.
            m_Buffer = MapViewOfFile(m_File,  
                SECTION_ALL_ACCESS,

                0, 0, 0);

            if (m_Buffer == IntPtr.Zero)
            {
                return false;
            }
            return true;

        }

        public void Cleanup()
        {
            if (m_Buffer != IntPtr.Zero)
            {
                UnmapViewOfFile(m_Buffer);
                m_Buffer = IntPtr.Zero;
            }

            if (m_File != IntPtr.Zero)
            {
                CloseHandle(m_File);
                m_File = IntPtr.Zero;
            }
        }

        public IntPtr GetBuffer()
        {
            return m_Buffer;
        }

        public bool GetAlreadyExists()
        {
            return m_AlreadyExists;
        }

        #region IDisposable メンバ

        public void Dispose()
        {
            Cleanup();
        }

        #endregion
    }
}
