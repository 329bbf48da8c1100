/*
 * Tests the license reading shared by the LicReg and LicRegNoUI builds, which are loaded side by
 * side through extern aliases. It covers LicenseFileReader on missing and malformed files,
 * LicenseData parsing of a key/value image, and each build's Decrypter on bytes that are no key
 * blob. Files are written into fresh temp folders from Riff.Temp, so the tests share no state.
 */
extern alias LicRegApp;
extern alias LicRegNoUIApp;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using LicenseData = LicRegNoUIApp::Common.Utility.License.LicenseData;
using LicenseFileReader = LicRegNoUIApp::Common.Utility.License.LicenseFileReader;

namespace Tests
{
    /// <summary>What LicReg and LicRegNoUI rest on behind their signed settings file.</summary>
    public class LicenseTests
    {
        [Fact]
        public void ReaderRefusesAMissingFileAndBytesThatAreNoKeyBlob()
        {
            // Temp creates only the folder, so this path names a file that does not exist.
            var missing = Riff.Temp("none.lic");
            Assert.Null(LicenseFileReader.GetImage(missing, out string err));
            Assert.NotEmpty(err);

            var reader = new LicenseFileReader();
            Assert.False(reader.ImportBlob(missing, out err));
            Assert.NotEmpty(err);

            var junk = Riff.Temp("junk.blob");
            File.WriteAllBytes(junk, Encoding.ASCII.GetBytes("not a key blob"));
            // GetImage returns the raw file bytes (14 for "not a key blob") and an empty error;
            // the content is refused only later, by ImportBlob.
            Assert.Equal(14, LicenseFileReader.GetImage(junk, out err).Length);
            Assert.Equal("", err);
            Assert.False(reader.ImportBlob(junk, out err));
            Assert.NotEmpty(err);
        }

        /// <summary>
        /// Entry layout: an Int32 key length counted in chars, the key as UTF-16, an Int32 value
        /// length in bytes, then the value. For example, "ID" is 2, then 4 key bytes.
        /// </summary>
        static byte[] Entry(string key, byte[] value)
        {
            return Riff.Cat(BitConverter.GetBytes(key.Length), Encoding.Unicode.GetBytes(key), BitConverter.GetBytes(value.Length), value);
        }

        [Fact]
        public void LicenseDataReadsKeysAndValuesAndStopsAtAnEntryCutShort()
        {
            var cut = Entry("Extra", new byte[8]);
            // The "Extra" entry is 4+10+4+8 = 26 bytes; dropping its last 3 bytes leaves 5 of its
            // 8 value bytes.
            var image = Riff.Cat(Entry("ID", Encoding.Unicode.GetBytes("user-01")), Entry("Seats", BitConverter.GetBytes(5)), cut.Take(cut.Length - 3).ToArray());

            var data = new LicenseData(image);

            Assert.Equal("user-01", data.ReadString("ID"));
            Assert.Equal(5, data.ReadInt32("Seats"));
            // The earlier entries still read normally, while the truncated entry is not stored at
            // all.
            Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => data.ReadBytes("Extra"));
        }

        [Fact]
        public void DecryptersRefuseBytesThatAreNoKeyBlob()
        {
            var junk = Encoding.ASCII.GetBytes("not a key blob");
            // Each build has its own Decrypter, so both are checked against the same bytes.
            Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => new LicRegApp::Common.Cryptography.Decrypter(junk));
            Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => new LicRegNoUIApp::Common.Cryptography.Decrypter(junk));
        }
    }
}
