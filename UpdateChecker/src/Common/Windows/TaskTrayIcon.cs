/*
 * Puts a WPF-declared icon into the Windows notification area through Shell_NotifyIcon and turns
 * the shell's callback messages into routed events. A hidden HwndSource, made once per instance,
 * owns the icon and receives a registered callback message. WndProc decodes that message into
 * balloon and mouse events and opens the ContextMenu on a right-button release. Changes to the
 * Icon, Text and Visible dependency properties add, modify or delete the tray entry through
 * UpdateIcon and Unregister. The two flags m_NeedRegister and m_IsActive record whether the shell
 * currently holds the icon, so every call can choose between NIM_ADD and NIM_MODIFY. In design
 * mode the shell and the window are never touched.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace Common.Windows
{
    /// <summary>
    /// TaskTrayIcon Class
    /// </summary>
    public class TaskTrayIcon : FrameworkElement, IDisposable
    {
        /// <summary>
        /// プロパティのカテゴリ名
        /// </summary>
        public const string CategoryName = "TaskTrayIcon";

        /// <summary>
        /// WindowsAPI Shell32.dll
        /// </summary>
        private const string shell32 = "shell32.dll";

        /// <summary>
        /// WindowsAPI user32.dll
        /// </summary>
        private const string user32 = "user32.dll";

        /// <summary>
        /// Managed mirror of the Win32 NOTIFYICONDATA, with fields in the same order. With no
        /// StructLayout attribute it is sequential and its ByValTStr buffers are ANSI, which
        /// matches the ANSI Shell_NotifyIcon import. The shell reads only the first cbSize bytes,
        /// so the trailing fields can be dropped on older systems. uVersion shares storage with the
        /// timeout in the Win32 union, which is why ShowBalloonTip writes the timeout into it.
        /// </summary>
        private struct NOTIFYICONDATA
        {
            public uint cbSize;
            public IntPtr hWnd;
            public uint uID;
            public uint uFlags;
            public uint uCallbackMessage;
            public IntPtr hIcon;
            /// <summary>
            /// Fixed in-place buffer of 128 chars; a longer tip string is cut to fit by the
            /// marshaler.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szTip;
            public uint dwState;
            public uint dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string szInfo;
            public uint uVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szInfoTitle;
            public uint dwInfoFlags;
            /// <summary>
            /// guidItem and hBalloonIcon are the last two fields, so the static constructor can
            /// leave them off by shrinking cbSize.
            /// </summary>
            public Guid guidItem;
            public IntPtr hBalloonIcon;
        };

        /// <summary>
        /// Shell_NotifyIcon commands, NIF flags saying which fields are valid, and NIIF balloon
        /// icon codes, taken from the Win32 shell headers.
        /// </summary>
        private const uint NIM_ADD = 0x00000000;
        private const uint NIM_MODIFY = 0x00000001;
        private const uint NIM_DELETE = 0x00000002;
        private const uint NIM_SETFOCUS = 0x00000003;
        private const uint NIM_SETVERSION = 0x00000004;
        private const uint NIF_MESSAGE = 0x00000001;
        private const uint NIF_ICON = 0x00000002;
        private const uint NIF_TIP = 0x00000004;
        private const uint NIF_STATE = 0x00000008;
        private const uint NIF_INFO = 0x00000010;
        private const uint NIF_GUID = 0x00000020;
        private const uint NIF_REALTIME = 0x00000040;
        private const uint NIF_SHOWTIP = 0x00000080;
        private const uint NIS_HIDDEN = 0x00000001;
        private const uint NIS_SHAREDICON = 0x00000002;
        private const uint NOTIFYICON_VERSION = 3;
        private const uint NOTIFYICON_VERSION_4 = 4;
        private const uint NIIF_NONE = 0x00000000;
        private const uint NIIF_INFO = 0x00000001;
        private const uint NIIF_WARNING = 0x00000002;
        private const uint NIIF_ERROR = 0x00000003;
        private const uint NIIF_USER = 0x00000004;
        private const uint NIIF_ICON_MASK = 0x0000000F;
        private const uint NIIF_NOSOUND = 0x00000010;
        private const uint NIIF_LARGE_ICON = 0x00000020;
        private const uint NIIF_RESPECT_QUIET_TIME = 0x00000080;

        /// <summary>
        /// No CharSet is given, so the default ANSI marshaling applies, which matches the ANSI
        /// struct layout.
        /// </summary>
        [DllImport(shell32)]
        private static extern bool Shell_NotifyIcon(uint dwMessage, ref NOTIFYICONDATA lpdata);

        /// <summary>
        /// Returns the same message id for the same string in every process on the session, so the
        /// id can serve as the icon's uCallbackMessage.
        /// </summary>
        [DllImport(user32, CharSet = CharSet.Auto)]
        private static extern uint RegisterWindowMessage(string lpString);

        private const int WM_USER = 0x00000400;
        private const int NIN_SELECT = (WM_USER + 0);
        private const int NINF_KEY = 0x00000001;
        private const int NIN_KEYSELECT = (NIN_SELECT | NINF_KEY);

        /// <summary>
        /// Balloon notification codes. They arrive in the low word of lParam of the callback
        /// message, and WndProc switches on them.
        /// </summary>
        private const int NIN_BALLOONSHOW = (WM_USER + 2);
        private const int NIN_BALLOONHIDE = (WM_USER + 3);
        private const int NIN_BALLOONTIMEOUT = (WM_USER + 4);
        private const int NIN_BALLOONUSERCLICK = (WM_USER + 5);

        private const int NIN_POPUPOPEN = (WM_USER + 6);
        private const int NIN_POPUPCLOSE = (WM_USER + 7);

        /// <summary>
        /// Ordinary mouse message ids. For a tray icon they also arrive as the low word of lParam
        /// of the callback message, not as window messages.
        /// </summary>
        private const int WM_CONTEXTMENU = 0x7b;
        private const int WM_MOUSEMOVE = 0x0200;
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_LBUTTONUP = 0x0202;
        private const int WM_LBUTTONDBLCLK = 0x0203;
        private const int WM_RBUTTONDOWN = 0x0204;
        private const int WM_RBUTTONUP = 0x0205;
        private const int WM_RBUTTONDBLCLK = 0x0206;
        private const int WM_MBUTTONDOWN = 0x0207;
        private const int WM_MBUTTONUP = 0x0208;
        private const int WM_MBUTTONDBLCLK = 0x0209;
        private const int WM_MOUSEWHEEL = 0x020a;

        /// <summary>Designモードかどうかを格納</summary>
        private static readonly bool g_DesignMode;
        /// <summary>NOTIFYICONDATA構造体のサイズを格納</summary>
        private static readonly uint NOTIFYICONDATA_SIZE;
        /// <summary>IDの管理カウンタ</summary>
        private static uint g_ID;
        /// <summary>OSバージョン</summary>
        private static readonly uint g_version;
        /// <summary>NIF_SHOWTIP for callback version 4, else 0; sent with every tip.</summary>
        private static readonly uint g_ShowTip;
        /// <summary>トレイアイコンのコールバックメッセージを格納する。</summary>
        private static readonly uint WM_NotifyShell;

        /// <summary>管理ID</summary>
        private uint m_ID;
        /// <summary>WindowProcedure受信用HwndSource</summary>
        private HwndSource m_Window;

        /// <summary>
        /// クラス型の静的コンストラクタ
        /// </summary>
        static TaskTrayIcon()
        {
            g_ID = 0;
            g_version = 0;

            #region === イベント登録 ===
            // All events use Direct routing, so they are raised only on this element and never
            // bubble or tunnel through a tree.
            BalloonTipClickedEvent = EventManager.RegisterRoutedEvent
            (
                "BalloonTipClicked",
                RoutingStrategy.Direct,
                typeof(RoutedEventHandler),
                typeof(TaskTrayIcon)
            );

            BalloonTipClosedEvent = EventManager.RegisterRoutedEvent
            (
                "BalloonTipClosed",
                RoutingStrategy.Direct,
                typeof(RoutedEventHandler),
                typeof(TaskTrayIcon)
            );

            BalloonTipShownEvent = EventManager.RegisterRoutedEvent
            (
                "BalloonTipShown",
                RoutingStrategy.Direct,
                typeof(RoutedEventHandler),
                typeof(TaskTrayIcon)
            );

            TaskTrayMouseDoubleClickEvent = EventManager.RegisterRoutedEvent
            (
                "TaskTrayMouseDoubleClick",
                RoutingStrategy.Direct,
                typeof(TaskTrayIconMouseEventHandler),
                typeof(TaskTrayIcon)
            );

            TaskTrayMouseDownEvent = EventManager.RegisterRoutedEvent
            (
                "TaskTrayMouseDown",
                RoutingStrategy.Direct,
                typeof(TaskTrayIconMouseEventHandler),
                typeof(TaskTrayIcon)
            );

            TaskTrayMouseMoveEvent = EventManager.RegisterRoutedEvent
            (
                "TaskTrayMouseMove",
                RoutingStrategy.Direct,
                typeof(TaskTrayIconMouseEventHandler),
                typeof(TaskTrayIcon)
            );

            TaskTrayMouseUpEvent = EventManager.RegisterRoutedEvent
            (
                "TaskTrayMouseUp",
                RoutingStrategy.Direct,
                typeof(TaskTrayIconMouseEventHandler),
                typeof(TaskTrayIcon)
            );
            #endregion === イベント登録 ===

            // Only Icon, Text and Visible get change callbacks. The balloon properties are read
            // only at the moment ShowBalloonTip runs.
            BalloonTipIconProperty = DependencyProperty.Register
            (
                "BalloonTipIcon",
                typeof(ToolTipIcon),
                typeof(TaskTrayIcon),
                new FrameworkPropertyMetadata(ToolTipIcon.None)
            );

            BalloonTipTextProperty = DependencyProperty.Register
            (
                "BalloonTipText",
                typeof(String),
                typeof(TaskTrayIcon),
                new FrameworkPropertyMetadata((String)null)
            );

            BalloonTipTitleProperty = DependencyProperty.Register
            (
                "BalloonTipTitle",
                typeof(String),
                typeof(TaskTrayIcon),
                new FrameworkPropertyMetadata((String)null)
            );

            // Balloon timeout in milliseconds, 10 * 1000 = 10000, that is 10 seconds by default.
            BalloonTipTimeoutProperty = DependencyProperty.Register
            (
                "BalloonTipTimeout",
                typeof(Int32),
                typeof(TaskTrayIcon),
                new FrameworkPropertyMetadata(10 * 1000)
            );

            IconProperty = DependencyProperty.Register
            (
                "Icon",
                typeof(ImageSource),
                typeof(TaskTrayIcon),
                new FrameworkPropertyMetadata((ImageSource)null, new PropertyChangedCallback(IconPropertyChanged))
            );

            TextProperty = DependencyProperty.Register
            (
                "Text",
                typeof(String),
                typeof(TaskTrayIcon),
                new FrameworkPropertyMetadata((String)null, new PropertyChangedCallback(TextPropertyChanged))
            );

            VisibleProperty = DependencyProperty.Register
            (
                "Visible",
                typeof(Boolean),
                typeof(TaskTrayIcon),
                new FrameworkPropertyMetadata(false, new PropertyChangedCallback(VisiblePropertyChanged))
            );

            // The element draws nothing itself, so it defaults to Collapsed and takes no layout
            // space when placed in XAML.
            VisibilityProperty.OverrideMetadata(typeof(TaskTrayIcon), new FrameworkPropertyMetadata(Visibility.Collapsed));

            // The designer overrides the default of IsInDesignModeProperty, so reading the default
            // value from the metadata tells whether a designer hosts this type.
            g_DesignMode = (Boolean)DependencyPropertyDescriptor.FromProperty(DesignerProperties.IsInDesignModeProperty, typeof(FrameworkElement)).Metadata.DefaultValue;
            if (g_DesignMode)
            {
                // Returning here leaves NOTIFYICONDATA_SIZE and WM_NotifyShell at zero. Instance
                // code checks g_DesignMode before using either value.
                return;
            }

            // NOTIFYICONDATA構造体サイズ計算
            int size = Marshal.SizeOf(typeof(NOTIFYICONDATA));
            // On 32-bit the full ANSI struct is 508 bytes. With major version below 6 it becomes
            // 508 - 4 = 504 without hBalloonIcon, and with minor version 0 it becomes 504 - 16 =
            // 488 without guidItem.
            Version osVersion = Environment.OSVersion.Version;
            if (osVersion.Major < 6)
            {
                size = size - Marshal.SizeOf(IntPtr.Zero);
                if (osVersion.Minor == 0)
                {
                    size = size - Marshal.SizeOf(Guid.Empty);
                }
                // Systems before major version 6 get the older callback version, and version 6 and
                // later get version 4. The value is only written into uVersion on NIM_ADD.
                g_version = NOTIFYICON_VERSION;
            }
            else
            {
                g_version = NOTIFYICON_VERSION_4;
                // Version 4 hides the standard tip unless NIF_SHOWTIP is given with it.
                g_ShowTip = NIF_SHOWTIP;
            }
            NOTIFYICONDATA_SIZE = (uint)size;

            // The message name is a fixed string, so every instance and every process running this
            // code shares one callback message id. WndProc compares incoming messages against it.
            WM_NotifyShell = RegisterWindowMessage("MSG_5107EE50-BDCE-41a6-BB48-FE54679DF291");
        }

        #region === イベント ===

        #region --- BalloonTipを呼び出して ---
        /// <summary>
        /// BalloonTip領域内でクリックされた場合、バルーンが閉じるとき
        /// </summary>
        public event RoutedEventHandler BalloonTipClicked
        {
            // Wraps the routed event in a CLR event, so XAML and code can subscribe with += and
            // handlers are stored in the element's handler store.
            add { AddHandler(BalloonTipClickedEvent, value); }
            remove { RemoveHandler(BalloonTipClickedEvent, value); }
        }

        /// <summary>
        /// BalloonTipが閉じるとき
        /// </summary>
        public event RoutedEventHandler BalloonTipClosed
        {
            add { AddHandler(BalloonTipClosedEvent, value); }
            remove { RemoveHandler(BalloonTipClosedEvent, value); }
        }

        /// <summary>
        /// BalloonTipの表示時
        /// </summary>
        public event RoutedEventHandler BalloonTipShown
        {
            add { AddHandler(BalloonTipShownEvent, value); }
            remove { RemoveHandler(BalloonTipShownEvent, value); }
        }
        #endregion --- BalloonTipを呼び出して ---

        #region --- WindowsProcedureハンドル イベント ---
        /// <summary>
        /// マウスイベントのダブルクリック
        /// </summary>
        public event TaskTrayIconMouseEventHandler TaskTrayMouseDoubleClick
        {
            add { AddHandler(TaskTrayMouseDoubleClickEvent, value); }
            remove { RemoveHandler(TaskTrayMouseDoubleClickEvent, value); }
        }

        /// <summary>
        /// マウスイベントのボタン押下
        /// </summary>
        public event TaskTrayIconMouseEventHandler TaskTrayMouseDown
        {
            add { AddHandler(TaskTrayMouseDownEvent, value); }
            remove { RemoveHandler(TaskTrayMouseDownEvent, value); }
        }

        /// <summary>
        /// マウスイベントのマウス移動
        /// </summary>
        public event TaskTrayIconMouseEventHandler TaskTrayMouseMove
        {
            add { AddHandler(TaskTrayMouseMoveEvent, value); }
            remove { RemoveHandler(TaskTrayMouseMoveEvent, value); }
        }

        /// <summary>
        /// マウスイベントのボタンキー押上
        /// </summary>
        public event TaskTrayIconMouseEventHandler TaskTrayMouseUp
        {
            add { AddHandler(TaskTrayMouseUpEvent, value); }
            remove { RemoveHandler(TaskTrayMouseUpEvent, value); }
        }
        #endregion --- WindowsProcedureハンドル イベント ---

        #endregion === イベント ===

        #region === プロパティ ===

        /// <summary>
        /// balloon tooltip attributeとして表示するアイコンを取得または設定
        /// </summary>
        [Category("TaskTrayIcon")]
        public ToolTipIcon BalloonTipIcon
        {
            get { return (ToolTipIcon)GetValue(BalloonTipIconProperty); }
            set { SetValue(BalloonTipIconProperty, value); }
        }

        /// <summary>
        /// balloon tooltip attributeとして表示するテキストを取得または設定
        /// </summary>
        [Category("TaskTrayIcon")]
        public String BalloonTipText
        {
            get { return (String)GetValue(BalloonTipTextProperty); }
            set { SetValue(BalloonTipTextProperty, value); }
        }

        /// <summary>
        /// balloon tooltip attributeとして表示するタイトルを取得または設定
        /// </summary>
        [Category("TaskTrayIcon")]
        public String BalloonTipTitle
        {
            get { return (String)GetValue(BalloonTipTitleProperty); }
            set { SetValue(BalloonTipTitleProperty, value); }
        }

        /// <summary>
        /// balloon tooltipの表示時間を取得または設定
        /// </summary>
        [Category("TaskTrayIcon")]
        public Int32 BalloonTipTimeout
        {
            get { return (Int32)GetValue(BalloonTipTimeoutProperty); }
            set { SetValue(BalloonTipTimeoutProperty, value); }
        }

        /// <summary>
        /// イメージを取得または設定
        /// </summary>
        [Category("TaskTrayIcon")]
        public ImageSource Icon
        {
            get { return (ImageSource)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        /// <summary>
        /// テキストを取得または設定
        /// </summary>
        [Category("TaskTrayIcon")]
        public String Text
        {
            get { return (String)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// アイコンの表示状態を取得または設定
        /// </summary>
        [Category("TaskTrayIcon")]
        public Boolean Visible
        {
            get { return (Boolean)GetValue(VisibleProperty); }
            set { SetValue(VisibleProperty, value); }
        }

        /// <summary>
        /// TaskTrayIcon.BalloonTipIcon依存プロパティの登録
        /// </summary>
        public static readonly DependencyProperty BalloonTipIconProperty;

        /// <summary>
        /// TaskTrayIcon.BalloonTipText依存プロパティの登録
        /// </summary>
        public static readonly DependencyProperty BalloonTipTextProperty;

        /// <summary>
        /// TaskTrayIcon.BalloonTipTitle依存プロパティの登録
        /// </summary>
        public static readonly DependencyProperty BalloonTipTitleProperty;

        /// <summary>
        /// TaskTrayIcon.BalloonTipTimeout依存プロパティの登録
        /// </summary>
        public static readonly DependencyProperty BalloonTipTimeoutProperty;

        /// <summary>
        /// TaskTrayIcon.Icon依存プロパティの登録
        /// </summary>
        public static readonly DependencyProperty IconProperty;

        /// <summary>
        /// TaskTrayIcon.Text依存プロパティの登録
        /// </summary>
        public static readonly DependencyProperty TextProperty;

        /// <summary>
        /// TaskTrayIcon.Visible依存プロパティの登録
        /// </summary>
        public static readonly DependencyProperty VisibleProperty;

        #endregion === プロパティ ===

        #region === PropertyChangedの定義 ===
        /// <summary>Icon依存プロパティの変更時のイベント登録コールバック</summary>
        /// <param name="d">TaskTrayIcon への参照</param>
        /// <param name="e">DependencyPropertyChangedEventArgs</param>
        /// <returns>なし</returns>
        private static void IconPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TaskTrayIcon)d).OnIconPropertyChanged(e);
        }

        /// <summary>Text依存プロパティの変更時のイベント登録コールバック</summary>
        /// <param name="d">TaskTrayIcon への参照</param>
        /// <param name="e">DependencyPropertyChangedEventArgs</param>
        /// <returns>なし</returns>
        private static void TextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TaskTrayIcon)d).OnTextPropertyChanged(e);
        }

        /// <summary>Visible依存プロパティの変更時のイベント登録コールバック</summary>
        /// <param name="d">TaskTrayIcon への参照</param>
        /// <param name="e">DependencyPropertyChangedEventArgs</param>
        /// <returns>なし</returns>
        private static void VisiblePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TaskTrayIcon)d).OnVisiblePropertyChanged(e);
        }

        /// <summary>BalloonTipIcon依存プロパティが変更されたときに発生するコールバック関数</summary>
        /// <param name="e">DependencyPropertyChangedEventArgs</param>
        /// <returns>なし</returns>
        private void OnBalloonTipIconPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>BalloonTipText依存プロパティが変更されたときに発生するコールバック関数</summary>
        /// <param name="e">DependencyPropertyChangedEventArgs</param>
        /// <returns>なし</returns>
        private void OnBalloonTipTextPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>BalloonTipTitle依存プロパティが変更されたときに発生するコールバック関数</summary>
        /// <param name="e">DependencyPropertyChangedEventArgs</param>
        /// <returns>なし</returns>
        private void OnBalloonTipTitlePropertyChanged(DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>Icon依存プロパティが変更されたときに発生するコールバック関数</summary>
        /// <param name="e">DependencyPropertyChangedEventArgs</param>
        /// <returns>なし</returns>
        private void OnIconPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            // The new value is taken before the design-mode check, but nothing else runs in the
            // designer.
            ImageSource imageSource = (ImageSource)e.NewValue;
            if (g_DesignMode) return;
            if (imageSource != null)
            {
                // Uses the current Visible value, so setting Icon alone on an invisible element
                // does not add it to the tray. Setting Icon to null removes any registered entry.
                UpdateIcon(Visible, imageSource);
            }
            else
            {
                Unregister();
            }
        }

        /// <summary>Text依存プロパティが変更されたときに発生するコールバック関数</summary>
        /// <param name="e">DependencyPropertyChangedEventArgs</param>
        /// <returns>なし</returns>
        private void OnTextPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            String text = (String)e.NewValue;
            // Text changes are ignored until UpdateIcon has once loaded an icon and set
            // m_IsActive.
            if ((g_DesignMode == true) || (m_IsActive == false)) return;
            // While registered, only the tip is sent with NIF_TIP. Otherwise a full re-add is
            // tried, which also picks up the new Text.
            if (m_NeedRegister == false)
            {
                NOTIFYICONDATA data = new NOTIFYICONDATA();
                data.cbSize = NOTIFYICONDATA_SIZE;
                data.hWnd = m_Window.Handle;
                data.uID = m_ID;
                data.uFlags = NIF_TIP | g_ShowTip;

                // A null or empty text leaves szTip unset, so the shell receives an empty tip.
                if ((text != null) && (text.Length > 0))
                {
                    data.szTip = text;
                }
                // A failed modify marks the icon as needing a fresh NIM_ADD. The next UpdateIcon
                // or ShowBalloonTip call then re-adds it instead of modifying it.
                if (Shell_NotifyIcon(NIM_MODIFY, ref data) == false)
                {
                    m_NeedRegister = true;
                    return;
                }
            }
            else
            {
                UpdateIcon();
            }
        }

        /// <summary>Visible依存プロパティが変更されたときに発生するコールバック関数</summary>
        /// <param name="e">DependencyPropertyChangedEventArgs</param>
        /// <returns>なし</returns>
        private void OnVisiblePropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            // true tries to add or refresh the icon with the current Icon value. false deletes the
            // tray entry and clears m_IsActive.
            Boolean visible = (Boolean)e.NewValue;
            if (g_DesignMode) return;
            if (visible)
            {
                UpdateIcon(true, Icon);
            }
            else
            {
                Unregister();
            }
        }
        #endregion === PropertyChangedの定義 ===

        #region === コンストラクタ ===
        /// <summary>
        /// クラス型のコンストラクタ
        /// </summary>
        public TaskTrayIcon()
        {
            // 管理IDを取得し、カウンタ管理
            m_ID = g_ID;
            // Each instance takes the next counter value as its uID. Together with its own window
            // handle this identifies the icon in every Shell_NotifyIcon call.
            g_ID++;

            // Starts unregistered, so the first successful UpdateIcon goes through NIM_ADD.
            m_NeedRegister = true;

            // ウィンドウプロシージャを登録
            if (g_DesignMode == false)
            {
                // A zero-sized window with zero style, never shown. It exists only to own the tray
                // icon and receive the shell's callback messages through the hook.
                m_Window = new HwndSource(0, 0, 0, 0, 0, "TaskTrayIcon_Window", IntPtr.Zero);
                // If the window is disposed from elsewhere, the tray entry is removed first and
                // m_Window is cleared, so later calls see the window as gone.
                m_Window.Disposed += new EventHandler(WindowDisposed);
                m_Window.AddHook(new HwndSourceHook(WndProc));
            }
        }
        #endregion === コンストラクタ ===

        #region === デストラクタ ===
        /// <summary>
        /// クラス型のデストラクタ
        /// </summary>
        ~TaskTrayIcon()
        {
            // Runs only when Dispose was never called. After Dispose, m_Window is null and Cleanup
            // does nothing.
            Cleanup();
        }
        #endregion === デストラクタ ===

        #region === Win32APIイベント ===

        #region === 解放系 ===
        /// <summary>
        /// Windowの解放
        /// </summary>
        /// <param name="sender">イベントハンドラへの参照</param>
        /// <param name="e">イベントデータ</param>
        private void WindowDisposed(object sender, EventArgs e)
        {
            // Unregister still reads m_Window.Handle, so m_Window is cleared only after it
            // returns.
            Unregister();
            m_Window = null;
        }
        #endregion === 解放系 ===

        #region === ウィンドウプロシージャ ===
        /// <summary>
        /// Low-orderワードの割り当て
        /// </summary>
        /// <param name="lp">パラメータ値</param>
        /// <returns>short</returns>
        private static short GET_X_LPARAM(IntPtr lp)
        {
            // Takes the low 16 bits as a signed value, so multi-monitor coordinates left of or
            // above the primary screen stay negative. For example, 0x00C80064 gives 100, and a low
            // word of 0xFFFF gives -1.
            return (short)(int)lp;
        }

        /// <summary>
        /// High-orderワードの割り当て
        /// </summary>
        /// <param name="lp">パラメータ値</param>
        /// <returns>short</returns>
        private static short GET_Y_LPARAM(IntPtr lp)
        {
            // Shifts the high word down and keeps it signed. For example, 0x00C80064 gives 200.
            return (short)((int)lp >> 16);
        }

        /// <summary>
        /// ウィンドウプロシージャ
        /// </summary>
        /// <param name="hwnd">ウィンドウのハンドル</param>
        /// <param name="msg">Uint型メッセージ</param>
        /// <param name="wParam">Additional message-specific information.</param>
        /// <param name="lParam">Additional message-specific information.</param>
        /// <param name="handled">ハンドルされたかどうか</param>
        /// <returns>The return value is the result of the message processing and depends on the message sent.</returns>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Only the registered tray message is handled. All other messages leave handled false,
            // so HwndSource passes them on to default processing.
            if (msg == WM_NotifyShell)
            {
                // Only the low word of lParam holds the notification or mouse code. Masking it
                // ignores any icon id the shell may put in the high word.
                switch ((int)lParam & 0xffff)
                {
                    // 表示
                    case NIN_BALLOONSHOW:
                        RaiseEvent(new RoutedEventArgs(BalloonTipShownEvent));
                        break;
                    case NIN_BALLOONTIMEOUT:
                        RaiseEvent(new RoutedEventArgs(BalloonTipClosedEvent));
                        break;
                    case NIN_BALLOONUSERCLICK:
                        RaiseEvent(new RoutedEventArgs(BalloonTipClickedEvent));
                        break;
                    case WM_MOUSEMOVE:
                        // The X and Y passed to handlers are the two signed halves of wParam,
                        // taken with GET_X_LPARAM and GET_Y_LPARAM. Mouse move always reports
                        // MouseButton.Left.
                        RaiseEvent(new TaskTrayIconMouseEventArgs(TaskTrayMouseMoveEvent, MouseButton.Left, GET_X_LPARAM(wParam), GET_Y_LPARAM(wParam)));
                        break;
                    case WM_LBUTTONDOWN:
                        RaiseEvent(new TaskTrayIconMouseEventArgs(TaskTrayMouseDownEvent, MouseButton.Left, GET_X_LPARAM(wParam), GET_Y_LPARAM(wParam)));
                        break;
                    case WM_LBUTTONUP:
                        RaiseEvent(new TaskTrayIconMouseEventArgs(TaskTrayMouseUpEvent, MouseButton.Left, GET_X_LPARAM(wParam), GET_Y_LPARAM(wParam)));
                        break;
                    case WM_LBUTTONDBLCLK:
                        RaiseEvent(new TaskTrayIconMouseEventArgs(TaskTrayMouseDoubleClickEvent, MouseButton.Left, GET_X_LPARAM(wParam), GET_Y_LPARAM(wParam)));
                        break;
                    case WM_RBUTTONDOWN:
                        RaiseEvent(new TaskTrayIconMouseEventArgs(TaskTrayMouseDownEvent, MouseButton.Right, GET_X_LPARAM(wParam), GET_Y_LPARAM(wParam)));
                        break;
                    case WM_RBUTTONUP:
                        RaiseEvent(new TaskTrayIconMouseEventArgs(TaskTrayMouseUpEvent, MouseButton.Right, GET_X_LPARAM(wParam), GET_Y_LPARAM(wParam)));
                        // The context menu opens only after the right-button-up event has been
                        // raised, so handlers run before the menu appears. PlacementMode.Mouse
                        // puts it at the cursor, because this element has no on-screen position.
                        if (ContextMenu != null)
                        {
                            ContextMenu.Placement = PlacementMode.Mouse;
                            ContextMenu.IsOpen = true;
                        }
                        break;
                    case WM_RBUTTONDBLCLK:
                        RaiseEvent(new TaskTrayIconMouseEventArgs(TaskTrayMouseDoubleClickEvent, MouseButton.Right, GET_X_LPARAM(wParam), GET_Y_LPARAM(wParam)));
                        break;
                    case WM_MBUTTONDOWN:
                        RaiseEvent(new TaskTrayIconMouseEventArgs(TaskTrayMouseDownEvent, MouseButton.Middle, GET_X_LPARAM(wParam), GET_Y_LPARAM(wParam)));
                        break;
                    case WM_MBUTTONUP:
                        RaiseEvent(new TaskTrayIconMouseEventArgs(TaskTrayMouseUpEvent, MouseButton.Middle, GET_X_LPARAM(wParam), GET_Y_LPARAM(wParam)));
                        break;
                    case WM_MBUTTONDBLCLK:
                        RaiseEvent(new TaskTrayIconMouseEventArgs(TaskTrayMouseDoubleClickEvent, MouseButton.Middle, GET_X_LPARAM(wParam), GET_Y_LPARAM(wParam)));
                        break;
                    // 削除
                    case NIN_BALLOONHIDE:
                        break;
                }
                // Every message with the tray message id is marked handled and returns zero,
                // including codes that no case matches.
                handled = true;
                return (IntPtr.Zero);
            }
            handled = false;
            return (IntPtr.Zero);
        }
        #endregion === ウィンドウプロシージャ ===

        #endregion === Win32APIイベント ===

        #region === メソッド ===

        /// <summary>
        /// Balloon Tooltipを動的に表示する。
        /// </summary>
        /// <param name="timeout">表示時間</param>
        public void ShowBalloonTip(Int32 timeout)
        {
            // Stores the timeout in the dependency property first, because the parameterless
            // overload reads everything from properties.
            BalloonTipTimeout = timeout;
            ShowBalloonTip();
        }

        /// <summary>
        /// Balloon Tooltipを動的に表示する。
        /// </summary>
        /// <param name="timeout">表示時間</param>
        /// <param name="tipTitle">Tooltipのタイトル</param>
        /// <param name="tipText">Tooltipの説明文</param>
        /// <param name="tipIcon">Tooltipに表示させるアイコン</param>
        public void ShowBalloonTip(Int32 timeout, String tipTitle, String tipText, ToolTipIcon tipIcon)
        {
            // The given values stay in the properties, so a later parameterless ShowBalloonTip
            // shows the same balloon again.
            BalloonTipTimeout = timeout;
            BalloonTipText = tipText;
            BalloonTipTitle = tipTitle;
            BalloonTipIcon = tipIcon;

            ShowBalloonTip();
        }

        /// <summary>
        /// 登録時に設定したデータに従ってBalloonTipを表示
        /// </summary>
        /// <returns>なし</returns>
        public void ShowBalloonTip()
        {
            // Short-circuit order matters here. The icon must have been activated, and UpdateIcon
            // runs only when the icon is not registered. A failed re-add cancels the balloon.
            if ((m_IsActive == false) || ((m_NeedRegister == true) && (UpdateIcon() == false)))
            {
                return;
            }

            NOTIFYICONDATA data = new NOTIFYICONDATA();

            data.cbSize = NOTIFYICONDATA_SIZE;
            data.hWnd = m_Window.Handle;
            data.uID = m_ID;
            // Only NIF_INFO is set, so this modify changes the balloon and leaves the icon and tip
            // alone.
            data.uFlags = NIF_INFO;
            // The timeout goes into uVersion because that field holds the timeout in the Win32
            // union.
            data.uVersion = (uint)BalloonTipTimeout;

            data.szInfo = BalloonTipText;
            data.szInfoTitle = BalloonTipTitle;
            // ToolTipIcon.None and any other value leave dwInfoFlags at 0, which is NIIF_NONE, so
            // the balloon shows no icon.
            switch (BalloonTipIcon)
            {
                case ToolTipIcon.Info:
                    data.dwInfoFlags = NIIF_INFO;
                    break;
                case ToolTipIcon.Warning:
                    data.dwInfoFlags = NIIF_WARNING;
                    break;
                case ToolTipIcon.Error:
                    data.dwInfoFlags = NIIF_ERROR;
                    break;
            }

            // A null or empty BalloonTipText sends nothing at all, even if a title is set.
            if ((data.szInfo != null) && (data.szInfo.Length > 0))
            {
                Shell_NotifyIcon(NIM_MODIFY, ref data);
            }
        }
        #endregion === メソッド ===

        #region === 必要変数 ===
        /// <summary>WindowProcedureで必要となるイベント</summary>
        public static readonly RoutedEvent BalloonTipClickedEvent;
        /// <summary>WindowProcedureで必要となるイベント</summary>
        public static readonly RoutedEvent BalloonTipClosedEvent;
        /// <summary>WindowProcedureで必要となるイベント</summary>
        public static readonly RoutedEvent BalloonTipShownEvent;
        /// <summary>WindowProcedureで必要となるイベント</summary>
        public static readonly RoutedEvent TaskTrayMouseDoubleClickEvent;
        /// <summary>WindowProcedureで必要となるイベント</summary>
        public static readonly RoutedEvent TaskTrayMouseDownEvent;
        /// <summary>WindowProcedureで必要となるイベント</summary>
        public static readonly RoutedEvent TaskTrayMouseMoveEvent;
        /// <summary>WindowProcedureで必要となるイベント</summary>
        public static readonly RoutedEvent TaskTrayMouseUpEvent;
        #endregion === 必要変数 ===

        #region === 初期化系メソッド ===

        /// <summary>
        /// アイコンを更新
        /// </summary>
        /// <returns>登録済みであればtrue</returns>
        private bool UpdateIcon()
        {
            // Refreshes the icon from the current Visible and Icon values. ShowBalloonTip and
            // OnTextPropertyChanged use the result to decide whether the icon is registered.
            return UpdateIcon(Visible, Icon);
        }

        /// <summary>
        /// アイコンを更新
        /// </summary>
        /// <param name="visible">アイコンの表示状態</param>
        /// <param name="imageSource">ImageSourceに設定されているアイコンイメージ</param>
        /// <returns>登録済みであればtrue</returns>
        private bool UpdateIcon(Boolean visible, ImageSource imageSource)
        {
            // An invisible element or a missing image never reaches the shell, and the method
            // returns false.
            if ((visible == false) || (imageSource == null))
            {
                return (false);
            }

            // The image source's string form must be a URI that Application.GetResourceStream can
            // resolve, such as a pack URI to an application resource. Otherwise (a file path, a
            // missing resource) res is null and nothing is registered.
            System.Windows.Resources.StreamResourceInfo res = null;
            try
            {
                res = Application.GetResourceStream(new Uri(imageSource.ToString()));
            }
            catch
            { }
            if (res == null)
            {
                return (false);
            }

            try
            {
                // The GDI icon lives only for this using block, and only its handle is given to
                // the shell.
                using (res.Stream)
                using (Icon imgIcon = new Icon(res.Stream))
                {
                    // Set once the icon has been decoded, before the shell call. From then on,
                    // text changes and balloons are attempted.
                    m_IsActive = true;
                    // トレイに表示するアイコンを登録
                    NOTIFYICONDATA data = new NOTIFYICONDATA();
                    // While registered, only the icon image is swapped with NIM_MODIFY. A
                    // successful modify returns here without a NIM_ADD, and a failed one falls
                    // through to a full add.
                    if (m_NeedRegister == false)
                    {
                        // アイコンのみ変更
                        data.cbSize = NOTIFYICONDATA_SIZE;
                        data.hWnd = m_Window.Handle;
                        data.uID = m_ID;
                        data.uFlags = NIF_ICON;
                        data.hIcon = imgIcon.Handle;
                        if (Shell_NotifyIcon(NIM_MODIFY, ref data) == true)
                        {
                            return (true);
                        }
                        // The modify failed, so the entry is treated as gone and re-added below.
                        m_NeedRegister = true;
                    }

                    if (m_Window == null)
                    {   // 環境によっては、Window_Unloadedのタイミングが保障できないため。
                        return (false);
                    }

                    data.cbSize = NOTIFYICONDATA_SIZE;
                    data.hWnd = m_Window.Handle;
                    data.uID = m_ID;
                    // A full add sets the callback message, icon and tip, which lets WndProc
                    // receive clicks and balloon notifications for this uID.
                    data.uFlags = (NIF_MESSAGE | NIF_ICON | NIF_TIP);
                    data.uCallbackMessage = WM_NotifyShell;
                    data.hIcon = imgIcon.Handle;
                    data.szTip = Text;

                    if ((data.szTip != null) && (data.szTip.Length > 0))
                    {
                        data.uFlags |= NIF_TIP | g_ShowTip;
                    }

                    // The callback version chosen in the static constructor goes into uVersion on
                    // add.
                    data.uVersion = g_version;
                    // The registration state follows the add result. If the shell refuses, for
                    // example while the taskbar is not yet running, the next UpdateIcon call tries
                    // NIM_ADD again.
                    m_NeedRegister = (Shell_NotifyIcon(NIM_ADD, ref data) == false);
                    // The callback version takes effect only through NIM_SETVERSION. Until then
                    // the shell uses the legacy callback, whose wParam is the icon id, not X and Y.
                    if (m_NeedRegister == false)
                    {
                        Shell_NotifyIcon(NIM_SETVERSION, ref data);
                    }
                }
            }
            catch
            { }

            // true only when the icon is registered after this call.
            return (m_NeedRegister == false);
        }

        /// <summary>
        /// トレイアイコンの所有権放棄
        /// </summary>
        /// <returns>なし</returns>
        private void Unregister()
        {
            // Cleared even when nothing is registered, so text changes and balloons stop until the
            // next successful UpdateIcon.
            m_IsActive = false;
            if (m_NeedRegister == true)
            {
                // まだ登録できていないので、何もしない
                return;
            }
            // トレイに表示するアイコンの削除
            NOTIFYICONDATA data = new NOTIFYICONDATA();
            // NIM_DELETE needs only hWnd and uID to find the entry.
            data.cbSize = NOTIFYICONDATA_SIZE;
            data.hWnd = m_Window.Handle;
            data.uID = m_ID;

            Shell_NotifyIcon(NIM_DELETE, ref data);
            // The entry is treated as removed whatever the delete returned, so the next UpdateIcon
            // uses NIM_ADD.
            m_NeedRegister = true;
        }

        /// <summary>
        /// 解放
        /// </summary>
        /// <returns>なし</returns>
        private void Cleanup()
        {
            if (m_Window != null)
            {
                // Unregister runs before Dispose, because it needs the window handle. Dispose then
                // raises WindowDisposed, whose second Unregister returns early because
                // m_NeedRegister is already true.
                Unregister();
                m_Window.Dispose();
                m_Window = null;
            }
        }

        /// <summary>
        /// TrayIcon／WindowハンドルをTaskTrayから削除する。
        /// </summary>
        /// <returns>なし</returns>
        public void Dispose()
        {
            // Safe to call more than once, because Cleanup does nothing once m_Window is null.
            Cleanup();
        }
        #endregion === 初期化系メソッド ===

        #region === フィールド ===
        /// <summary>Balloon Tooltipを活性状態かどうかを判定する変数</summary>
        private Boolean m_IsActive;

        /// <summary>Balloon Tooltipのりソース再フェッチを判定する変数</summary>
        private Boolean m_NeedRegister;
        #endregion === フィールド ===
    }
}
