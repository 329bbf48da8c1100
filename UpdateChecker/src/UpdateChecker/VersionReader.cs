/*
 * Reads the FileVersion string from a file's Win32 version resource through version.dll.
 * GetVersionInfo sizes and loads the resource into an unmanaged buffer, tries the language and
 * code page named by the first Translation entry, and if that fails walks every pair from the two
 * fallback tables. The buffer is freed in a finally block on every path after allocation, and any
 * failure yields false with an empty result.
 */
using System;
using System.Runtime.InteropServices;

namespace UpdateChecker
{
	/// <summary>
	///  実行ファイルやDLLの「バージョン情報」からファイルバージョンを取得する
	/// </summary>
	class VersionReader
	{
		#region	// メンバ定数 //

		private const string VersionLib = @"version.dll";

		#endregion

		#region	// DllImport定義 //

		[DllImport( VersionLib, CharSet=CharSet.Unicode )]
		public static extern UInt32 GetFileVersionInfoSizeW(
			string lptstrFilename,		// ファイルのパス名
			out UInt32 lpdwHandle		// バージョン情報ブロックのハンドル
			);

		[DllImport( VersionLib, CharSet=CharSet.Unicode )]
		public static extern bool GetFileVersionInfoW(
			string lptstrFilename,		// ファイルのパス名
			UInt32 dwHandle,			// バージョン情報ブロックのハンドル
			UInt32 dwLen,				// バッファのサイズ
			IntPtr lpData				// バージョン情報を受け取るバッファ
			);

		[DllImport( VersionLib, CharSet=CharSet.Unicode )]
		public static extern bool VerQueryValueW(
			IntPtr pBlock,				// バージョンリソース
			string lpSubBlock,			// バージョン情報
			out IntPtr lplpBuffer,		// ポインタのアドレス
			out UInt32 puLen			// バージョン情報のサイズ
			);

		#endregion

		#region	// エラー時の代替選択経路（microsoft / それなりのUnicode対応言語） //

		/// <summary>
		/// Fallback code pages, tried in the outer loop, each paired with every language ID below.
		/// </summary>
		private static UInt16[] g_wCodePageID =
		{
			0x0000, 0x03a4, // microsoft
			0x03b5, 0x03b6, 0x04b0, 0x04e2,
			0x04e3, 0x04e4, 0x04e5, 0x04e6,
			0x04e7, 0x04e8
		};

		// [winnt.h]
		private static UInt16[] g_wLanguageID =
		{
			0x0000,
			0x0401,	// LANG_ARABIC,
			0x0402,	// LANG_BULGARIAN,
			0x0403,	// LANG_CATALAN,
			0x0404,	// LANG_CHINESE,
			0x0405,	// LANG_CZECH,
			0x0406,	// LANG_DANISH,
			0x0407,	// LANG_GERMAN,
			0x0408,	// LANG_GREEK,
			0x0409,	// LANG_ENGLISH,
			0x040A,	// LANG_SPANISH,
			0x040B,	// LANG_FINNISH,
			0x040C,	// LANG_FRENCH,
			0x040D,	// LANG_HEBREW,
			0x040E,	// LANG_HUNGARIAN,
			0x040F,	// LANG_ICELANDIC,
			0x0410,	// LANG_ITALIAN,
			0x0411,	// LANG_JAPANESE,
			0x0412,	// LANG_KOREAN,
			0x0413,	// LANG_DUTCH,
			0x0414,	// LANG_NORWEGIAN,
			0x0415,	// LANG_POLISH,
			0x0416,	// LANG_PORTUGUESE,
			0x0417,	// LANG_RHAETO_ROMANCE,
			0x0418,	// LANG_ROMANIAN,
			0x0419,	// LANG_RUSSIAN,
			0x041A,	// LANG_CROATIAN,
			0x041B,	// LANG_SLOVAK,
			0x041C,	// LANG_ALBANIAN,
			0x041D,	// LANG_SWEDISH,
			0x041E,	// LANG_THAI,
			0x041F,	// LANG_TURKISH,
			0x0420,	// LANG_URDU,
			0x0421,	// LANG_INDONESIAN,
			0x0804,	// LANG_CHINESE,
			0x0807,	// LANG_GERMAN,
			0x0809,	// LANG_ENGLISH,
			0x080A,	// LANG_SPANISH,
			0x080C,	// LANG_FRENCH,
			0x0810,	// LANG_ITALIAN,
			0x0813,	// LANG_DUTCH,
			0x0814,	// LANG_NORWEGIAN,
			0x0816,	// LANG_PORTUGUESE,
			0x081A,	// LANG_SERBIAN,
			0x0C0C,	// LANG_FRENCH,
			0x100C	// LANG_FRENCH,
		};
		#endregion

		// 取れなくても気にしない
		public static bool GetVersionInfo(string path, out string result)
		{
			result = "";
			// A size of zero means the file has no version resource or could not be read; the
			// handle output is unused.
			UInt32 dummy, size = GetFileVersionInfoSizeW(path, out dummy);
			if(size <= 0) return false;
			IntPtr buf;
			try
			{
				// AllocHGlobal throws rather than returning zero when memory runs out, hence the
				// catch.
				buf = Marshal.AllocHGlobal((int)size);
			}
			catch
			{
				return false;
			}
			IntPtr buffer, stringFileInfo;
			uint uiLength;
			string sSubBlock;
			try
			{
				// Translationに記載の言語で試してだめなら、言語とコードページを総当たりで試す
				if(GetFileVersionInfoW(path, 0, size, buf))
				{
					if(!VerQueryValueW(buf, @"\VarFileInfo\Translation", out stringFileInfo, out dummy))
					{
						return false;
					}
				}else{
					return false;
				}
				// Only the first Translation DWORD is read: its low word is the language and its
				// high word the code page, so 0x12345678 yields the block name 56781234.
				uint codeid = (uint)Marshal.PtrToStructure(stringFileInfo, typeof(uint));

				sSubBlock = string.Format(@"\StringFileInfo\{0:x4}{1:x4}\FileVersion", (codeid & 0xffff), (codeid >> 16));
				if(VerQueryValueW(buf, sSubBlock, out buffer, out uiLength))
				{
					// The reported length counts the terminating null character, which is dropped
					// here.
					result = Marshal.PtrToStringUni(buffer, ((int)uiLength-1));
					return true;
				}
				// Query order is code page outer, language inner, with the language first in the
				// block name; the first FileVersion found wins, after at most 552 queries.
				for(int i=0; i < g_wCodePageID.Length; ++i){
					for(int j=0; j < g_wLanguageID.Length; ++j){
						sSubBlock = string.Format(@"\StringFileInfo\{0:x4}{1:x4}\FileVersion", g_wLanguageID[j], g_wCodePageID[i]);
						if(VerQueryValueW(buf, sSubBlock, out buffer, out uiLength))
						{
							result = Marshal.PtrToStringUni(buffer, ((int)uiLength-1));
							return true;
						}
					}
				}
				return false;
			}
			finally
			{
				Marshal.FreeHGlobal(buf);
			}
		}
	}
}
