using System;
using System.Text;

namespace AVIFix
{
    /// <summary>
    /// Main AVI header; setters patch the shared image in place by byte offset.
    /// </summary>
    class Chunk_avih : BinaryChunk
    {
        public Chunk_avih(Int64 offset, UInt32 fcc, UInt32 size, Byte[] image, Int32 image_offset, Int32 image_size)
            : base(offset, fcc, size, image, image_offset, image_size)
        {
        }
        /*
               typedef struct {
                     DWORD   dwMicroSecPerFrame; 
                     DWORD   dwMaxBytesPerSec; 
                     DWORD   dwPaddingGranularity; 
                     DWORD   dwFlags; 
                     DWORD   dwTotalFrames; 
                     DWORD   dwInitialFrames; 
                     DWORD   dwStreams; 
                     DWORD   dwSuggestedBufferSize; 
                     DWORD   dwWidth; 
                     DWORD   dwHeight; 
                     DWORD   dwReserved[4]; 
                } MainAVIHeader;
    
         */

        public void SetStreamCount(UInt32 cnt)
        {
            // dwStreams sits at byte 24, after six DWORDs.
            Byte[] bytes = BitConverter.GetBytes(cnt);
            Array.Copy(bytes, 0, m_Image, m_ImageOffset+24, bytes.Length);
        }

        public void SetLength(UInt32 len)
        {
            Byte[] bytes = BitConverter.GetBytes(len);
            // dwTotalFrames sits at byte 16.
            Array.Copy(bytes, 0, m_Image, m_ImageOffset+16, bytes.Length);
        }
        
    }
}
