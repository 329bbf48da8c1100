/*
 * Changes the native style of the Window it is placed in, showing or hiding the minimize and
 * maximize buttons and removing the icon. When it joins a visual tree it climbs the logical
 * parents to the top, and if that is a Window it waits for SourceInitialized before hooking the
 * window procedure. Each WM_SHOWWINDOW then reapplies the three dependency-property settings
 * through SetWindowLong and WM_SETICON. Nothing is hooked in the designer.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.ComponentModel;
using System.Reflection;

//Windowのスタイルを変更する
//(外した際、再び付けなおすのも面倒だからItemでやろうと思ったけどWindow限定だった)

namespace Common.Windows
{
	/// <summary>
	/// Window以外にはつかないらしい
	/// </summary>
	[Obfuscation(Exclude = true)]
	public class WindowStyleSetter : FrameworkElement
	{
		private const string User32LIB = "user32.dll";
		public const int GWL_STYLE = -16;
		public const int GWL_EXSTYLE = -20;

		// styles
		private const int WS_MINIMIZEBOX = 0x00020000;
		private const int WS_MAXIMIZEBOX = 0x00010000;

		// extended styles
		private const int WS_EX_DLGMODALFRAME = 0x00000001;

		//The WM_SETICON message associates a new large or small icon with a window.
		//The system displays the large icon in the ALT+TAB dialog box, and the small icon in the window caption.
		private const uint WM_SETICON = 0x0080;

		//To set the small icon, specify ICON_SMALL in the wParam parameter.
		private const int ICON_SMALL = 0;

		//To set the large icon, specify ICON_BIG in the wParam parameter.
		private const int ICON_BIG = 1;

		private const int WM_SHOWWINDOW = 0x00000018;

		private const string CategoryName = "WindowStyleSetter";

		/// <summary>
		/// Uses the default metadata value of IsInDesignModeProperty to tell whether the code runs
		/// in the designer; it is read once for the type.
		/// </summary>
		private static readonly bool g_DesignMode = (bool)DependencyPropertyDescriptor.FromProperty(
			DesignerProperties.IsInDesignModeProperty, typeof(FrameworkElement)).Metadata.DefaultValue;

		[DllImport(User32LIB)]
		public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

		[DllImport(User32LIB)]
		public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

		[DllImport(User32LIB)]
		private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);


		/// <summary>
		/// 最小化ボタンを有効にする
		/// </summary>
		[Category(CategoryName)]
		public bool EnabledMinimize
		{
			get { return (bool)GetValue(EnabledMinimizeProperty); }
			set { SetValue(EnabledMinimizeProperty, value); }
		}
		public static readonly DependencyProperty EnabledMinimizeProperty =
				DependencyProperty.Register("EnabledMinimize", typeof(bool), typeof(WindowStyleSetter), new FrameworkPropertyMetadata(true));


		/// <summary>
		/// 最大化ボタンを有効にする
		/// </summary>
		[Category(CategoryName)]
		public bool EnabledMaximize
		{
			get { return (bool)GetValue(EnabledMaximizeProperty); }
			set { SetValue(EnabledMaximizeProperty, value); }
		}
		public static readonly DependencyProperty EnabledMaximizeProperty =
				DependencyProperty.Register("EnabledMaximize", typeof(bool), typeof(WindowStyleSetter), new FrameworkPropertyMetadata(true));

		/// <summary>
		/// アイコンを表示する
		/// </summary>
		[Category(CategoryName)]
		public bool ShowIcon
		{
			get { return (bool)GetValue(ShowIconProperty); }
			set { SetValue(ShowIconProperty, value); }
		}
		public static readonly DependencyProperty ShowIconProperty =
				DependencyProperty.Register("ShowIcon", typeof(bool), typeof(WindowStyleSetter), new FrameworkPropertyMetadata(true));

		protected override void OnVisualParentChanged(DependencyObject oldParent)
		{
			base.OnVisualParentChanged(oldParent);

			if (g_DesignMode)
			{
				//デザインモードの時は何もしない
				return;
			}

			DependencyObject parent = VisualParent;
			// Climbs from the visual parent through logical Parent links until an element has
			// none; only if that top element is a Window is it hooked.
			while (parent is FrameworkElement)
			{
				DependencyObject element = ((FrameworkElement)parent).Parent;
				if (element == null)
				{
					break;
				}
				parent = element;
			}

			if (parent is Window)
			{
				Window w = (Window)parent;
				// The hook needs the window's HwndSource, which is looked up when
				// SourceInitialized fires.
				w.SourceInitialized += SourceInitialized;
			}
		}

		private void SourceInitialized(object sender, EventArgs e)
		{
			HwndSource hw = PresentationSource.FromVisual(this) as HwndSource;
			if (hw != null)
			{
				hw.AddHook(HwndSourceHook);
			}
		}

		private IntPtr HwndSourceHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			// The style is reapplied each time the window receives WM_SHOWWINDOW; returning zero
			// with handled left false lets normal processing continue.
			if (msg == WindowStyleSetter.WM_SHOWWINDOW)
			{
				SetStyle(hwnd);
			}

			return IntPtr.Zero;
		}

		private void SetStyle(IntPtr wnd)
		{
			int style = GetWindowLong(wnd, GWL_STYLE);
			// Both button bits are cleared first and then set back from the properties, so
			// EnabledMinimize true with EnabledMaximize false leaves only WS_MINIMIZEBOX set.
			style &= ~(WS_MINIMIZEBOX | WS_MAXIMIZEBOX);
			if (EnabledMinimize)
			{
				style |= WS_MINIMIZEBOX;
			}
			if (EnabledMaximize)
			{
				style |= WS_MAXIMIZEBOX;
			}
			SetWindowLong(wnd, GWL_STYLE, style);

			//アイコンなしの際は
			if (!ShowIcon)
			{
				//ウィンドウからアイコンを取り除く
				SetWindowLong(wnd, GWL_EXSTYLE, GetWindowLong(wnd, GWL_EXSTYLE) | WS_EX_DLGMODALFRAME);
				// The dialog-modal-frame extended style together with null small and large icons
				// removes the caption icon; all three properties default to true, so by default
				// both buttons stay and the icon is kept.
				SendMessage(wnd, WindowStyleSetter.WM_SETICON, new IntPtr(WindowStyleSetter.ICON_SMALL), IntPtr.Zero);
				SendMessage(wnd, WindowStyleSetter.WM_SETICON, new IntPtr(WindowStyleSetter.ICON_BIG), IntPtr.Zero);
			}
		}
	}
}
