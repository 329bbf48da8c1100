/*
 * Helpers that build RIFF/AVI byte images by joining chunks, and that find and patch fields in
 * them. Chunk pads odd bodies and List adds a type tag before its children, so nested calls follow
 * the file's tree. Find walks that tree back, and Put and Get write and read 32-bit fields at the
 * offsets it returns. Values come from BitConverter, so they match RIFF's little-endian layout
 * only on a little-endian machine. Temp gives each caller its own new folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Tests
{
    /// <summary>Builds and reads small RIFF/AVI files for the tests.</summary>
    static class Riff
    {
        /// <summary>
        /// The first character goes to the lowest byte, so the code reads as the text when written
        /// to a file. The string needs at least four characters.
        /// </summary>
        public static uint FCC(string s) { return BitConverter.ToUInt32(Encoding.ASCII.GetBytes(s), 0); }

        public static byte[] Cat(params byte[][] parts) { return parts.SelectMany(p => p).ToArray(); }

        public static byte[] U32(params uint[] values) { return values.SelectMany(BitConverter.GetBytes).ToArray(); }

        public static byte[] Chunk(string fcc, params byte[][] body)
        {
            var data = Cat(body);
            // The size field holds the unpadded length. For example, a 5-byte body gives 8 + 5 + 1
            // pad = 14 bytes with size 5.
            return Cat(Encoding.ASCII.GetBytes(fcc), U32((uint)data.Length), data, new byte[data.Length & 1]);
        }

        public static byte[] List(string kind, string type, params byte[][] children)
        {
            // The list's size counts its 4-byte type tag as well as its children.
            return Chunk(kind, Encoding.ASCII.GetBytes(type), Cat(children));
        }

        /// <summary>A 56-byte AVIStreamHeader.</summary>
        public static byte[] Strh(string type, uint scale, uint rate, uint length, string handler = "\0\0\0\0", uint sampleSize = 0)
        {
            // The fccType and handler take 8 bytes. The 12 values that follow are flags,
            // priority/language, initialFrames, scale, rate, start, length, suggestedBufferSize,
            // quality, sampleSize and two words of rcFrame.
            return Chunk("strh", Encoding.ASCII.GetBytes(type), Encoding.ASCII.GetBytes(handler), U32(0, 0, 0, scale, rate, 0, length, 0, 0, sampleSize, 0, 0));
        }

        /// <summary>A 40-byte BITMAPINFOHEADER as a strf chunk.</summary>
        public static byte[] VideoStrf(int width, int height, string compression, uint clrImportant = 0)
        {
            // The fields are biSize, width, height, planes 1 and 32 bits per pixel packed into one
            // value, compression, four zero fields, and clrImportant.
            return Chunk("strf", U32(40, (uint)width, (uint)height, 1 | (32 << 16), FCC(compression), 0, 0, 0, 0, clrImportant));
        }

        /// <summary>A PCM WAVEFORMATEX (16 bytes) as a strf chunk.</summary>
        public static byte[] PcmStrf(ushort channels, uint rate, ushort bits)
        {
            // For mono 8-bit audio the block align is 1, so the byte rate equals the sample rate.
            ushort align = (ushort)(channels * bits / 8);
            return Chunk("strf", BitConverter.GetBytes((ushort)1), BitConverter.GetBytes(channels), U32(rate, rate * align),
                BitConverter.GetBytes(align), BitConverter.GetBytes(bits));
        }

        /// <summary>A super index for chunkId with room for 'room' entries, listing the given (offset, size, duration).</summary>
        public static byte[] Indx(string chunkId, int room, params (ulong offset, uint size, uint duration)[] entries)
        {
            // The fields are longsPerEntry 4, sub-type and type 0 (an index of indexes), the entry
            // count, the chunk id and three reserved values, which make 24 bytes. Each entry is 16
            // bytes.
            var body = Cat(BitConverter.GetBytes((ushort)4), new byte[] { 0, 0 }, U32((uint)entries.Length, FCC(chunkId), 0, 0, 0));
            var list = entries.SelectMany(e => Cat(BitConverter.GetBytes(e.offset), U32(e.size, e.duration))).ToArray();
            // Unused slots are zero-filled, so room must be at least the number of entries.
            return Chunk("indx", body, list, new byte[16 * (room - entries.Length)]);
        }

        /// <summary>A standard index (ix##) over chunks given by their file offsets (of the header) and sizes.</summary>
        public static byte[] StdIndex(string fcc, string chunkId, params (long offset, uint size)[] chunks)
        {
            long baseOffset = chunks[0].offset;
            // longsPerEntry 2 and type 1 make an index of chunks. The base offset is the first
            // chunk's header, so the list must not be empty.
            var body = Cat(BitConverter.GetBytes((ushort)2), new byte[] { 0, 1 }, U32((uint)chunks.Length, FCC(chunkId)), BitConverter.GetBytes(baseOffset), U32(0));
            // Each entry offset points past its chunk's 8-byte header, relative to the base, so
            // the first entry records 8.
            return Chunk(fcc, body, chunks.SelectMany(c => U32((uint)(c.offset + 8 - baseOffset), c.size)).ToArray());
        }

        public static void Put(byte[] file, long at, uint value) { BitConverter.GetBytes(value).CopyTo(file, at); }

        public static uint Get(byte[] file, long at) { return BitConverter.ToUInt32(file, (int)at); }

        /// <summary>Offsets of every chunk header named fcc, found by walking lists from the file's start.</summary>
        public static List<long> Find(byte[] file, string fcc, long start = 0, long end = -1)
        {
            var found = new List<long>();
            if (end < 0) end = file.Length;
            // Sibling chunks are walked in order; RIFF and LIST bodies are searched from after
            // their 12-byte header, clamped to the parent's end.
            for (long at = start; at + 8 <= end;)
            {
                string id = Encoding.ASCII.GetString(file, (int)at, 4);
                uint size = Get(file, at + 4);
                if (id == fcc) found.Add(at);
                if (id == "RIFF" || id == "LIST")
                    found.AddRange(Find(file, fcc, at + 12, Math.Min(end, at + 8 + size)));
                // Adding size & 1 skips the pad byte after an odd-sized body.
                at += 8 + size + (size & 1);
            }
            return found;
        }

        public static string Temp(string name)
        {
            // Only the folder is created; the returned file path does not exist yet.
            var dir = Path.Combine(Path.GetTempPath(), "suite-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }
    }
}
