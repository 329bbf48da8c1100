/*
 * Loads the first icon embedded in a file through the shell and turns it into a WPF image, so a
 * window can show the executable's own icon. A zero handle from the shell gives a null image.
 */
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

		[DllImport("user32.dll")]
		static extern bool DestroyIcon(IntPtr hIcon);

		#endregion

		public static IntPtr GetIconHandle( string path )
		{
			return ExtractIcon( IntPtr.Zero, path, 0 );
		}

		public static BitmapSource GetIconImage( string path ){
			IntPtr handle = GetIconHandle( path );
			if( handle != IntPtr.Zero ){
				// The image holds its own copy of the pixels, so the handle is released at once.
				var image = Imaging.CreateBitmapSourceFromHIcon( handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions() );
				DestroyIcon( handle );
				return image;
			}
			return null;
		}

		/// <summary>
		/// アプリケーションのアイコンをセット
		/// </summary>
		/// <param name="window"></param>
		public static void SetAppIcon( Window window ){
			// If no icon can be extracted, Icon is set to null.
			window.Icon = GetIconImage( Assembly.GetEntryAssembly().Location );
		}
	}
}
