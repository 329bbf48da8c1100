/*
 * Fetches application-level resources by key, returning the value only when it is a string or an
 * image, and otherwise an empty string or null. A key that exists nowhere makes FindResource throw
 * instead of returning a default.
 */
using System.Windows;
using System.Windows.Media;

namespace Common.Utility
{
    public class Res
    {
        public static string Str(string key)
        {
            object Value = Application.Current.FindResource(key);
            if (Value is string)
                return (string)Value;
            return "";
        }

        public static ImageSource Image(string key)
        {
            object Value = Application.Current.FindResource(key);
            if (Value is ImageSource)
                return (ImageSource)Value;
            return null;
        }
    }
}
