using System.Globalization;
using System.Windows;

namespace Common.Windows
{
    /// <summary>
    /// Keeps a window's bounds as a "left,top,width,height" string.
    /// </summary>
    public class WinPosSetter
    {
        /// <summary>
        /// An empty string leaves the window where it is.
        /// </summary>
        public static void SetBounds(Window window, string bounds)
        {
            string[] values = bounds.Split(',');
            if (values.Length != 4)
            {
                return;
            }
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = double.Parse(values[0], CultureInfo.InvariantCulture);
            window.Top = double.Parse(values[1], CultureInfo.InvariantCulture);
            window.Width = double.Parse(values[2], CultureInfo.InvariantCulture);
            window.Height = double.Parse(values[3], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The bounds of the window in its normal state, also while it is maximized.
        /// </summary>
        public static string GetBoundsStr(Window window)
        {
            Rect rect = window.RestoreBounds;
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", rect.Left, rect.Top, rect.Width, rect.Height);
        }
    }
}
