/*
 * Helpers for fixed-size char buffers holding NUL-terminated text, plus hex and backslash-escape
 * conversions between strings and bytes. GetLength finds the terminator, GetString and SetString
 * copy between a string and a buffer, and Compare orders two buffers like a C string comparison,
 * treating the end of an array as a terminator. BytesToStr and StrToBytes convert to and from hex
 * digits, and Escape and Unescape form a round trip for newline, carriage return and backslash.
 */
using System;
using System.Text;

namespace Common.Utility
{
#pragma warning disable 1591

	class Str
	{
		/// <summary>
		/// Counts characters from start up to the first '\0', or to the array end if there is none;
		/// e.g. {'a','b','\0','c'} from 0 gives 2. An empty array always throws here, because no
		/// start index is in range.
		/// </summary>
		public static int GetLength(char[] text, int start)
		{
			if (text == null)
			{
				throw new ArgumentNullException();
			}
			else if (start < 0 || start >= text.Length)
			{
				throw new ArgumentOutOfRangeException();
			}

			for (int i = start; i < text.Length; i++)
			{
				if (text[i] == '\0')
				{
					return i - start;
				}
			}
			return text.Length - start;
		}

		public static int GetLength(char[] text)
		{
			if (text == null)
			{
				throw new ArgumentNullException();
			}

			for (int i = 0; i < text.Length; i++)
			{
				if (text[i] == '\0')
				{
					return i;
				}
			}
			return text.Length;
		}

		public static string GetString(char[] text, int start)
		{
			return new string(text, start, GetLength(text, start));
		}

		public static string GetString(char[] text)
		{
			return new string(text, 0, GetLength(text));
		}

		/// <summary>
		/// Copies at most dest.Length characters. A terminator is written only when room remains,
		/// so a source as long as the buffer fills it with no '\0', and GetLength then stops at the
		/// array end.
		/// </summary>
		public static void SetString(string src, char[] dest)
		{
			int srclen = src.Length;
			int destlen = dest.Length;

			if (srclen > destlen)
			{
				srclen = destlen;
			}

			for (int i = 0; i < srclen; i++)
			{
				dest[i] = src[i];
			}

			if (srclen < destlen)
			{
				dest[srclen] = '\0';
			}
		}

		/// <summary>
		/// Returns -1, 0 or 1. The case-insensitive branch compares char.ToUpper of each character,
		/// which uses the current culture.
		/// </summary>
		public static int Compare(char[] a, char[] b, bool IgnoreCase)
		{
			int minlen = a.Length;
			if (minlen > b.Length) minlen = b.Length;

			if (IgnoreCase)
			{
				for (int i = 0; i < minlen; i++)
				{
					if (a[i] == '\0')
					{
						if (b[i] == '\0')
						{
							return 0;
						}
						else
						{
							return -1;
						}
					}
					else if (b[i] == '\0')
					{
						return 1;
					}
					else if (char.ToUpper(a[i]) > char.ToUpper(b[i]))
					{
						return 1;
					}
					else if (char.ToUpper(a[i]) < char.ToUpper(b[i]))
					{
						return -1;
					}
				}
			}
			else
			{
				for (int i = 0; i < minlen; i++)
				{
					if (a[i] == '\0')
					{
						if (b[i] == '\0')
						{
							return 0;
						}
						else
						{
							return -1;
						}
					}
					else if (b[i] == '\0')
					{
						return 1;
					}
					else if (a[i] > b[i])
					{
						return 1;
					}
					else if (a[i] < b[i])
					{
						return -1;
					}
				}
			}

			// All shared positions matched and neither array hit a '\0'. The longer array is
			// greater only if its next character is not '\0', so "ab" in a two-element array
			// equals {'a','b','\0'}.
			if (a.Length > b.Length)
			{
				if (a[minlen] != '\0') return 1;
				else return 0;
			}
			else if (a.Length < b.Length)
			{
				if (b[minlen] != '\0') return -1;
				else return 0;
			}
			return 0;
		}

		/// <summary>
		/// byte配列を文字列に変換する
		/// </summary>
		/// <param name="buf">byte配列</param>
		/// <returns>文字列</returns>
		public static string BytesToStr(byte[] buf)
		{
			StringBuilder sb = new StringBuilder(buf.Length * 2);
			for (int i = 0; i < buf.Length; i++)
			{
				// High nibble first, then low nibble, giving two lowercase hex digits per byte;
				// e.g. 0x3F becomes "3f".
				sb.Append("0123456789abcdef"[buf[i] >> 4]);
				sb.Append("0123456789abcdef"[buf[i] & 0xf]);
			}
			return sb.ToString();
		}

		/// <summary>
		/// byte配列を文字列に変換する
		/// </summary>
		/// <param name="buf">byte配列</param>
		/// <param name="start">変換開始位置</param>
		/// <param name="count">変換するバイト数</param>
		/// <returns>文字列</returns>
		public static string BytesToStr(byte[] buf, int start, int count)
		{
			StringBuilder sb = new StringBuilder(count * 2);
			for (int i = 0; i < count; i++)
			{
				sb.Append("0123456789abcdef"[buf[start + i] >> 4]);
				sb.Append("0123456789abcdef"[buf[start + i] & 0xf]);
			}
			return sb.ToString();
		}

		/// <summary>
		/// 文字列をbyte配列に変換する
		/// </summary>
		/// <param name="s">文字列</param>
		/// <returns>byte配列</returns>
		public static byte[] StrToBytes(string s)
		{
			// An odd-length string's last character is ignored; e.g. "A1f" gives the single byte
			// 0xA1.
			byte[] ret = new byte[s.Length / 2];
			for (int i = 0; i < s.Length / 2; i++)
			{
				char c = s[i * 2];
				byte h;
				if (c >= '0' && c <= '9')
				{
					h = (byte)((c - '0') << 4);
				}
				else if (c >= 'A' && c <= 'F')
				{
					h = (byte)(((c - 'A') + 0xa) << 4);
				}
				else if (c >= 'a' && c <= 'f')
				{
					h = (byte)(((c - 'a') + 0xa) << 4);
				}
				else
				{
					// Parsing stops at the first non-hex character, and this byte and all later
					// ones stay zero in the full-size result.
					break;
				}
				c = s[i * 2 + 1];
				if (c >= '0' && c <= '9')
				{
					h |= (byte)(c - '0');
				}
				else if (c >= 'A' && c <= 'F')
				{
					h |= (byte)((c - 'A') + 0xa);
				}
				else if (c >= 'a' && c <= 'f')
				{
					h |= (byte)((c - 'a') + 0xa);
				}
				else
				{
					break;
				}
				ret[i] = h;
			}
			return ret;
		}

		public static string Escape(string text)
		{
			if (text == null)
			{
				return null;
			}

			StringBuilder sb = new StringBuilder(text.Length * 2);
			char c;

			foreach (char ch in text)
			{
				c = ch;
				switch (c)
				{
					case '\n':
						sb.Append("\\n");
						break;

					case '\r':
						sb.Append("\\r");
						break;

					case '\\':
						sb.Append("\\\\");
						break;

					default:
						sb.Append(c);
						break;
				}
			}

			return sb.ToString();
		}

		public static string Unescape(string text)
		{
			if (text == null)
			{
				return null;
			}

			StringBuilder sb = new StringBuilder(text.Length);
			bool escape = false;
			char c;

			foreach (char ch in text)
			{
				c = ch;
				if (escape)
				{
					escape = false;

					switch (c)
					{
						case 'n':
							sb.Append('\n');
							break;

						case 'r':
							sb.Append('\r');
							break;

						case '\\':
							sb.Append('\\');
							break;

						// An unknown escape keeps both the backslash and the character, so a
						// backslash followed by 't' stays as those two characters.
						default:
							sb.Append('\\');
							sb.Append(c);
							break;
					}
				}
				else
				{
					if (c == '\\')
					{
						escape = true;
					}
					else
					{
						sb.Append(c);
					}
				}
			}
			// A trailing lone backslash is kept as it is.
			if (escape)
			{
				sb.Append('\\');
			}
			return sb.ToString();
		}
	}

#pragma warning restore 1591
}
