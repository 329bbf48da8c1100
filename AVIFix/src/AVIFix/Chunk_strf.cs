/*
 * Chunk that behaves exactly as a BinaryChunk, adding no members of its own.
 */
using System;

namespace AVIFix
{
    class Chunk_strf : BinaryChunk
    {
        public Chunk_strf(Int64 offset, UInt32 fcc, UInt32 size, Byte[] image, Int32 image_offset, Int32 image_size)
            : base(offset, fcc, size, image, image_offset, image_size)
        {
        }
    }
}
