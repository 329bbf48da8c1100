/*
 * Chunk that records a sample offset and size alongside its header fields; it inherits the empty
 * Write, so writing the tree leaves its bytes untouched.
 */
using System;

namespace AVIFix
{
    class DataChunk : BaseChunk
    {
        private Int64 m_SampleOffset;
        private UInt32 m_SampleSize;

        public Int64 SampleOffset { get { return m_SampleOffset; } }
        public UInt32 SampleSize { get { return m_SampleSize; } }

        public DataChunk(Int64 offset, UInt32 fcc, UInt32 size, Int64 sample_offset, UInt32 Sample_Size)
            : base(offset, fcc, size)
        {
            m_SampleOffset = sample_offset;
            m_SampleSize = Sample_Size;
        }
    }
}
