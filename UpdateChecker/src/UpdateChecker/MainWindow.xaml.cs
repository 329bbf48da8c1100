/*
 * Shows a notice window and a blinking tray icon, and ties the application's lifetime to the
 * window. Init must run before the window loads, because Window_Loaded uses the stored checker.
 * Init also builds the two-frame tray animation timer. Closing the window by either button ends
 * the application. A mouse-down on the tray icon hides the icon, stops the animation and brings
 * the window back through the dispatcher.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using Common.Windows;

namespace UpdateChecker {
	/// <summary>
	/// MainWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class MainWindow : Window {
		// DLダウンロードURL
		string m_DownloadURL;
		// 更新確認機能
		UpdateCheckerCore m_Checker;
		// タスクトレイアニメーション用タイマー
		DispatcherTimer m_Timer;
		// タスクトレイアイコン配列
		BitmapSource[] m_Icons;
		// タスクトレイアイコンアニメーション用インデックス
		int m_AnimatIndex;

		public MainWindow() {
			InitializeComponent();
		}

		/// <summary>
		/// 初期化
		/// </summary>
		public void Init(string msg, string url, UpdateCheckerCore checker) {
			m_Checker=checker;
			AppIcon.SetAppIcon(this); // アイコンをセット

			// メッセージをセット
			TextBlock_Main.Text=msg;
			
			// DLページを保持
			m_DownloadURL=url;
			
			// タスクトレイアイコンの文字列を設定
			TaskTrayIcon_Main.Text=Title;

			// タスクトレイアイコンをリソースから取得
			m_Icons=new[] { 
				FindResource("TrayIcon0") as BitmapSource,
				FindResource("TrayIcon1") as BitmapSource,
			};
			// タスクトレイアイコンアニメーション用タイマー
			m_Timer=new DispatcherTimer(TimeSpan.FromMilliseconds(300), DispatcherPriority.Normal, TaskTrayAnimation, Dispatcher);
		}

		/// <summary>
		/// タスクトレイアイコンをアニメーション
		/// </summary>
		private void TaskTrayAnimation(object sender, EventArgs e) {
			// With two frames the index runs 0, 1, 0, 1…, so the icon alternates on every 300 ms
			// tick.
			TaskTrayIcon_Main.Icon=m_Icons[m_AnimatIndex];
			// フレームを進める
			m_AnimatIndex++;
			// 終端まで来たら初期フレームに戻る
			if(m_AnimatIndex>=m_Icons.Length) {
				m_AnimatIndex=0;
			}
		}


		/// <summary>
		/// ウィンドウの起動
		/// </summary>
		private void ActivateSelf() {
			// ShowDialog blocks until the window closes, so it is used only when the window is
			// hidden; a visible window is just brought to the front.
			if(!IsVisible) {
				// 不可視状態なら可視化する
				ShowDialog();
			}
			else {
				// 可視、アクティブ化
				this.Activate();
			}
		}

		/// <summary>
		/// ウィンドウがロードされた
		/// </summary>
		private void Window_Loaded(object sender, RoutedEventArgs e) {
			// 強制的にフォーカス
			Button_GoToDL.Focus();
			// The checker state is saved once, on load, and only when the checker reports that it
			// needs saving.
			if(m_Checker.NeedSave) {
				m_Checker.Save();
			}
		}

		/// <summary>
		/// ウィンドウが閉じられた
		/// </summary>
		private void Window_Closed(object sender, EventArgs e) {
			// アプリケーションを閉じる（ほかに動いてるウィンドウがないならこれをやらないとプロセスが残る）
			Application.Current.Shutdown();
			// タイマーを外す
			if(m_Timer!=null) {
				// Clearing the field lets this handler and the tray handler each stop the timer
				// without stopping it twice.
				m_Timer.Stop();
				m_Timer=null;
			}
		}

		/// <summary>
		/// 閉じるボタンが押された
		/// </summary>
		private void Button_Close_Click(object sender, RoutedEventArgs e) {
			// 閉じる
			Close();
		}

		/// <summary>
		/// DLに移動ボタンが押された
		/// </summary>
		private void Button_GoToDL_Click(object sender, RoutedEventArgs e) {
			// DLページを開こうとしてみる
			try {
				// Failing to open the page is ignored, and the window closes either way.
				System.Diagnostics.Process.Start(m_DownloadURL);
			}
			catch {}
			// 閉じる
			Close();
		}

		/// <summary>
		/// タスクトレイアイコンがマウスダウンした
		/// </summary>
		private void TaskTrayIcon_Main_TaskTrayMouseDown(object sender, TaskTrayIconMouseEventArgs args) {
			// UIスレッドを介してウィンドウを起動
			this.Dispatcher.BeginInvoke(new ThreadStart(ActivateSelf));
			// 自身をタスクトレイから消す
			TaskTrayIcon_Main.Visible=false;
			// アニメーションを止める
			if(m_Timer!=null) {
				m_Timer.Stop();
				m_Timer=null;
			}
		}
	}
}
