/*
 * Tests three parts of RawCapConv: CapList's capture-list file, AVIReader on OpenDML AVIs built in
 * memory with Riff, and AppSettingEx saving and loading a settings class to a given file. The AVI
 * builder works out every chunk offset before writing, so the super index in the header and the
 * ix00 standard index point at the real frame chunks. Some tests then patch single fields with Put
 * to mark a delta frame or to point an index past the file's end.
 */
extern alias RawCapConvApp;
using System;
using System.IO;
using System.Linq;
using System.Text;
using RawCapConvApp::RawCapConv;
using RawCapConvApp::Common.Configuration;
using Xunit;
using static Tests.Riff;

namespace Tests
{
    public class CapListTests
    {
        [Fact]
        public void ReadsEachByteOrderMarkAndAMissingFileAsEmpty()
        {
            var file = Temp("caplist.txt");
            // The three encodings are UTF-16 little-endian, UTF-16 big-endian and UTF-8, each
            // written with its byte order mark; the trailing CRLF must not add an empty entry.
            foreach (var enc in new Encoding[] { new UnicodeEncoding(false, true), new UnicodeEncoding(true, true), new UTF8Encoding(true) })
            {
                File.WriteAllBytes(file, Cat(enc.GetPreamble(), enc.GetBytes("C:\\rec\\a.rawcap\r\nC:\\rec\\b.rawcap\r\n")));
                Assert.Equal(new[] { "C:\\rec\\a.rawcap", "C:\\rec\\b.rawcap" }, CapList.GetCaptureList(file));
            }
            // This file has no byte order mark, uses bare LF line ends and has no final newline.
            File.WriteAllBytes(file, Encoding.ASCII.GetBytes("a.rawcap\nb.rawcap"));
            Assert.Equal(new[] { "a.rawcap", "b.rawcap" }, CapList.GetCaptureList(file));

            Assert.Empty(CapList.GetCaptureList(Temp("none.txt")));
        }

        [Fact]
        public void AddSkipsListedNamesAndRemoveDropsThem()
        {
            var file = Temp("caplist.txt");
            File.WriteAllBytes(file, Encoding.ASCII.GetBytes("a.rawcap\r\nb.rawcap\r\n"));

            // "b.rawcap" is already listed, so only "c.rawcap" is appended.
            CapList.Add(file, "b.rawcap", "c.rawcap");
            Assert.Equal(new[] { "a.rawcap", "b.rawcap", "c.rawcap" }, CapList.GetCaptureList(file));
            // After Add, the file is rewritten as UTF-16 little-endian with an FF FE mark, even
            // though it was first written as ASCII.
            Assert.Equal(new byte[] { 0xff, 0xfe, (byte)'a', 0 }, File.ReadAllBytes(file).Take(4));

            // Names that are not in the list, such as "x.rawcap", are ignored.
            CapList.Remove(file, "a.rawcap", "x.rawcap");
            Assert.Equal(new[] { "b.rawcap", "c.rawcap" }, CapList.GetCaptureList(file));

            // Temp creates only its GUID folder, so the "nofolder" folder and the file inside it
            // do not exist; Remove must not create them.
            var missing = Path.Combine(Temp("nofolder"), "caplist.txt");
            CapList.Remove(missing, "b.rawcap");
            Assert.False(File.Exists(missing));
        }
    }

    public class RawCapConvAVIReaderTests
    {
        /// <summary>An OpenDML AVI in the engine's own codec, its frames listed in one ix00 unless indexed is false.</summary>
        static byte[] Avi(uint clrImportant, byte[][] frames, bool indexed = true, bool strfFirst = false)
        {
            // The header is built by a function because the ix00 offset it records is known only
            // after the frames are laid out. The indx chunk has a fixed size either way, so
            // measuring with offset 0 gives the right length.
            Func<ulong, byte[]> hdrl = indexAt =>
            {
                // A scale of 1001 and a rate of 30000 give 30000/1001 ≈ 29.970 fps, as seen in
                // Description.
                var strh = Strh("vids", 1001, 30000, (uint)frames.Length, "xtor");
                var strf = VideoStrf(64, 48, "xtor", clrImportant);
                return List("LIST", "hdrl", Chunk("avih", new byte[56]),
                    List("LIST", "strl", strfFirst ? strf : strh, strfFirst ? strh : strf, indexed ? Indx("00dc", 1, (indexAt, 0, (uint)frames.Length)) : Indx("00dc", 1)));
            };
            // 12 is the RIFF header plus its "AVI " tag, so moviAt is where the movi LIST header
            // starts.
            long moviAt = 12 + hdrl(0).Length;
            var data = new MemoryStream();
            var offsets = new (long, uint)[frames.Length];
            for (int i = 0; i < frames.Length; i++)
            {
                // The frame data starts at moviAt + 12, after the LIST header and the "movi" tag.
                // With frames of 10 and 12 bytes, the second header sits at moviAt + 12 + 18.
                offsets[i] = (moviAt + 12 + data.Length, (uint)frames[i].Length);
                var chunk = Chunk("00dc", frames[i]);
                data.Write(chunk, 0, chunk.Length);
            }
            ulong ixAt = (ulong)(moviAt + 12 + data.Length);
            var ix = StdIndex("ix00", "00dc", offsets);
            data.Write(ix, 0, ix.Length);
            return List("RIFF", "AVI ", hdrl(ixAt), List("LIST", "movi", data.ToArray()));
        }

        static AVIReader Read(byte[] file) { return new AVIReader(new MemoryStream(file)); }

        [Fact]
        public void ReadsTheFormatAndDescription()
        {
            // The compression mode is passed through biClrImportant of the BITMAPINFOHEADER.
            var file = Avi((uint)CompressMode.YUV420, new[] { new byte[10], new byte[12] });

            var reader = Read(file);

            Assert.False(reader.IsBroken);
            Assert.Equal("64x48 [YUV420] 29.970fps", reader.Description);
            Assert.EndsWith(" Codec YUV420", reader.VideoFormat);
            Assert.Equal(FCC("xtor"), reader.CodecFCC);
            Assert.Equal(2u, reader.Length);
            // MediaSize is the whole file's length in bytes.
            Assert.Equal(file.Length, reader.MediaSize);
            // Format is the strf body, the 40-byte BITMAPINFOHEADER without the chunk's 8-byte
            // header.
            Assert.Equal(VideoStrf(64, 48, "xtor", 2).Skip(8), reader.Format);
        }

        [Fact]
        public void TakesTheModeFromTheFirstFrameOfFourBytesWhenTheHeaderHasNone()
        {
            // The header's mode is 0. The first frame is only 2 bytes, so the mode has to come
            // from the 4 bytes that start the second frame.
            var mode = BitConverter.GetBytes((uint)(CompressMode.Compress | CompressMode.A8R8G8B8));
            var file = Avi(0, new[] { new byte[2], Cat(mode, new byte[4]) });
            // The first frame is marked as a delta frame: the top bit of its size in ix00.
            long sizeAt = Find(file, "ix00")[0] + 36;
            // The ix00 chunk has an 8-byte header and a 24-byte body header, so at +32 comes the
            // first entry's offset, and +36 is its size.
            Put(file, sizeAt, Get(file, sizeAt) | 0x80000000);
            var reader = Read(file);

            Assert.Equal("64x48 [D3DFMT_A8R8G8B8 | FrameCompress] 29.970fps", reader.Description);
        }

        [Fact]
        public void AnEmptyIndexIsBrokenAndAWrongChunkOrderIsRejected()
        {
            // With indexed false, the super index has no entries; the reader reports the file as
            // broken instead of throwing.
            Assert.True(Read(Avi(1, new[] { new byte[8] }, indexed: false)).IsBroken);

            // Putting strf before strh is refused with an exception.
            Assert.Throws<ApplicationException>(() => Read(Avi(1, new[] { new byte[8] }, strfFirst: true)));
            var file = Avi(1, new[] { new byte[8] });
            // The indx chunk also has 32 bytes of headers, so +32 is the low half of the first
            // entry's offset. Setting it to the file length points past the end.
            Put(file, Find(file, "indx")[0] + 32, (uint)file.Length);
            Assert.Throws<ApplicationException>(() => Read(file));
        }
    }

    /// <summary>A top-level class, as the program's own Settings: its full name becomes an element name.</summary>
    class TestSettings : System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Text starts as "none" until it is set.
        /// </summary>
        [System.Configuration.UserScopedSetting, System.Configuration.DefaultSettingValue("none")]
        public string Text { get { return (string)this["Text"]; } set { this["Text"] = value; } }

        /// <summary>
        /// The array is stored as XML inside the settings element.
        /// </summary>
        [System.Configuration.UserScopedSetting, System.Configuration.SettingsSerializeAs(System.Configuration.SettingsSerializeAs.Xml)]
        public string[] Names { get { return (string[])this["Names"]; } set { this["Names"] = value; } }
    }

    public class AppSettingExTests
    {
        [Fact]
        public void SavedSettingsLoadBackOverAFileWithoutDeclaration()
        {
            var file = Temp("user.config");
            // A minimal user.config with no XML declaration and an empty userSettings element.
            File.WriteAllText(file, "<configuration><userSettings /></configuration>");
            var saved = new TestSettings { Text = "text", Names = new[] { "a", "b" } };

            AppSettingEx.Save(saved, file);

            var loaded = new TestSettings();
            AppSettingEx.Load(loaded, file);
            Assert.Equal("text", loaded.Text);
            Assert.Equal(new[] { "a", "b" }, loaded.Names);
        }
    }
}
