/*
 * Shows a popup modally. Show opens it and runs a nested dispatcher frame, so the call returns
 * only after the popup closes; because StaysOpen is false, a click outside closes it.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Common.Windows
{
	/// <summary>
	/// ポップアップウィンドウ用クラス
	/// </summary>
	public class SimplePopup : Popup
	{
		private DispatcherFrame m_frame;

		static SimplePopup()
		{
			AllowsTransparencyProperty.OverrideMetadata(typeof(SimplePopup), new FrameworkPropertyMetadata(true));
			StaysOpenProperty.OverrideMetadata(typeof(SimplePopup), new FrameworkPropertyMetadata(false));
		}

		/// <summary>
		/// 表示
		/// </summary>
		public void Show()
		{
			if (IsOpen) return;

			IsOpen = true;

			Dispatcher.CurrentDispatcher.Hooks.OperationCompleted += CheckOpen;
			m_frame = new DispatcherFrame();
			Dispatcher.PushFrame(m_frame);
			Dispatcher.CurrentDispatcher.Hooks.OperationCompleted -= CheckOpen;
		}

		/// <summary>
		/// Runs after every dispatcher operation while the frame is pushed, and ends the frame once
		/// the popup has closed.
		/// </summary>
		void CheckOpen(object sender, DispatcherHookEventArgs e)
		{
			if (!IsOpen)
			{
				m_frame.Continue = false;
			}
		}
	}
}
