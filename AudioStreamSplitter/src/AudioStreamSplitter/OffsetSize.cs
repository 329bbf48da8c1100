/*
 * File position and byte count of one block of audio data to copy.
 */
using System;

namespace AudioStreamSplitter
{
    class OffsetSize
    {
        public Int64 Offset;
        public UInt32 Size;
    }
}
