/*
 * Writes the header and one 32-bit value from SetLength; SetLength leaves the size unchanged, so
 * any bytes the size covers past that value keep their file contents.
 */
using System;
using System.IO;

namespace AVIFix
{
    class Chunk_dmlh : BaseChunk
    {
        UInt32 m_Length;

        public Chunk_dmlh(Int64 offset, UInt32 fcc, UInt32 size) : base(offset, fcc, size)
        {
        }

        public override void Write(BinaryWriter writer)
        {
            writer.BaseStream.Seek(m_Offset, SeekOrigin.Begin);
            writer.Write(m_FCC);
            writer.Write(m_Size);
            writer.Write(m_Length);
            writer.Flush();
        }

        public void SetLength(UInt32 len)
        {
            m_Length = len;
        }

    }
}
