/*
 * Provides the main window of the converter, which lists capture items from a capture list text
 * file or from .idxcap and .rawcap files and drives preview, conversion and removal. The
 * constructor sets g_Instance, hooks the duplicate-instance notification and creates the player
 * window. Window_Loaded restores the settings and calls InitArgs, which fills m_List through
 * SwitchFile and may set m_NoPreview. The build handlers pause item rendering while the
 * BuildDialog runs, then optionally delete the converted sources and shut the PC down.
 * Window_Closing saves the bounds, the thumbnail choice and the player state, and Window_Closed
 * disposes m_List.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Text;
using System.IO;
using System.Windows.Input;
using System.Reflection;
using Microsoft.Win32;
using Common.Windows;
using Common.Utility;

namespace RawCapConv {
	/// <summary>
	/// MainWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class MainWindow : Window {
		#region 変数

		/// <summary>
		/// VAFElementTemplateSelector reads window resources through this field, so it has to be
		/// set before element templates are selected.
		/// </summary>
		public static MainWindow	g_Instance;				//[Init Only]

		/// <summary>
		/// Exposes the same collection that InitThumbnail walks; items added through m_List.Parse
		/// appear in it.
		/// </summary>
		public ObservableCollection<VAFListItem>	ListSource {get{ return m_List.Array; }}
		private VAFList								m_List = new VAFList();			//[Init Only] List

		/// <summary>
		/// The index matches the Tag of each thumbnail menu item, so Tag 0 selects 256x192 and Tag
		/// 2 selects 64x48.
		/// </summary>
		private Size[]	m_ThumbnailSizeList = {							//[Init Only] サムネイルサイズ一覧
			new Size( 256, 192 ),
			new Size( 128, 96 ),
			new Size(  64, 48 ),
		};
		/// <summary>
		/// Stays zero until a thumbnail menu item is checked, and InitThumbnail does nothing while
		/// Width is below 6.
		/// </summary>
		private Size	m_ThumbnailSize;							//現在のサムネイルサイズ

		private PlayerWindow	m_PlayerWindow;							//プレーヤーウィンドウ
		/// <summary>
		/// Set only by a "/nopv" argument in InitArgs. When set, it hides the preview controls and
		/// keeps item rendering off.
		/// </summary>
		private bool			m_NoPreview;

		#endregion
		#region Window

		public MainWindow() {
			InitializeComponent();

			g_Instance = this;

			//通知受け設定
			DuplicateChecker.Default.Notify += NotifyActive;

			//アイコンタイトル設定
			Assembly	asm = Assembly.GetEntryAssembly();
			Version		ver = asm.GetName().Version;
			Title = string.Format( "{0} {1}.{2}.{3}", "RawCapConv", ver.Major, ver.Minor, ver.Revision );
			Icon  = AppIcon.GetIconImage( asm.Location );

			//プレイヤーウィンドウ生成
			m_PlayerWindow			= new PlayerWindow();
			// The player is created once here and then only shown, hidden or given a new source;
			// Window_Closing closes it.
			m_PlayerWindow.Init();

			//ドロップダウンはいらないので
			Button_Thumbnail.ContextMenu = null;
		}

		///<summary>プレーヤー表示設定</summary>
		public bool IsVisiblePlayer {
			set{
				if ( value ) {
					m_PlayerWindow.Show();
				} else {
					m_PlayerWindow.Hide();
				}
			}
			get{
				return m_PlayerWindow.IsVisible;
			}
		}

		///<summary>別プロセスが起動した（＝通知を受けた方がアクティブになる）</summary>
		private void NotifyActive( object sender, EventArgs e ) {
			if ( WindowState == System.Windows.WindowState.Minimized ) {
				WindowState = System.Windows.WindowState.Normal;
			}
			Activate();
		}

		///<summary>キャプチャリストファイルを取得する</summary>
		private static string GetCapListFileName() {
			// Builds the capture list path under the local application data folder. InitArgs and
			// Button_Refresh_Click load it, and _DeleteCapFile edits it.
			return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Dxtory Software\\Dxtory2.0\\caplist.txt";
		}

		///<summary>引数を取得して初期化する</summary>
		private void InitArgs() {
			bool hit = false;
			// The first argument is the executable path, and SwitchFile rejects it because of its
			// extension.
			foreach ( string str in Environment.GetCommandLineArgs() ) {
				if ( SwitchFile( str ) ) {
					hit = true;
				}
				// The comparison ignores case, so "/NOPV" also disables the preview.
				if ( string.Compare( str, "/nopv", true ) == 0 ) {
					m_NoPreview = true;
				}
			}

			//引数に処理可能なファイルがなかったらキャプチャリスト
			if ( !hit ) {
				// The capture list is loaded only when no argument had a .txt, .idxcap or .rawcap
				// extension.
				SwitchFile( GetCapListFileName() );
			}
		}

		///<summary>ファイルを読み込む</summary>
		private bool SwitchFile( string File ) {
			// The extension is lowercased so that ".TXT" or ".RawCap" also match; a name without
			// an extension falls through and returns false.
			switch ( Path.GetExtension( File ).ToLower() ) {
				case ".txt":{
					//キャプチャリスト
					string[] NotFound = m_List.Parse( CapList.GetCaptureList( File ) );
					if ( NotFound.Length > 0 ) {
						StringBuilder sb = new StringBuilder();
						foreach ( string f in NotFound ) {
							sb.AppendLine( f );
						}
						sb.Append( string.Format( Res.Str( "Msg_RemoveFromList2" ), File ) );
						if ( MessageBox.Show( this, sb.ToString(), "RawCapConv", MessageBoxButton.YesNo, MessageBoxImage.Warning ) == MessageBoxResult.Yes ) {
							CapList.Remove( File, NotFound );
						}
					}
					// A list file counts as handled even when some of its entries are missing.
					return true;
				}
				case ".idxcap":
				case ".rawcap":
					//非圧縮ファイル
					m_List.Parse( new string[]{ File } );
					return true;
			}
			return false;
		}

		///<summary>プレーヤーの表示内容を更新する</summary>
		private void UpdatePlayer() {
			//プレイヤー
			if ( m_PlayerWindow.IsVisible ) {
				//変換候補が選択されている
				VAFListItem item = ListBox_Files.SelectedItem as VAFListItem;
				if ( item != null && item.CanBuild ) {
					m_PlayerWindow.SetSource( item );
					return;
				}
			}
			m_PlayerWindow.SetSource( null );
		}

		///<summary>サムネイル更新</summary>
		private void InitThumbnail( FrameworkElement container, VAFListItem item ) {
			if ( m_ThumbnailSize.Width >= 6 ) {
				// For example, a container 530 wide with 256-wide thumbnails gives 530 / 258 = 2
				// columns. Any width below 258 gives 0, which is raised to 1.
				int columns = (int)( container.ActualWidth / ( m_ThumbnailSize.Width + 2 ) );		//2はItemMargin
				if ( columns <= 0 ) { columns = 1; }

				item.SetThumbnailParam( columns, (int)m_ThumbnailSize.Width, (int)m_ThumbnailSize.Height );
			}
		}
		private void InitThumbnail() {
			foreach ( VAFListItem item in m_List.Array ) {
				// Items with no generated "Thumbnail" element are skipped here;
				// Thumbnail_SizeChanged applies the size to a container when it is resized.
				if ( TemplateHelper.GetTemplateControl( ListBox_Files, item, "Thumbnail" ) is ItemsControl container ) {
					InitThumbnail( container, item );
				}
			}
		}

		#endregion
		#region BuildCapFileList

		///<summary>PC をシャットダウンする</summary>
		private void ShutdownPC() {
			// When ShowQueryDialog is off, the shutdown starts without asking.
			if ( !Properties.Settings.Default.ShowQueryDialog || MessageBox.Show( this, Res.Str( "Msg_ShutdownPC" ), "RawCapConv", MessageBoxButton.YesNo, MessageBoxImage.Question ) == MessageBoxResult.Yes ) {
				Common.Windows.Operation.ShutdownPC();
			}
		}

		//------------------------------------------------------

		///<summary>cap ファイルを削除する</summary>
		private void DeleteCapFile( VAFListItem[] list, bool ForceDelete ) {
			if ( ForceDelete || MessageBox.Show( this, Res.Str( "Msg_DeleteFile" ), "RawCapConv", MessageBoxButton.YesNo, MessageBoxImage.Warning ) == MessageBoxResult.Yes ) {
				// After confirmation, this deletes the files on disk and also removes their
				// entries from the capture list.
				_DeleteCapFile( list, true, true );
			}
		}

		///<summary>キャプチャリスト情報も含めてCapture情報一式を削除する</summary>
		private void _DeleteCapFile( VAFListItem[] list, bool deletefile, bool removelist ) {
			// The player is cleared first so that it no longer shows an item that is about to be
			// removed.
			m_PlayerWindow.SetSource( null );

			//作業リストを作成
			List<string>	WorkList = new List<string>();
			foreach ( VAFListItem item in list ) {
				//削除対象リスト
				foreach ( VAFElement Element in item.Array ) {
					if ( Element != null ) {
						// File names are collected before the item leaves m_List, and null
						// elements are skipped.
						WorkList.Add( Element.Filename );
					}
				}

				//ファイル削除
				if ( deletefile ) {
					item.DeleteFiles();
				}

				//リストから消える
				m_List.Remove( item );
			}

			//キャプチャリスト除外
			if ( removelist ) {
				CapList.Remove( GetCapListFileName(), WorkList.ToArray() );
			}
		}

		#endregion

		private void Window_Loaded( object sender, RoutedEventArgs e ) {
			{
				var Setting = Properties.Settings.Default;

				//ウィンドウの位置復帰
				WinPosSetter.SetBounds( this, Setting.MainWindowBounds );
				if ( Setting.MainWindowMaximized ) {
					WindowState = System.Windows.WindowState.Maximized;
				}

				//サムネイル設定
				switch ( Setting.ThumbnailSizeSelect ) {
					case 0: MenuItem_ThumbnailSize0.IsChecked = true; break;
					case 2: MenuItem_ThumbnailSize2.IsChecked = true; break;
					default:MenuItem_ThumbnailSize1.IsChecked = true; break;
				}

				//プレーヤー初期化
				m_PlayerWindow.Owner = this;

				//引数を取得
				InitArgs();

				//プレビューを無効化
				if ( m_NoPreview ) {
					ToggleButton_Player.Visibility = Visibility.Collapsed;
					Button_Thumbnail   .Visibility = Visibility.Collapsed;
				} else {
					ToggleButton_Player.IsChecked = Setting.PlayerVisibled;

					//VAFListItem.Render() を開始する
					m_List.EnableRender = true;
				}
			}
		}
		private void Window_Closing( object sender, CancelEventArgs e ) {
			var Setting = Properties.Settings.Default;

			//保存系
			Setting.MainWindowBounds    = WinPosSetter.GetBoundsStr( this );
			Setting.MainWindowMaximized = WindowState == System.Windows.WindowState.Maximized;

			// This mapping is the inverse of the switch in Window_Loaded, with 0 as the fallback.
			if ( MenuItem_ThumbnailSize1.IsChecked ) {
				Setting.ThumbnailSizeSelect = 1;
			} else if ( MenuItem_ThumbnailSize2.IsChecked ) {
				Setting.ThumbnailSizeSelect = 2;
			} else {
				Setting.ThumbnailSizeSelect = 0;
			}

			Setting.PlayerVisibled = ToggleButton_Player.IsChecked.Value;
			m_PlayerWindow.Close();
		}
		private void Window_Closed( object sender, EventArgs e ) {
			if ( m_List != null ) {
				// Nulling the field makes a second call harmless.
				m_List.Dispose();
				m_List = null;
			}
		}

		///<summary>ドラッグ中のデータを判定</summary>
		private void Window_PreviewDragEnter( object sender, DragEventArgs e ) {
			if ( e.Data.GetDataPresent( DataFormats.FileDrop ) )	{		// ドラッグ中のデータに FileDrop が含まれるか
				e.Effects = DragDropEffects.Copy;
			}else{
				e.Effects = DragDropEffects.None;
			}
			e.Handled = true;
		}

		///<summary>ファイルドロップ操作</summary>
		private void Window_Drop( object sender, DragEventArgs e ) {
			//ファイルまたはホルダー名を取得
			foreach ( string filename in (string[])e.Data.GetData( DataFormats.FileDrop ) ) {
				SwitchFile( filename );
			}
		}

		///<summary>サムネイル領域のサイズ変更</summary>
		private void Thumbnail_SizeChanged( object sender, SizeChangedEventArgs e ) {
			var container = (FrameworkElement)sender;
			InitThumbnail( container, (VAFListItem)container.Tag );
		}

		///<summary>選択項目変更</summary>
		private void ListBox_Files_SelectionChanged( object sender, SelectionChangedEventArgs e ) {
			//プレイヤー
			UpdatePlayer();

			//消去ボタン
			Button_Delete.IsEnabled = ListBox_Files.SelectedItems.Count > 0;
		}

		///<summary>ダブルクリックでプレーヤーを起動</summary>
		private void ListBox_Files_MouseDoubleClick( object sender, MouseButtonEventArgs e ) {
			//プレーヤーを開く
			if ( !m_NoPreview ) {
				ToggleButton_Player.IsChecked = true;
				MessagePump.Process();
				m_PlayerWindow.RunVideo();
			}
		}

		private void Button_Open_Click( object sender, RoutedEventArgs e ) {
			var ofd = new OpenFileDialog();
			ofd.InitialDirectory = Properties.Settings.Default.LastDir;
			ofd.Filter = Res.Str( "String_OpenFilter" );
			if ( ofd.ShowDialog( this ).Value ) {
				foreach ( string File in ofd.FileNames ) {
					SwitchFile( File );
				}
				// Only the directory of the first selected file is remembered.
				Properties.Settings.Default.LastDir	= Path.GetDirectoryName( ofd.FileName );
			}
		}
		private void Button_Delete_Click( object sender, RoutedEventArgs e ) {
			//選択アイテムのリストを用意する
			List<VAFListItem>	list = new List<VAFListItem>();
			foreach ( VAFListItem item in ListBox_Files.SelectedItems ) {
				list.Add( item );
			}
			if ( list.Count == 0 ) { return; }

			//リストからのみ除外する
			bool	delete_capfile = false;
			// Without Shift the user is asked, and No cancels; with Shift nothing is asked. Every
			// path that reaches the call below leaves delete_capfile true.
			if ( ( Keyboard.Modifiers & ModifierKeys.Shift ) == 0 ) {
				//確認
				MessageBoxResult result = MessageBox.Show( this, string.Format( Res.Str( "Msg_RemoveFromList" ), "caplist.txt" ), "RawCapConv", MessageBoxButton.YesNo, MessageBoxImage.Question );
				if ( result == MessageBoxResult.Yes ) {
					delete_capfile = true;
				} else {
					return;
				}
			}else{
				//確認なし
				delete_capfile = true;
			}

			//除外を行う（ファイル自体は削除しない）
			_DeleteCapFile( list.ToArray(), false, delete_capfile );
		}
		private void Button_Refresh_Click( object sender, RoutedEventArgs e ) {
			m_PlayerWindow.SetSource( null );
			SwitchFile( GetCapListFileName() );
		}
		private void Button_Clear_Click( object sender, RoutedEventArgs e ) {
			//選択アイテムのリストを用意する
			List<VAFListItem>	list = new List<VAFListItem>();
			foreach ( VAFListItem item in ListBox_Files.SelectedItems ) {
				list.Add( item );
			}
			if ( list.Count == 0 ) { return; }

			//rawcapファイルを削除
			DeleteCapFile( list.ToArray(), false );
		}
		private void Button_Build_Click( object sender, RoutedEventArgs e ) {
			//選択アイテムのリストを用意する
			List<VAFListItem>	list = new List<VAFListItem>();
			foreach ( VAFListItem item in ListBox_Files.SelectedItems ) {
				list.Add( item );
			}
			if ( list.Count == 0 ) { return; }

			//変換ダイアログ
			var dialog = new BuildDialog();

			if ( !m_NoPreview ) {
				// Rendering is paused while the dialog runs, and the finally block turns it back
				// on even if the dialog throws.
				m_List.EnableRender = false;
			}
			try {
				dialog.Owner = this;
				dialog.Init( list.ToArray(), m_NoPreview );
				bool Result = dialog.ShowDialog().Value;
				VAFListItem[] CompletedList = dialog.CompletedList;

				//Capture ファイルを削除する
				if ( Properties.Settings.Default.DeleteSrc && CompletedList.Length > 0 ) {
					// With ShowQueryDialog off, the converted sources are deleted without asking.
					DeleteCapFile( CompletedList, !Properties.Settings.Default.ShowQueryDialog );
				}

				//ウィンドウが閉じられていて中身が完成状態ならPCをシャットダウン
				if ( Result && Properties.Settings.Default.ShutdownPC ) {
					ShutdownPC();
				}

			} finally {
				if ( !m_NoPreview ) {
					//描画を再開する
					m_List.EnableRender = true;
				}
			}
		}
		private void Button_BuildAll_Click( object sender, RoutedEventArgs e ) {
			//全アイテムのリストを用意する
			List<VAFListItem>	list = new List<VAFListItem>();
			// Uses every item in the list instead of only the selection; the rest matches
			// Button_Build_Click.
			foreach ( VAFListItem item in ListBox_Files.Items ) {
				list.Add( item );
			}
			if ( list.Count == 0 ) { return; }

			//変換ダイアログ
			var dialog = new BuildDialog();

			if ( !m_NoPreview ) {
				m_List.EnableRender = false;
			}
			try {
				dialog.Owner = this;
				dialog.Init( list.ToArray(), m_NoPreview );
				bool Result = dialog.ShowDialog().Value;
				VAFListItem[] CompletedList = dialog.CompletedList;

				//Capture ファイルを削除する
				if ( Properties.Settings.Default.DeleteSrc && CompletedList.Length > 0 ) {
					DeleteCapFile( CompletedList, !Properties.Settings.Default.ShowQueryDialog );
				}

				//ウィンドウが閉じられていて中身が完成状態ならPCをシャットダウン
				if ( Result && Properties.Settings.Default.ShutdownPC ) {
					ShutdownPC();
				}

			} finally {
				if ( !m_NoPreview ) {
					//描画を再開する
					m_List.EnableRender = true;
				}
			}
		}

		private void Button_Thumbnail_Click( object sender, RoutedEventArgs e ) {
			//ドロップダウンを表示する
			ContextMenu_Thumbnail.Placement			= PlacementMode.Bottom;
			ContextMenu_Thumbnail.PlacementTarget	= (Button)sender;
			ContextMenu_Thumbnail.IsOpen			= true;
		}
		private void Button_Setting_Click( object sender, RoutedEventArgs e ) {
			var dlg = new SettingDialog();
			dlg.Owner = this;
			dlg.ShowDialog();
		}
		private void MenuItem_Thumbnail_Checked( object sender, RoutedEventArgs e ) {
			MenuItem mi = (MenuItem)sender;
			foreach ( MenuItem item in ContextMenu_Thumbnail.Items ) {
				// Unchecks the other items so that only one size stays selected.
				if ( mi != item ) {
					item.IsChecked = false;
				}
			}

			//サムネイル更新
			m_ThumbnailSize = m_ThumbnailSizeList[ (int)mi.Tag ];
			InitThumbnail();
		}
		private void ToggleButton_Player_Checked( object sender, RoutedEventArgs e ) {
			// Shows or hides the player first, then gives it the selected item or null.
			IsVisiblePlayer = ToggleButton_Player.IsChecked.Value;
			UpdatePlayer();
		}

		private void MenuItem_SelectAll_Click( object sender, RoutedEventArgs e ) {
			ListBox_Files.SelectAll();
		}
	}
}
