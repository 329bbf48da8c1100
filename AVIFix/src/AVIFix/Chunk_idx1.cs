/*
 * Chunk that collects 16-byte entries and writes them after its header in the order they were
 * added.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AVIFix
{
    class Chunk_idx1 : BaseChunk
    {
        public Chunk_idx1(Int64 offset, UInt32 fcc, UInt32 size) : base(offset, fcc, size)
        {
            m_List = new List<OldIndexEntry>();
        }

        List<OldIndexEntry> m_List;

        public override void Write(BinaryWriter writer)
        {
            writer.BaseStream.Seek(m_Offset, SeekOrigin.Begin);
            writer.Write(m_FCC);
            writer.Write(m_Size);

            for (int i = 0; i < m_List.Count; i++)
            {
                writer.Write(m_List[i].dwChunkId);
                writer.Write(m_List[i].dwFlags);
                writer.Write(m_List[i].dwOffset);
                writer.Write(m_List[i].dwSize);
            }
            writer.Flush();
        }

        public void Add(UInt32 dwChunkId, UInt32 dwFlags, UInt32 dwOffset, UInt32 dwSize)
        {
            OldIndexEntry entry = new OldIndexEntry();
            entry.dwChunkId = dwChunkId;
            entry.dwFlags = dwFlags;
            entry.dwOffset = dwOffset;
            entry.dwSize = dwSize;
            m_List.Add(entry);
            // The size grows from the constructor's value, so a chunk built with size 0 and given
            // three entries records 48; a non-zero start value stays included.
            m_Size += 16;
        }
    }
}
