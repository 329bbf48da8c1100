/*
 * Chunk whose payload is a slice of a byte array held by reference, so subclasses patching that
 * array change what Write emits; Write seeks to the chunk's offset and writes the code, size and
 * slice.
 */
using System;
using System.IO;

namespace AVIFix
{
    class BinaryChunk : BaseChunk
    {
        protected Byte[] m_Image;
        protected Int32 m_ImageOffset;
        protected Int32 m_ImageSize;

        public BinaryChunk(Int64 offset, UInt32 fcc, UInt32 size, Byte[] image, Int32 image_offset, Int32 image_size)
            : base(offset, fcc, size)
        {
            m_Image = image;
            m_ImageOffset = image_offset;
            m_ImageSize = image_size;
            // The size argument is overridden by the slice length, which is what Write records.
            m_Size = (UInt32)image_size;
        }

        public override void Write(BinaryWriter writer)
        {
            writer.BaseStream.Seek(m_Offset, SeekOrigin.Begin);
            writer.Write(m_FCC);
            writer.Write(m_Size);
            writer.Write(m_Image, m_ImageOffset, m_ImageSize);
            writer.Flush();
        }

        public void SetImage(Byte[] image, Int32 image_offset, Int32 image_size)
        {
            m_Image = image;
            m_ImageOffset = image_offset;
            m_ImageSize = image_size;
            m_Size = (UInt32)image_size;
        }
    }
}
