/*
 * Describe a RIFF file as a tree of chunks. A Chunk records where its header starts, its FourCC
 * and its length. A ListChunk adds the sub-FourCC and its child chunks. StreamSplitter reads chunk
 * data at Offset + 8 and treats a list's Length as including its sub-FourCC.
 */
using System;
using System.Collections.Generic;

namespace AudioStreamSplitter
{
    class Chunk
    {
        private Int64 m_Offset;
        private UInt32 m_FourCC;
        private UInt32 m_Length;
        public Int64 Offset { get { return m_Offset; } }
        public UInt32 FourCC { get { return m_FourCC; } }
        public UInt32 Length { get { return m_Length; } }
        public Chunk(Int64 Offset, UInt32 FourCC, UInt32 Length)
        {
            m_Offset = Offset;
            m_FourCC = FourCC;
            m_Length = Length;
        }
    }

    class ListChunk : Chunk
    {
        private UInt32 m_SubFourCC;
        private List<Chunk> m_Items = new List<Chunk>();
        public List<Chunk> Items { get { return m_Items; } }
        public UInt32 SubFourCC { get { return m_SubFourCC; } }
        public ListChunk(Int64 Offset, UInt32 FourCC, UInt32 Length, UInt32 SubFourCC) : base(Offset, FourCC, Length) 
        {
            m_SubFourCC = SubFourCC;
        }
    }
}
