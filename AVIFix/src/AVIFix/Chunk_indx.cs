/*
 * Chunk whose Write emits the header, then a 24-byte block of the constant 4, the entry count, the
 * chunk id and three zero words, then each entry as a 64-bit offset followed by two 32-bit values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace AVIFix
{
    class Chunk_indx : BaseChunk
    {
        UInt32 m_ChunkId;

        struct SuperIndexEntry
        {
            public UInt64 qwOffset;
            public UInt32 dwSize;
            public UInt32 dwDuration;
        }
        List<SuperIndexEntry> m_EntryList;

        public Chunk_indx(Int64 offset, UInt32 fcc, UInt32 size, UInt32 ChunkId)
            : base(offset, fcc, size)
        {
            m_EntryList = new List<SuperIndexEntry>();
            m_ChunkId = ChunkId;
        }

        public override void Write(BinaryWriter writer)
        {
            writer.BaseStream.Seek(m_Offset, SeekOrigin.Begin);
            writer.Write(m_FCC);
            writer.Write(m_Size);
            writer.Write((UInt32)4);
            writer.Write((UInt32)m_EntryList.Count);
            writer.Write(m_ChunkId);
            writer.Write((UInt32)0);
            writer.Write((UInt32)0);
            writer.Write((UInt32)0);

            for (int i = 0; i < m_EntryList.Count; i++)
            {
                writer.Write(m_EntryList[i].qwOffset);
                writer.Write(m_EntryList[i].dwSize);
                writer.Write(m_EntryList[i].dwDuration);
            }
            writer.Flush();
        }

        public void AddIndexData(UInt64 qwOffset, UInt32 dwSize, UInt32 dwDuration)
        {
            SuperIndexEntry entry = new SuperIndexEntry();
            entry.qwOffset = qwOffset;
            entry.dwSize = dwSize;
            entry.dwDuration = dwDuration;
            m_EntryList.Add(entry);
            // The size is recomputed rather than accumulated: two entries give 2*16+24 = 56. Until
            // the first call the constructor's size stays, even though Write with no entries emits
            // only the 24-byte block.
            m_Size = (UInt32)(m_EntryList.Count * 16 + 24);
        }
    }
}
