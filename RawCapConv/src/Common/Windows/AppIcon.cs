/*
 * Turns the first icon embedded in an executable or other file into a WPF image, mainly so a
 * window can show the program's own icon. GetIconHandle asks the shell for icon index 0.
 * GetIconImage converts that handle to a BitmapSource and destroys the handle, returning null when
 * none was obtained. SetAppIcon applies this to the entry assembly's file.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Common.Windows
{
    public class AppIcon
    {
        [DllImport("shell32.dll", EntryPoint = "ExtractIcon")]
        static extern IntPtr ExtractIcon(IntPtr hInst, string lpszExeFileName, uint nIconIndex);

        [DllImport("user32.dll")]
        static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// The caller owns the returned handle and must release it with DestroyIcon, as
        /// GetIconImage does.
        /// </summary>
        public static IntPtr GetIconHandle(string path)
        {
            return ExtractIcon(IntPtr.Zero, path, 0);
        }

        public static BitmapSource GetIconImage(string path)
        {
            IntPtr Handle = GetIconHandle(path);
            if (Handle != IntPtr.Zero)
            {
                // The image holds its own copy of the pixels, so the handle is released at once.
                var image = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                DestroyIcon(Handle);
                return image;
            }
            return null;
        }

        public static void SetAppIcon(Window window)
        {
            window.Icon = GetIconImage(Assembly.GetEntryAssembly().Location);
        }
    }
}
