using System;
using System.Text;


namespace AVIFix
{
    /// <summary>
    /// Stream header; Scale and Rate are read straight from the image at the offsets noted above.
    /// </summary>
    class Chunk_strh : BinaryChunk
    {
         /*
            typedef struct {
            FOURCC  fccType;
            FOURCC  fccHandler; 
            DWORD   dwFlags; 
            WORD    wPriority; 
            WORD    wLanguage; 
            DWORD   dwInitialFrames; 
            DWORD   dwScale;        20~24
            DWORD   dwRate;         24~28   
            DWORD   dwStart; 
            DWORD   dwLength;       32~36
            DWORD   dwSuggestedBufferSize; 
            DWORD   dwQuality; 
            DWORD   dwSampleSize; 
            } AVIStreamHeader;

     */


        public UInt32 Scale
        {
            get
            {
                // Frames per second is Rate divided by Scale, e.g. 30000 / 1001 is about 29.97.
                return BitConverter.ToUInt32(m_Image, m_ImageOffset + 20);
            }
        }

        public UInt32 Rate
        {
            get
            {
                return BitConverter.ToUInt32(m_Image, m_ImageOffset + 24);
            }
        }

        public Chunk_strh(Int64 offset, UInt32 fcc, UInt32 size, Byte[] image, Int32 image_offset, Int32 image_size)
            : base(offset, fcc, size, image, image_offset, image_size)
        {
        }

        public void SetLength(UInt32 len)
        {
            Byte[] bytes = BitConverter.GetBytes(len);
            // dwLength at byte 32 is overwritten in place, little-endian.
            Array.Copy(bytes, 0, m_Image, m_ImageOffset + 32, bytes.Length);
        }



    }
}
