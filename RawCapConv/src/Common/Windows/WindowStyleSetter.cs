/*
 * Lets a window turn its minimize and maximize buttons and its caption icon on or off from markup,
 * by placing this element anywhere in its content. When the element gets a visual parent, it
 * climbs to the owning Window and waits for SourceInitialized, the first point at which a window
 * handle exists. There it hooks the handle's messages, and on every WM_SHOWWINDOW it rewrites the
 * Win32 style bits from the three dependency properties. The properties are read only at that
 * moment, so a change takes effect at the next show.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Common.Windows
{
    /// <summary>
    /// Windowの属性をWindowStyleを用いて変更する
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class WindowStyleSetter : FrameworkElement
    {
        private const string User32LIB = "user32.dll";
        public const int GWL_STYLE = (-16);
        public const int GWL_EXSTYLE = (-20);
        private const int WS_MINIMIZEBOX = 0x00020000;
        private const int WS_MAXIMIZEBOX = 0x00010000;
        private const int WS_EX_DLGMODALFRAME = 0x00000001;
        private const uint WM_SETICON = 0x0080;
        private const int ICON_SMALL = 0;
        private const int ICON_BIG = 1;
        private const int WM_SHOWWINDOW = 24;
        private const string CategoryName = "WindowStyleSetter";

        [DllImport(User32LIB)]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport(User32LIB)]
        public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport(User32LIB)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// This is read once when the type loads, from the default in the design-mode property's
        /// metadata. It is true only where a host has overridden that default, as the WPF designer
        /// does, and then no hook is installed.
        /// </summary>
        private static readonly bool g_DesignMode =
            (bool)DependencyPropertyDescriptor.FromProperty(DesignerProperties.IsInDesignModeProperty, typeof(FrameworkElement)).Metadata.DefaultValue;

        public static readonly DependencyProperty EnabledMinimizeProperty = DependencyProperty.Register("EnabledMinimize", typeof(bool), typeof(WindowStyleSetter),
            new FrameworkPropertyMetadata(true));

        public static readonly DependencyProperty EnabledMaximizeProperty = DependencyProperty.Register("EnabledMaximize", typeof(bool), typeof(WindowStyleSetter),
            new FrameworkPropertyMetadata(true));

        public static readonly DependencyProperty ShowIconProperty = DependencyProperty.Register("ShowIcon", typeof(bool), typeof(WindowStyleSetter),
            new FrameworkPropertyMetadata(true));

        [Category(CategoryName)]
        public bool EnabledMinimize
        {
            get { return (bool)GetValue(EnabledMinimizeProperty); }
            set { SetValue(EnabledMinimizeProperty, value); }
        }
        [Category(CategoryName)]
        public bool EnabledMaximize
        {
            get { return (bool)GetValue(EnabledMaximizeProperty); }
            set { SetValue(EnabledMaximizeProperty, value); }
        }
        [Category(CategoryName)]
        public bool ShowIcon
        {
            get { return (bool)GetValue(ShowIconProperty); }
            set { SetValue(ShowIconProperty, value); }
        }
        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);

            if (g_DesignMode) return;

            var parent = VisualParent;
            // The walk follows logical parents, starting from the visual parent. It stops at the
            // last element before a null Parent, or at the first one that is not a
            // FrameworkElement, and only a Window reached there gets the handler.
            while (parent is FrameworkElement)
            {
                DependencyObject np = ((FrameworkElement)parent).Parent;
                if (np == null) break;
                parent = np;
            }
            if (parent is Window)
            {
                ((Window)parent).SourceInitialized += SourceInitialized;
            }
        }
        private void SourceInitialized(object sender, EventArgs e)
        {
            // FromVisual gives null while the element is not connected to a presentation source,
            // and then no hook is added.
            HwndSource hWnd = PresentationSource.FromVisual(this) as HwndSource;
            if (hWnd != null) hWnd.AddHook(HwndSourceHook);
        }
        private IntPtr HwndSourceHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Returning zero without setting handled lets the window go on processing the message
            // as usual.
            if (msg == WM_SHOWWINDOW) SetStyle(hwnd);
            return IntPtr.Zero;
        }
        private void SetStyle(IntPtr wnd)
        {
            //スタイルを変更
            int style = GetWindowLong(wnd, GWL_STYLE) & ~(WS_MAXIMIZEBOX | WS_MINIMIZEBOX);
            // Both button bits were cleared first, so each is present only if its property is
            // true. For example, with EnabledMinimize true and EnabledMaximize false, 0x00020000
            // ends up set and 0x00010000 clear.
            if (EnabledMinimize) style |= WS_MINIMIZEBOX;
            if (EnabledMaximize) style |= WS_MAXIMIZEBOX;
            SetWindowLong(wnd, GWL_STYLE, style);
            //アイコンをなくす
            if (!ShowIcon)
            {
                // The modal-frame extended style and null icons for both the small and the big
                // size together remove the caption icon. Nothing here restores them if ShowIcon
                // later becomes true.
                int exStyle = GetWindowLong(wnd, GWL_EXSTYLE) | WS_EX_DLGMODALFRAME;
                SetWindowLong(wnd, GWL_EXSTYLE, exStyle);
                SendMessage(wnd, WM_SETICON, (IntPtr)ICON_SMALL, IntPtr.Zero);
                SendMessage(wnd, WM_SETICON, (IntPtr)ICON_BIG, IntPtr.Zero);
            }
        }
    }
}
