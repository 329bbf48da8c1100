/*
 * Sets a WPF window's icon to the first icon stored in the running executable, which the shell's
 * ExtractIcon reads; GetIconImage turns the raw handle into an image.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Reflection;

namespace Common.Windows
{
    public class AppIcon
    {
        [DllImport("shell32.dll")]
        private static extern IntPtr ExtractIcon(IntPtr hInst, String lpszExeFileName, UInt32 nIconIndex);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Index 0 asks for the first icon in the file.
        /// </summary>
        public static IntPtr GetIconHandle(String path)
        {
            return ExtractIcon(IntPtr.Zero, path, 0);
        }

        /// <summary>
        /// A zero handle means nothing was extracted, so null is returned and the window keeps no
        /// icon.
        /// </summary>
        public static BitmapSource GetIconImage(String path)
        {
            IntPtr handle = GetIconHandle(path);
            if (handle != IntPtr.Zero)
            {
                var image = Imaging.CreateBitmapSourceFromHIcon(
                    handle,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                // The image holds its own copy of the pixels, so the handle is released at once.
                DestroyIcon(handle);
                return image;
            }
            else
            {
                return null;
            }
        }

        public static void SetAppIcon(Window window)
        {
            // The entry assembly's location is the executable that was started, not this library.
            window.Icon = GetIconImage(Assembly.GetEntryAssembly().Location);
        }
    }
}
