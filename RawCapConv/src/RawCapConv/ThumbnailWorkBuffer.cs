/*
 * Holds one unmanaged pixel buffer for a 24- or 32-bit frame. It is reallocated only when Init
 * gets a different width, height or depth, so frames of one size reuse the same memory until
 * Cleanup or Dispose frees it.
 */
using System;
using System.Runtime.InteropServices;

namespace RawCapConv
{
    public class ThumbnailWorkBuffer : IDisposable
    {
        private IntPtr m_Buffer;
        private int m_Width;
        private int m_Height;
        private int m_Bits;
        private int m_Stride;

        public IntPtr Buffer
        {
            get { return m_Buffer; }
        }

        public int Width
        {
            get { return m_Width; }
        }

        public int Height
        {
            get { return m_Height; }
        }

        public int Bits
        {
            get { return m_Bits; }
        }

        public int Stride
        {
            get { return m_Stride; }
        }

        public void Init(int w, int h, int bits)
        {
            if (m_Width != w || m_Height != h || m_Bits != bits)
            {
                Cleanup();
                switch (bits)
                {
                    case 24:
                        // 24-bit rows are padded to a multiple of four bytes: width 101 gives 303
                        // bytes, rounded up to 304. 32-bit rows are always aligned already.
                        m_Stride = ((w * 3) + 3) & ~3;
                        break;
                    case 32:
                        m_Stride = w * 4;
                        break;
                    default:
                        // Cleanup has already run, so on an unsupported depth the old buffer is
                        // freed and the sizes are zero.
                        throw new ApplicationException();
                }
                m_Buffer = Marshal.AllocCoTaskMem(m_Stride * h);
                m_Width = w;
                m_Height = h;
                m_Bits = bits;
            }
        }

        public void Cleanup()
        {
            // Zeroing the sizes makes the next Init allocate again, even with the same arguments.
            m_Width = 0;
            m_Height = 0;
            m_Bits = 0;
            if (m_Buffer != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(m_Buffer);
                m_Buffer = IntPtr.Zero;
            }
        }

        public void Dispose()
        {
            Cleanup();
        }
    }
}
