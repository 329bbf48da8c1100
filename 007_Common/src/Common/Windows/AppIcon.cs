using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Reflection;

namespace Common.Windows
{
	public class AppIcon
	{
		#region	// DllImport定義 //

		[DllImport("shell32.dll")]
		static extern IntPtr ExtractIcon(IntPtr hInst, string lpszExeFileName, uint nIconIndex);

		#endregion

		public static IntPtr GetIconHandle( string path )
		{
			return ExtractIcon( IntPtr.Zero, path, 0 );
		}

		public static BitmapSource GetIconImage( string path ){
			IntPtr handle = GetIconHandle( path );
			if( handle != IntPtr.Zero ){
				return Imaging.CreateBitmapSourceFromHIcon( handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions() );
			}
			return null;
		}

		/// <summary>
		/// アプリケーションのアイコンをセット
		/// </summary>
		/// <param name="window"></param>
		public static void SetAppIcon( Window window ){
			window.Icon = GetIconImage( Assembly.GetEntryAssembly().Location );
		}
	}
}
