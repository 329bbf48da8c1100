/*
 * One super-index entry: where a standard index chunk starts, its size and its duration.
 */
using System;

namespace AudioStreamSplitter
{
    class AVISUPERINDEX
    {
        public Int64 qwOffset;
        public UInt32 dwSize;
        public UInt32 dwDuration;
    }
}
