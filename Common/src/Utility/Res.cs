using System.Windows;
using System.Windows.Media;

namespace Common.Utility
{
	/// <summary>
	/// 他のアセンブリにあるリソースを取得（そのアセンブリのApplicationインスタンスが必要）
	/// </summary>
	public class Res
	{
		/// <summary>
		/// 文字列リソースを取得
		/// </summary>
		/// <param name="key">キー</param>
		/// <returns>文字列</returns>
		public static string Str(string key)
		{
			// FindResource throws when the key is missing; a resource of the wrong type gives "".
			object ret = Application.Current.FindResource(key);
			if (ret is string)
			{
				return (string)ret;
			}
			return "";
		}

		/// <summary>
		/// 画像リソースを取得
		/// </summary>
		/// <param name="key">キー</param>
		/// <returns>画像</returns>
		public static ImageSource Image(string key)
		{
			// A resource of any other type gives null; a missing key throws.
			object ret = Application.Current.FindResource(key);
			if (ret is ImageSource)
			{
				return (ImageSource)ret;
			}
			return null;
		}
	}
}
