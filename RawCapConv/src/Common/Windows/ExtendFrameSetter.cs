/*
 * A FrameworkElement placed inside a WPF window that extends the desktop window manager's glass
 * frame into the window's client area. It also swaps the window's foreground and background
 * brushes depending on whether glass is available. When the element gets a visual parent, it
 * climbs to the root Window and waits for that window's SourceInitialized event. From then on
 * InitStyle runs on that event, on changes to any of its five dependency properties, and on
 * certain messages seen by its hook. InitStyle applies the glass brushes and extends the frame by
 * ExtendFrameMargin when dwmapi.dll exports the frame function and composition is on; otherwise it
 * applies the non-glass brushes.
 */
using System;
using System.Windows;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows.Interop;
using System.Windows.Media;

namespace Common.Windows
{
    /// <summary>
    /// AeroGlass扩展设置类
    /// </summary>
    public class ExtendFrameSetter : FrameworkElement
    {
        const string CategoryName = "ExtendFrameSetter";
        const string DwmApiLib = "dwmapi.dll";
        const string Kernel32Lib = "kernel32.dll";
        
        /// <summary>
        /// 设置模糊开关
        /// </summary>
        const uint DWM_BB_ENABLE = 0x00000001;
        /// <summary>
        /// 设置模糊区域
        /// </summary>
        const uint DWM_BB_BLURREGION = 0x00000002;
        /// <summary>
        /// 在窗口最大化时翻转窗口框架
        /// </summary>
        const uint DWM_BB_TRANSITIONONMAXIMIZED = 0x00000004;

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        struct DWM_BLURBEHIND
        {
            /// <summary>
            /// 设置参数了哪个字段
            /// </summary>
            public uint dwFlags;
            /// <summary>
            /// 设置模糊开关
            /// </summary>
            public bool fEnable;
            /// <summary>
            /// 设置模糊区域
            /// </summary>
            public IntPtr hRgnBlur;
            /// <summary>
            /// 在窗口最大化时翻转窗口框架
            /// </summary>
            public bool fTransitionOnMaximized;
        }

        /// <summary>
        /// 边缘空白信息
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        struct MARGINS
        {
            /// <summary>
            /// 窗口左边通明区域
            /// </summary>
            public int cxLeftWidth;
            /// <summary>
            /// 窗口右边通明区域
            /// </summary>
            public int cxRightWidth;
            /// <summary>
            /// 窗口顶边通明区域
            /// </summary>
            public int cyTopHeight;
            /// <summary>
            /// 窗口底边通明区域
            /// </summary>
            public int cyBottomHeight;
        }

        [DllImport(DwmApiLib, EntryPoint="DwmExtendFrameIntoClientArea")]
        static extern uint DwmExtendFrameIntoClientArea(IntPtr hWnd, ref MARGINS pMarInset);
        [DllImport(DwmApiLib, EntryPoint="DwmEnableBlurBehindWindow")]
        static extern uint DwmEnableBlurBehindWindow(IntPtr hWnd, ref DWM_BLURBEHIND pBlurBehind);
        [DllImport(DwmApiLib, EntryPoint = "DwmIsCompositionEnabled")]
        static extern uint DwmIsCompositionEnabled(out bool pfEnabled);

        [DllImport(Kernel32Lib, EntryPoint="LoadLibrary")]
        static extern IntPtr LoadLibrary(string lpFileName);
        [DllImport(Kernel32Lib, EntryPoint="FreeLibrary")]
        static extern bool FreeLibrary(IntPtr hModule);
        [DllImport(Kernel32Lib, EntryPoint="GetProcAddress", CharSet=CharSet.Ansi)]
        static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        /// <summary>
        /// 判断当前系统是否支持AERO
        /// </summary>
        public static bool IsCompositionEnabled()
        {
            bool enabled;
            // A nonzero return is a failed HRESULT, and it is reported the same way as composition
            // being off.
            if(DwmIsCompositionEnabled(out enabled) == 0)
            {
                return enabled;
            }
            return false;
        }

        /// <summary>
        /// Probes dwmapi.dll by loading it and looking up the frame-extension export. InitStyle
        /// checks this result first, so on a system without the library or the function the DWM
        /// imports are never called.
        /// </summary>
        static bool GetEnabledDwm()
        {
            IntPtr pLib = LoadLibrary(DwmApiLib);
            if(pLib != IntPtr.Zero)
            {
                bool ret = GetProcAddress(pLib, "DwmExtendFrameIntoClientArea") != IntPtr.Zero;
                FreeLibrary(pLib);
                return ret;
            }
            return false;
        }

        /// <summary>
        /// Computed once, when the type is initialized.
        /// </summary>
        static readonly bool EnabledDwm = GetEnabledDwm();
        /// <summary>
        /// Reads the default value of the design-mode property as registered for FrameworkElement.
        /// OnVisualParentChanged does nothing when this is true.
        /// </summary>
        static readonly bool g_DesignMode = (bool)DependencyPropertyDescriptor.FromProperty(DesignerProperties.IsInDesignModeProperty, typeof(FrameworkElement)).Metadata.DefaultValue;

        /// <summary>
        /// 客户区边缘延伸
        /// </summary>
        [Category(CategoryName)]
        public Thickness ExtendFrameMargin
        {
            get {return (Thickness)GetValue(ExtendFrameMarginProperty);}
            set {SetValue(ExtendFrameMarginProperty, value);}
        }
        /// <summary>
        /// All five properties use StyleChanged as their change callback, so changing the margin or
        /// any brush reapplies the whole style once a root window is known.
        /// </summary>
        public static readonly DependencyProperty ExtendFrameMarginProperty =
            DependencyProperty.Register("ExtendFrameMargin", typeof(Thickness), typeof(ExtendFrameSetter), new FrameworkPropertyMetadata(new Thickness(0), StyleChanged));

        /// <summary>
        /// 玻璃效果前景
        /// </summary>
        [Category(CategoryName)]
        public Brush GlassForeground
        {
            get {return (Brush)GetValue(GlassForegroundProperty);}
            set {SetValue(GlassForegroundProperty, value);}
        }
        public static readonly DependencyProperty GlassForegroundProperty =
            DependencyProperty.Register("GlassForeground", typeof(Brush), typeof(ExtendFrameSetter), new FrameworkPropertyMetadata(SystemColors.WindowTextBrush, StyleChanged));

        /// <summary>
        /// 玻璃效果背景
        /// </summary>
        [Category(CategoryName)]
        public Brush GlassBackground
        {
            get {return (Brush)GetValue(GlassBackgroundProperty);}
            set {SetValue(GlassBackgroundProperty, value);}
        }
        public static readonly DependencyProperty GlassBackgroundProperty =
            DependencyProperty.Register("GlassBackground", typeof(Brush), typeof(ExtendFrameSetter), new FrameworkPropertyMetadata(Brushes.Transparent, StyleChanged));

        /// <summary>
        /// 无玻璃窗口前景
        /// </summary>
        [Category(CategoryName)]
        public Brush UnGlassForeground
        {
            get {return (Brush)GetValue(UnGlassForegroundProperty);}
            set {SetValue(UnGlassForegroundProperty, value);}
        }
        public static readonly DependencyProperty UnGlassForegroundProperty =
            DependencyProperty.Register("UnGlassForeground", typeof(Brush), typeof(ExtendFrameSetter), new FrameworkPropertyMetadata(SystemColors.WindowTextBrush, StyleChanged));

        /// <summary>
        /// 无玻璃窗口背景
        /// </summary>
        [Category(CategoryName)]
        public Brush UnGlassBackground
        {
            get {return (Brush)GetValue(UnGlassBackgroundProperty);}
            set {SetValue(UnGlassBackgroundProperty, value);}
        }
        public static readonly DependencyProperty UnGlassBackgroundProperty =
            DependencyProperty.Register("UnGlassBackground", typeof(Brush), typeof(ExtendFrameSetter), new FrameworkPropertyMetadata(Brushes.Transparent, StyleChanged));

        /// <summary>
        /// Property changes made before a root window is found are skipped; the style is applied
        /// once the window's handle exists.
        /// </summary>
        static void StyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if(((ExtendFrameSetter)d).m_RootWindow != null)
            {
                ((ExtendFrameSetter)d).InitStyle();
            }
        }

        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);
            //保证设计模式下不破坏设计视图
            if(g_DesignMode)
            {
                return;
            }
            //加载时找到根窗口，然后扩展玻璃
            DependencyObject parent = VisualParent;
            // Walks logical parents starting from the visual parent, and stops at the top or at a
            // parent that is not a FrameworkElement. For example, for an element inside a Grid
            // inside a Window, parent ends up as the Window.
            while(parent is FrameworkElement)
            {
                DependencyObject obj = ((FrameworkElement)parent).Parent;
                if(obj == null)
                {
                    break;
                }
                else
                {
                    parent = obj;
                }
            }
            // If the top is not a Window, m_RootWindow stays null and StyleChanged never applies
            // anything.
            if(parent is Window)
            {
                m_RootWindow = (Window)parent;
                m_RootWindow.SourceInitialized += SourceInitialized;
            }
        }

        void SourceInitialized(object sender, EventArgs e)
        {
            // The hook is added to this element's own presentation source, which is the root
            // window's HwndSource.
            HwndSource hwndSource = PresentationSource.FromVisual(this) as HwndSource;
            if(hwndSource != null)
            {
                hwndSource.AddHook(HwndSourceHook);
            }
            InitStyle();
        }

        IntPtr HwndSourceHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Message 0x31E triggers a fresh InitStyle, so the brushes and the frame are
            // recomputed when it arrives.
            if(msg == 0x31E)
            {
                InitStyle();
            }
            // Retries a frame extension that was put off because the window handle was still zero.
            if(m_NeedUpdate)
            {
                InitStyle();
            }
            handled = false;
            return IntPtr.Zero;
        }

        void ExtendGlassFrame()
        {
            IntPtr hwnd = (new WindowInteropHelper(m_RootWindow)).Handle;
            if(hwnd == IntPtr.Zero)
            {
                // Without a handle nothing can be extended yet, so the flag makes the next hooked
                // message retry.
                m_NeedUpdate = true;
                return;
            }
            m_NeedUpdate = false;
            HwndSource hwndSource = HwndSource.FromHwnd(hwnd);
            // WPF then clears the window to transparent instead of an opaque color, so the
            // extended frame shows behind the content.
            hwndSource.CompositionTarget.BackgroundColor = Colors.Transparent;
            MARGINS margins = new MARGINS();
            Thickness m = ExtendFrameMargin;
            // Thickness values are truncated toward zero; for example, a Left of 10.7 becomes 10.
            // They are passed as given, with no DPI scaling.
            margins.cxLeftWidth = (int)m.Left;
            margins.cxRightWidth = (int)m.Right;
            margins.cyTopHeight = (int)m.Top;
            margins.cyBottomHeight = (int)m.Bottom;
            DwmExtendFrameIntoClientArea(hwnd, ref margins);
        }

        bool m_NeedUpdate;
        Window m_RootWindow;

        void InitStyle()
        {
            // EnabledDwm is tested first, so the && keeps IsCompositionEnabled from calling into
            // dwmapi.dll when it is absent.
            if(EnabledDwm && IsCompositionEnabled())
            {
                ExtendGlassFrame();
                // Callers reach this only after m_RootWindow was found, so it is set here.
                m_RootWindow.Foreground = GlassForeground;
                m_RootWindow.Background = GlassBackground;
            }
            else
            {
                m_RootWindow.Foreground = UnGlassForeground;
                m_RootWindow.Background = UnGlassBackground;
            }
        }
    }
}
