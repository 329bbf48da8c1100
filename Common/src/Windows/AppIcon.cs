/*
 * Loads the first icon embedded in a file, by default the running program's, and turns it into a
 * WPF image for a window's icon.
 */
using System;
using System.Windows;
using System.Reflection;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace Common.Windows
{
    public class AppIcon
    {
        [DllImport("shell32.dll")]
        private static extern IntPtr ExtractIcon(IntPtr hInst, string lpszExeFileName, uint nIconIndex);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        public static IntPtr GetIconHandle(string path)
        {
            // Index 0 asks for the first icon; the caller owns the handle and must free it with
            // DestroyIcon, as GetIconImage does.
            return ExtractIcon(IntPtr.Zero, path, 0);
        }

        public static BitmapSource GetIconImage(string path)
        {
            IntPtr hIcon = GetIconHandle(path);

            if (hIcon != IntPtr.Zero)
            {
                var image = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                        hIcon,
                        Int32Rect.Empty,
                        System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                // The image holds its own copy of the pixels, so the handle is released at once.
                DestroyIcon(hIcon);
                return image;
            }

            // No icon was found, so SetAppIcon sets the window's Icon to null.
            return null;
        }

        public static void SetAppIcon(Window window )
        {
            window.Icon = GetIconImage(Assembly.GetEntryAssembly().Location);
        }
    }
}
