/*
 * Converts text to and from a one-line form in which newline, carriage return and backslash are
 * written as \n, \r and \\. Unescape reverses Escape, so Escape followed by Unescape returns the
 * input.
 */
using System.Text;

namespace Common.Localize
{
	/// <summary>
	/// リソース文字列を編集・しやすくする機能を提供します。
	/// </summary>
	public class LocalizeTool
	{
		/// <summary>
		/// 指定文字列をエスケープします。削除される文字はありません。
		/// </summary>
		/// <param name="text"></param>
		/// <returns></returns>
		public static string Escape(string text)
		{
			StringBuilder buffer = new StringBuilder(text.Length * 2);
			foreach (char c in text) {
				switch (c) {
				case '\n':
					buffer.Append("\\n");
					break;
				case '\r':
					buffer.Append("\\r");
					break;
				case '\\':
					buffer.Append("\\\\");
					break;
				default:
					buffer.Append(c);
					break;
				}
			}
			return buffer.ToString();
		}

		/// <summary>
		/// エスケープされた文字列を出力文字に展開します。
		/// </summary>
		/// <param name="text"></param>
		/// <returns></returns>
		public static string Unescape(string text)
		{
			StringBuilder buffer = new StringBuilder(text.Length);
			bool esc = false;
			foreach (char c in text) {
				if (esc) {
					esc = false;
					switch (c) {
					case 'n':
						buffer.Append('\n');
						break;
					case 'r':
						buffer.Append('\r');
						break;
					case '\\':
						buffer.Append('\\');
						break;
					// An unknown escape such as \t is kept as the two characters backslash and t.
					default:
						buffer.Append('\\');
						buffer.Append(c);
						break;
					}
				} else {
					if (c == '\\') {
						esc = true;
					} else {
						buffer.Append(c);
					}
				}
			}
			// A lone trailing backslash is kept rather than dropped, so "ab\" unescapes to itself.
			if (esc) {
				buffer.Append('\\');
			}
			return buffer.ToString();
		}
	}
}
