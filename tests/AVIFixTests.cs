/*
 * Tests AVIFixer on small AVI files built in memory with the Riff helpers. BrokenAvi writes a
 * recording with zero counts, no indexes and stale sizes, and it records where each chunk lies.
 * Each test runs the fixer through Repair, then reads header words back by byte offset and checks
 * the counts and indexes against those recorded positions. Repair always calls Start, then Cancel
 * if asked, then Fin and Dispose, and takes its result from CompleteProcess.
 */
extern alias AVIFixApp;
using System.IO;
using System.Linq;
using AVIFixApp::AVIFix;
using Xunit;
using static Tests.Riff;

namespace Tests
{
    public class AVIFixTests
    {
        /// <summary>
        /// An OpenDML AVI left as a stopped recording leaves it: zero lengths in avih, strh, dmlh and
        /// indx, no idx1 or ix## chunks, RIFF and movi sizes as they were at the start.
        /// </summary>
        class BrokenAvi
        {
            /// <summary>
            /// The whole RIFF image, ready to write to disk.
            /// </summary>
            public byte[] File;
            /// <summary>
            /// File offset of the movi LIST header; the first chunk in movi starts 12 bytes after
            /// it.
            /// </summary>
            public long MoviAt;
            /// <summary>
            /// For each chunk in write order: the file offset of its 8-byte header, not of its
            /// data, and its payload size.
            /// </summary>
            public (long offset, uint size)[] Video, Audio;

            /// <summary>Without openDml, a plain AVI: no indx in the stream lists and no odml list.</summary>
            public BrokenAvi(int frames, bool openDml = true)
            {
                var none = new byte[0];
                // In avih the total frames (word 4) and the stream count (word 6) are zero; the
                // first test expects them repaired to 5 and 2.
                var hdrl = List("LIST", "hdrl",
                    Chunk("avih", U32(33333, 0, 0, 0x10, 0, 0, 0, 0, 64, 48, 0, 0, 0, 0)),
                    List("LIST", "strl", Strh("vids", 1, 30, 0), VideoStrf(64, 48, "DIB "), openDml ? Indx("00dc", 4) : none),
                    List("LIST", "strl", Strh("auds", 4, 176400, 0, sampleSize: 4), PcmStrf(2, 44100, 16), openDml ? Indx("01wb", 4) : none),
                    openDml ? List("LIST", "odml", Chunk("dmlh", new byte[248])) : none);
                var junk = Chunk("JUNK", new byte[64]);
                // The 12-byte RIFF header comes first, then hdrl and JUNK.
                MoviAt = 12 + hdrl.Length + junk.Length;
                var video = new System.Collections.Generic.List<(long, uint)>();
                var audio = new System.Collections.Generic.List<(long, uint)>();
                var data = new MemoryStream();
                for (int i = 0; i < frames; i++)
                {
                    // Video payloads alternate between 100 and 101 bytes, and an audio chunk
                    // follows every even frame, so 5 frames give 5 video chunks and 3 audio
                    // chunks.
                    uint vsize = (uint)(100 + (i & 1));
                    video.Add((MoviAt + 12 + data.Length, vsize));
                    var frame = Chunk("00dc", Enumerable.Repeat((byte)(i + 1), (int)vsize).ToArray());
                    data.Write(frame, 0, frame.Length);
                    if (i % 2 == 0)
                    {
                        audio.Add((MoviAt + 12 + data.Length, 400));
                        var sound = Chunk("01wb", Enumerable.Repeat((byte)0x80, 400).ToArray());
                        data.Write(sound, 0, sound.Length);
                    }
                }
                Video = video.ToArray();
                Audio = audio.ToArray();
                File = List("RIFF", "AVI ", hdrl, junk, List("LIST", "movi", data.ToArray()));
                // The RIFF size covers only "AVI ", hdrl, JUNK and the 12-byte movi header, as if
                // nothing had been recorded; the next Put sets the movi size to 4, just its "movi"
                // fourcc.
                Put(File, 4, (uint)(4 + hdrl.Length + junk.Length + 12));
                Put(File, MoviAt + 4, 4);
            }
        }

        /// <summary>
        /// Asserts that Start accepted the job and that CompleteProcess fired before Fin and
        /// Dispose returned, then returns the value it reported.
        /// </summary>
        static bool Repair(string src, string dest, bool overwrite, bool cancel = false, AVIFixer fixer = null)
        {
            bool? result = null;
            fixer = fixer ?? new AVIFixer();
            fixer.CompleteProcess += ok => result = ok;
            Assert.True(fixer.Start(src, dest, overwrite));
            if (cancel)
                fixer.Cancel();
            fixer.Fin();
            fixer.Dispose();
            Assert.NotNull(result);
            return result.Value;
        }

        /// <summary>
        /// The indx must have one entry in use (+12), whose qwOffset at +32 points to the ix##
        /// chunk. In that chunk the count is at +12, the base offset at +20, and 8-byte entries of
        /// relative offset and size start at +32. Offsets point past the 8-byte chunk header, hence
        /// the +8.
        /// </summary>
        static void CheckStdIndex(byte[] file, long indxAt, string ix, (long offset, uint size)[] chunks)
        {
            Assert.Equal(1u, Get(file, indxAt + 12));
            long ixAt = (long)System.BitConverter.ToUInt64(file, (int)indxAt + 32);
            Assert.Equal(FCC(ix), Get(file, ixAt));
            Assert.Equal((uint)chunks.Length, Get(file, ixAt + 12));
            long baseOffset = (long)System.BitConverter.ToUInt64(file, (int)ixAt + 20);
            for (int i = 0; i < chunks.Length; i++)
            {
                Assert.Equal(chunks[i].offset + 8, baseOffset + Get(file, ixAt + 32 + 8 * i));
                Assert.Equal(chunks[i].size, Get(file, ixAt + 36 + 8 * i));
            }
        }

        [Fact]
        public void RepairsAStoppedRecordingIntoARepairedCopy()
        {
            var avi = new BrokenAvi(5);
            var src = Temp("movie.avi");
            File.WriteAllBytes(src, avi.File);
            var dest = AVIFixer.GetDestFileName(src);

            Assert.True(Repair(src, dest, false));

            Assert.Equal(avi.File, File.ReadAllBytes(src));
            var file = File.ReadAllBytes(dest);
            // The RIFF size must equal the file length less the 8-byte header.
            Assert.Equal(file.Length, (long)Get(file, 4) + 8);
            long avih = Find(file, "avih")[0];
            // The +8 skips the chunk header; words at +16 and +24 are the total frames and the
            // stream count.
            Assert.Equal(5u, Get(file, avih + 8 + 16));
            Assert.Equal(2u, Get(file, avih + 8 + 24));
            var strh = Find(file, "strh");
            Assert.Equal(5u, Get(file, strh[0] + 8 + 32));
            // The strh length at +32 is 5 frames for video, and 3 chunks × 400 bytes / sample size
            // 4 = 300 for audio.
            Assert.Equal(3u * 400 / 4, Get(file, strh[1] + 8 + 32));
            Assert.Equal(5u, Get(file, Find(file, "dmlh")[0] + 8));

            var idx1 = Find(file, "idx1").Single();
            // Both streams merged in file order, the order idx1 must list them in.
            var all = avi.Video.Select(v => ("00dc", v)).Concat(avi.Audio.Select(a => ("01wb", a))).OrderBy(c => c.Item2.offset).ToArray();
            Assert.Equal((uint)all.Length * 16, Get(file, idx1 + 4));
            for (int i = 0; i < all.Length; i++)
            {
                Assert.Equal(FCC(all[i].Item1), Get(file, idx1 + 8 + 16 * i));
                // idx1 offsets count from the "movi" fourcc at MoviAt + 8, so a chunk at MoviAt +
                // 12 has offset 4.
                Assert.Equal((uint)(all[i].Item2.offset - avi.MoviAt - 8), Get(file, idx1 + 16 + 16 * i));
                Assert.Equal(all[i].Item2.size, Get(file, idx1 + 20 + 16 * i));
            }
            // 109 bytes are the 8-byte header and 100-byte payload of frame 4 plus the first byte
            // of the audio chunk after it: movi data keeps its place in the copy.
            Assert.Equal(avi.File.Skip((int)avi.Video[4].offset).Take(109), file.Skip((int)avi.Video[4].offset).Take(109));

            var indx = Find(file, "indx");
            // The first indx belongs to the video stream.
            Assert.Equal(FCC("00dc"), Get(file, indx[0] + 16));
            CheckStdIndex(file, indx[0], "ix00", avi.Video);
            CheckStdIndex(file, indx[1], "ix01", avi.Audio);
        }

        [Fact]
        public void OverwriteRepairsTheFileInPlaceLikeTheCopy()
        {
            var avi = new BrokenAvi(4);
            var src = Temp("movie.avi");
            File.WriteAllBytes(src, avi.File);
            var inPlace = Path.Combine(Path.GetDirectoryName(src), "copy.avi");
            File.WriteAllBytes(inPlace, avi.File);

            Assert.True(Repair(src, AVIFixer.GetDestFileName(src), false));
            // A null destination with overwrite repairs the source file itself.
            Assert.True(Repair(inPlace, null, true));

            Assert.Equal(File.ReadAllBytes(AVIFixer.GetDestFileName(src)), File.ReadAllBytes(inPlace));
        }

        [Fact]
        public void CancelReportsFailureAndTheSameFixerRepairsAgain()
        {
            var src = Temp("long.avi");
            // A long file gives the cancelled run work to stop; the second Repair checks that the
            // same fixer still works after a cancel.
            File.WriteAllBytes(src, new BrokenAvi(20000).File);
            var fixer = new AVIFixer();

            Assert.False(Repair(src, AVIFixer.GetDestFileName(src), false, cancel: true, fixer: fixer));
            Assert.True(Repair(src, AVIFixer.GetDestFileName(src), false, fixer: fixer));
        }

        [Fact]
        public void AWriteErrorReportsFailure()
        {
            var src = Temp("movie.avi");
            File.WriteAllBytes(src, new BrokenAvi(100).File);

            // On Linux writes to /dev/full fail for lack of space, so the repair must report false
            // through CompleteProcess.
            Assert.False(Repair(src, "/dev/full", false));
        }

        [Fact]
        public void RepairsAPlainAviWithoutOpenDmlIndexes()
        {
            var avi = new BrokenAvi(3, openDml: false);
            var src = Temp("plain.avi");
            File.WriteAllBytes(src, avi.File);

            Assert.True(Repair(src, null, true));

            var file = File.ReadAllBytes(src);
            Assert.Equal(file.Length, (long)Get(file, 4) + 8);
            Assert.Equal(3u, Get(file, Find(file, "avih")[0] + 8 + 16));
            // 3 video and 2 audio chunks make 5 idx1 entries of 16 bytes.
            Assert.Equal(5u * 16, Get(file, Find(file, "idx1").Single() + 4));
            Assert.Empty(Find(file, "ix00"));
        }

        /// <summary>
        /// The first RIFF has room for the video's ix00 but not for the audio's ix01 after it, so the
        /// ix01 goes into a new AVIX segment. The 1 GiB file is sparse: only headers are written.
        /// </summary>
        [Fact]
        public void AnIndexThatNoLongerFitsTheFirstRiffStartsAnAvixSegment()
        {
            const long limit = 1L << 30;
            var head = new BrokenAvi(0).File;
            // With no frames the file ends with the empty movi LIST header, so its 12 bytes are
            // the last of head.
            long moviAt = head.Length - 12;
            // idx1 (8 + 5 * 16) and the one-entry ix00 (40) leave 16 bytes: less than an ix01 header.
            long fileLength = limit - 88 - 40 - 16;
            // Four audio chunks of 8 + 400 bytes end exactly at fileLength.
            long audioAt = fileLength - 4 * 408;
            var src = Temp("big.avi");
            using (var stream = new FileStream(src, FileMode.Create))
            {
                stream.Write(head, 0, head.Length);
                var video = Chunk("00dc");
                // The one video chunk runs from its header at moviAt + 12 up to audioAt, so the
                // Seek skips its payload and only headers are written.
                Put(video, 4, (uint)(audioAt - moviAt - 12 - 8));
                stream.Write(video, 0, video.Length);
                stream.Seek(audioAt, SeekOrigin.Begin);
                for (int i = 0; i < 4; i++)
                {
                    var sound = Chunk("01wb", new byte[400]);
                    stream.Write(sound, 0, sound.Length);
                }
            }
            try
            {
                Assert.True(Repair(src, null, true));

                var word = new byte[12];
                using (var stream = new FileStream(src, FileMode.Open, FileAccess.Read))
                {
                    stream.Seek(4, SeekOrigin.Begin);
                    stream.Read(word, 0, 4);
                    // The first RIFF ends at its size plus 8; the next 12 bytes must be a RIFF
                    // header with form type AVIX at +8.
                    long riffEnd = Get(word, 0) + 8;
                    Assert.True(riffEnd <= limit);
                    stream.Seek(riffEnd, SeekOrigin.Begin);
                    stream.Read(word, 0, 12);
                }
                Assert.Equal(FCC("RIFF"), Get(word, 0));
                Assert.Equal(FCC("AVIX"), Get(word, 8));
            }
            finally
            {
                // Deletes the 1 GiB file even when an assertion fails.
                File.Delete(src);
            }
        }
    }
}
