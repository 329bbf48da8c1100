/*
 * Checks the string helpers in Common: hex conversion of byte arrays, zero-terminated char
 * buffers, and the backslash escaping that Localizer and Str both provide. Each test calls the
 * static helpers directly, with no setup or shared state.
 */
using Common.Localize;
using Common.Utility;
using Xunit;

namespace Tests
{
    public class CommonTests
    {
        [Fact]
        public void BytesAndHexStringsConvertBothWays()
        {
            var bytes = new byte[] { 0x00, 0x3c, 0xff, 0xa5 };
            Assert.Equal("003cffa5", Str.BytesToStr(bytes));
            // The overload takes a start index and a byte count, so index 1 and count 2 give the
            // bytes 0x3c and 0xff.
            Assert.Equal("3cff", Str.BytesToStr(bytes, 1, 2));
            // Parsing accepts upper, lower and mixed case hex digits.
            Assert.Equal(bytes, Str.StrToBytes("003CFFa5"));
            // An odd trailing digit is dropped; parsing stops at the first invalid digit.
            Assert.Equal(new byte[] { 0x12, 0 }, Str.StrToBytes("12x45"));
        }

        [Fact]
        public void ZeroTerminatedBuffersReadWriteAndCompare()
        {
            var buf = new char[6];
            // The six-char buffer holds "abc" followed by a zero terminator, so the length stops
            // at 3.
            Str.SetString("abc", buf);
            Assert.Equal(3, Str.GetLength(buf));
            Assert.Equal("bc", Str.GetString(buf, 1));
            // Eight chars don't fit in six: the text is cut to "abcdef" with no terminator, and
            // reading still stops at the buffer's end.
            Str.SetString("abcdefgh", buf);
            Assert.Equal("abcdef", Str.GetString(buf));
            // A start index equal to the buffer length is out of range rather than giving a length
            // of zero.
            Assert.Throws<System.ArgumentOutOfRangeException>(() => Str.GetLength(buf, 6));

            // Comparison stops at the first zero char, so "ab\0x" equals "ab".
            Assert.Equal(0, Str.Compare("ab\0x".ToCharArray(), "ab".ToCharArray(), false));
            // A string that is a prefix of the other sorts first and gives -1.
            Assert.Equal(-1, Str.Compare("ab".ToCharArray(), "abc".ToCharArray(), false));
            Assert.Equal(1, Str.Compare("b".ToCharArray(), "a".ToCharArray(), false));
            Assert.Equal(0, Str.Compare("AbC".ToCharArray(), "aBc".ToCharArray(), true));
            Assert.NotEqual(0, Str.Compare("AbC".ToCharArray(), "aBc".ToCharArray(), false));
        }

        [Fact]
        public void LocalizerEscapingRoundTrips()
        {
            string text = "line1\r\nC:\\dir\\";
            // CR, LF and backslash each become a two-char escape; other characters are left alone.
            Assert.Equal("line1\\r\\nC:\\\\dir\\\\", Localizer.Escape(text));
            Assert.Equal(text, Localizer.Unescape(Localizer.Escape(text)));
            // Unknown escapes and a trailing lone backslash are kept as written.
            Assert.Equal("\\t end\\", Localizer.Unescape("\\t end\\"));
            // Both escaping helpers give the same output, so text escaped by one can be unescaped
            // by the other.
            Assert.Equal(Str.Escape(text), Localizer.Escape(text));
            Assert.Equal(text, Str.Unescape(Str.Escape(text)));
        }
    }
}
