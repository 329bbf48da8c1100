/*
 * Looks up application-wide resources by key, returning an empty string or null when the found
 * value has another type.
 */
using System;
using System.Windows;
using System.Windows.Media;
namespace Common.Utility
{
    public class Res
    {
        public static String Str(String key)
        {
            var value = Application.Current.FindResource(key);
            return value is String ? (String)value : "";
        }
        public static ImageSource Image(String key)
        {
            var value = Application.Current.FindResource(key);
            return value is ImageSource ? (ImageSource)value : null;
        }
    }
}
