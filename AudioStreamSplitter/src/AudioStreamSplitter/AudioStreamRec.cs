/*
 * One audio stream: its number among all streams, plus its strh, strf and optional indx chunks.
 */
namespace AudioStreamSplitter
{
    class AudioStreamRec
    {
        public int StreamNum;
        public Chunk HeaderChunk;
        public Chunk FormatChunk;
        public Chunk IndexChunk;
    }
}
