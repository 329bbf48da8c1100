/*
 * Maps a RIFF file into a tree of chunks. Items holds the top-level chunks; every RIFF and LIST
 * becomes a ListChunk with its children, except that a movi list's children are not walked. A
 * chunk that runs past the end of the file ends the walk.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AudioStreamSplitter
{
    class AVIReader
    {
        private List<Chunk> m_Items = new List<Chunk>();
        public List<Chunk> Items { get { return m_Items; } }

        /// <summary>
        /// Starts from an empty list, so one reader can serve every file.
        /// </summary>
        public void Load(Stream stream)
        {
            m_Items.Clear();
            Walk(new BinaryReader(stream), 0, stream.Length, m_Items);
        }

        /// <summary>
        /// Reads the chunks between start and end into items; returns false once a chunk runs past
        /// the end of the file.
        /// </summary>
        private static bool Walk(BinaryReader reader, Int64 start, Int64 end, List<Chunk> items)
        {
            Int64 length = reader.BaseStream.Length;
            while (start + 8 <= end)
            {
                reader.BaseStream.Seek(start, SeekOrigin.Begin);
                UInt32 fourcc = reader.ReadUInt32();
                UInt32 size = reader.ReadUInt32();
                if (start + 8 + size > length)
                {
                    return false;
                }
                if ((fourcc == FOURCC.RIFF || fourcc == FOURCC.LIST) && size >= 4)
                {
                    ListChunk list = new ListChunk(start, fourcc, size, reader.ReadUInt32());
                    items.Add(list);
                    if (list.SubFourCC != FOURCC.movi && !Walk(reader, start + 12, start + 8 + size, list.Items))
                    {
                        return false;
                    }
                }
                else
                {
                    items.Add(new Chunk(start, fourcc, size));
                }
                start += 8 + size + (size & 1);
            }
            return true;
        }
    }
}
