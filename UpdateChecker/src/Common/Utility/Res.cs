/*
 * Fetches application resources by key as a string or image, giving empty or null when the type
 * differs.
 */
using System.Windows;
using System.Windows.Media;

namespace Common.Utility
{
	/// <summary>
	/// リソースへの参照用
	/// </summary>
	public class Res
	{
		public static string Str( string key ){
			// FindResource throws if the key is absent.
			object o = Application.Current.FindResource( key );
			if( o is string ){
				return (string)o;
			}else{
				return "";
			}
		}

		public static ImageSource Image( string key ){
			object o = Application.Current.FindResource( key );
			if( o is ImageSource ){
				return (ImageSource)o;
			}else{
				return null;
			}
		}
	}
}
