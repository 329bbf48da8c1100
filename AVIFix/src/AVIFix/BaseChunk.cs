/*
 * Base of the chunk tree, holding a code, a file offset and a payload size; its Write emits
 * nothing, so a chunk of this exact type leaves its bytes in the file as they are.
 */
using System;
using System.Text;
using System.IO;

namespace AVIFix
{
    class BaseChunk
    {
        protected UInt32 m_FCC;
        protected Int64 m_Offset;
        protected UInt32 m_Size;

        public UInt32 FCC { get { return m_FCC; } }
        public Int64 Offset { get { return m_Offset; } }
        public UInt32 Size { get { return m_Size; } }

        public BaseChunk(Int64 offset, UInt32 fcc, UInt32 size)
        {
            m_Offset = offset;
            m_FCC = fcc;
            m_Size = size;
        }

        public virtual void Write(BinaryWriter writer)
        {
        }

        /// <summary>
        /// Places the chunk at offset and advances past an 8-byte header and the padded payload:
        /// offset 100 with size 5 moves to 114.
        /// </summary>
        public virtual void CalcOffset(ref Int64 offset)
        {
            m_Offset = offset;
            offset += Round2(m_Size) + 8;
        }

        public override string ToString()
        {
            Byte[] fcc = BitConverter.GetBytes(m_FCC);
            return string.Format("{0} {1}", Encoding.ASCII.GetString(fcc), m_Size);
        }

        public static UInt32 Round2(UInt32 n)
        {
            if ((n & 1) != 0)
                return n + 1;
            else
                return n;
        }

    }
}
