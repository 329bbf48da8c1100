/*
 * Runs the AudioStreamSplitter on AVIs built with Riff and checks that each PCM stream is written
 * as a WAVE file holding exactly that stream's bytes. The Avi builder can expose the audio chunks
 * through OpenDML super and standard indexes, through a legacy idx1, or through no index, so the
 * splitter has to find the same data by each route. Split waits on the EndProcess event, for up to
 * 30 seconds, before the output files are checked.
 */
extern alias SplitterApp;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SplitterApp::AudioStreamSplitter;
using Xunit;
using static Tests.Riff;

namespace Tests
{
    public class StreamSplitterTests
    {
        public enum Index { OpenDml, Idx1, None }

        /// <summary>
        /// The sizes add up to 356, the length written in each audio strh. The odd 101 gives a
        /// chunk with a pad byte.
        /// </summary>
        static readonly uint[] Sizes = { 101, 200, 55 };

        static byte[] Pcm(int stream, int chunk)
        {
            // Bytes differ by stream and chunk and wrap modulo 256; for example, stream 1, chunk 2
            // starts at 64.
            return Enumerable.Range(0, (int)Sizes[chunk]).Select(i => (byte)(stream * 50 + chunk * 7 + i)).ToArray();
        }

        /// <summary>
        /// Stream 0 is 8000 Hz and stream 1 is 16000 Hz, both mono 8-bit, so each output must carry
        /// its own format.
        /// </summary>
        static byte[] Strf(int stream) { return PcmStrf(1, (uint)(8000 * (stream + 1)), 8); }

        /// <summary>An AVI with one video stream and the given number of PCM streams, found through the given index.</summary>
        static byte[] Avi(int audioStreams, Index index)
        {
            bool odml = index == Index.OpenDml;
            // Each audio strl gets a super index only in OpenDML mode, and only that mode adds the
            // odml list. The header is measured with zero offsets first, since the offsets do not
            // change its size.
            System.Func<ulong[], byte[]> hdrl = ix => List("LIST", "hdrl", new[] {
                    Chunk("avih", new byte[56]),
                    List("LIST", "strl", Strh("vids", 1, 30, 3), VideoStrf(16, 16, "DIB ")) }
                .Concat(Enumerable.Range(0, audioStreams).Select(s => List("LIST", "strl", Strh("auds", 1, 8000, 356), Strf(s),
                    odml ? Indx("0" + (s + 1) + "wb", 2, (ix[s], 40, 356)) : new byte[0])))
                .Concat(odml ? new[] { List("LIST", "odml", Chunk("dmlh", new byte[4])) } : new byte[0][]).ToArray());
            long moviAt = 12 + hdrl(new ulong[audioStreams]).Length;
            var movi = new MemoryStream();
            var idx1 = new List<byte[]>();
            var chunks = new List<(long, uint)>[audioStreams];
            for (int s = 0; s < audioStreams; s++) chunks[s] = new List<(long, uint)>();
            for (int c = 0; c < Sizes.Length; c++)
            {
                // Each group is one 60-byte video chunk followed by one chunk for each audio
                // stream, 01wb, 02wb and so on.
                var parts = new List<(string id, byte[] data)> { ("00dc", new byte[60]) };
                for (int s = 0; s < audioStreams; s++)
                {
                    // The header offset adds the chunks already placed in this group. For stream 0
                    // in the first group that is moviAt + 12 + 68, after the 60-byte video chunk
                    // and its 8-byte header.
                    chunks[s].Add((moviAt + 12 + movi.Length + parts.Sum(p => Chunk(p.id, p.data).Length), Sizes[c]));
                    parts.Add(("0" + (s + 1) + "wb", Pcm(s, c)));
                }
                foreach (var p in parts)
                {
                    // idx1 offsets count from the "movi" tag, so the first chunk sits at 4. Flag
                    // 0x10 marks a keyframe, and the size is the unpadded data length.
                    idx1.Add(Cat(U32(FCC(p.id), 0x10, (uint)(4 + movi.Length), (uint)p.data.Length)));
                    var bytes = Chunk(p.id, p.data);
                    movi.Write(bytes, 0, bytes.Length);
                }
            }
            var ixAt = new ulong[audioStreams];
            if (odml)
                for (int s = 0; s < audioStreams; s++)
                {
                    // The standard indexes go after all the data chunks, still inside movi, at the
                    // offsets that hdrl(ixAt) writes into the super indexes.
                    ixAt[s] = (ulong)(moviAt + 12 + movi.Length);
                    var ix = StdIndex("ix0" + (s + 1), "0" + (s + 1) + "wb", chunks[s].ToArray());
                    movi.Write(ix, 0, ix.Length);
                }
            // Only Idx1 mode adds an idx1 chunk; in None mode the splitter has only the movi
            // chunks to walk.
            return List("RIFF", "AVI ", hdrl(ixAt), List("LIST", "movi", movi.ToArray()),
                index == Index.Idx1 ? Chunk("idx1", Cat(idx1.ToArray())) : new byte[0]);
        }

        static void Split(params string[] files)
        {
            var done = new ManualResetEvent(false);
            var splitter = new StreamSplitter();
            splitter.Init(files);
            // The handler is attached before Start, so the end signal cannot be missed.
            splitter.EndProcess += () => done.Set();
            splitter.Start();
            Assert.True(done.WaitOne(30000));
        }

        static string WaveName(string avi, string suffix)
        {
            return Path.GetDirectoryName(avi) + "\\" + Path.GetFileNameWithoutExtension(avi) + suffix + ".wav";
        }

        static void CheckWave(string wave, int stream)
        {
            var pcm = Cat(Enumerable.Range(0, Sizes.Length).Select(c => Pcm(stream, c)).ToArray());
            // With 356 PCM bytes the RIFF size is 4 + 24 + 8 + 356 = 392. Skip(4) keeps the strf
            // size field and its 16-byte body as the fmt chunk.
            var expected = Cat(Encoding("RIFF"), U32((uint)(4 + 8 + 16 + 8 + pcm.Length)), Encoding("WAVE"), Encoding("fmt "), Strf(stream).Skip(4).ToArray(), Encoding("data"), U32((uint)pcm.Length), pcm);
            Assert.Equal(expected, File.ReadAllBytes(wave));
        }

        static byte[] Encoding(string fcc) { return System.Text.Encoding.ASCII.GetBytes(fcc); }

        [Theory]
        [InlineData(Index.OpenDml)]
        [InlineData(Index.Idx1)]
        [InlineData(Index.None)]
        public void EachAudioStreamBecomesAWaveFile(Index index)
        {
            var avi = Temp("movie.avi");
            File.WriteAllBytes(avi, Avi(2, index));

            Split(avi);

            // With two audio streams, each file name gets " st" plus the stream number.
            CheckWave(WaveName(avi, " st0"), 0);
            CheckWave(WaveName(avi, " st1"), 1);
        }

        [Fact]
        public void OneAudioStreamGetsThePlainNameAndAFileThatIsNoAviIsSkipped()
        {
            var bad = Temp("notes.avi");
            File.WriteAllText(bad, "This is not an AVI file at all.");
            var avi = Path.Combine(Path.GetDirectoryName(bad), "clip.avi");
            File.WriteAllBytes(avi, Avi(1, Index.Idx1));

            Split(bad, avi);

            // The file that is no AVI is skipped without stopping the next file, and no wave file
            // is written for it.
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(Path.GetDirectoryName(bad)), "*notes*.wav"));
            // A single audio stream gets the AVI's plain name with no suffix.
            CheckWave(WaveName(avi, ""), 0);
        }
    }
}
