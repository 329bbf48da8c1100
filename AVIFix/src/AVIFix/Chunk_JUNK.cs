using System;
using System.IO;

namespace AVIFix
{
    class Chunk_JUNK : BaseChunk
    {
        public Chunk_JUNK(Int64 offset, UInt32 fcc, UInt32 size) : base(offset, fcc, size) 
        {
        }

        public override void Write(BinaryWriter writer)
        {
            writer.BaseStream.Seek(m_Offset, SeekOrigin.Begin);
            writer.Write(m_FCC);
            writer.Write(m_Size);

            //JUNKは、データの整合性のための穴埋めなので穴埋めするだけ
            byte[] buf = new byte[(int)m_Size];
#if DEBUG
            for(int i=0; i<(int)m_Size; i++)
                buf[i] = (byte)i;
#endif
            writer.Write(buf, 0, (int)m_Size);

            writer.Flush();
        }

        public void SetSize(UInt32 size)
        {
            m_Size = size;
        }
    }
}
