/*
 * Runs the repair window: it takes a source path from the command line, a drop or a file dialog,
 * proposes an output path from it, and drives one AVIFixer at a time. The Repair button starts
 * that fixer when none exists and cancels it otherwise. While a repair runs, a 100 ms dispatcher
 * timer copies its Progress into the progress bar and the taskbar. The fixer's CompleteProcess
 * event is sent back to the dispatcher, where the controls are reset and the fixer is finished and
 * disposed on a pool thread.
 */
using Common.Localize;
using Common.Windows;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Windows.Shell;
using System.Windows.Media.Imaging;
using System.IO;

namespace AVIFix
{
	/// <summary>
	/// MainWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class MainWindow
	{
		[DllImport("Shell32.dll")]
		private static extern IntPtr ExtractIcon(IntPtr hInst, string lpszExeFileName, uint nIconIndex);

		[DllImport("User32.dll")]
		private static extern bool DestroyIcon(IntPtr hIcon);

		/// <summary>
		/// Set when Repair is clicked and cleared by Cleanup; the click handler and the timer tick
		/// both test it for null to decide what to do.
		/// </summary>
		private AVIFixer m_AVIFixer;

		private DispatcherTimer m_Timer;

		public MainWindow()
		{
			InitializeComponent();
		}

		public void Init()
		{
			//タイトル
			var assembly = System.Reflection.Assembly.GetEntryAssembly();
			var ver = assembly.GetName().Version;
			Title = string.Format("AVIFix {0}.{1}.{2}", ver.Major, ver.Minor, ver.Revision);

			//アイコン設定
			var hIcon = ExtractIcon(IntPtr.Zero, assembly.Location, 0);
			// Index 0 takes the first icon in the executable; the native handle is released once
			// the WPF bitmap source has been built from it.
			if (hIcon != IntPtr.Zero){
				Icon = Imaging.CreateBitmapSourceFromHIcon(hIcon, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
				DestroyIcon(hIcon);
			}

			Button_Repair.Content = Application.Current.FindResource("String_Repair");

			// This constructor starts the timer, so it is stopped at once and only started when a
			// repair begins; ticks run on this dispatcher.
			m_Timer = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Normal, Timer_Progress_Tick, Dispatcher.CurrentDispatcher);
			m_Timer.Stop();
		}

		/// <summary>
		/// Runs on a thread-pool thread, so Fin and Dispose on the fixer do not block the UI
		/// thread.
		/// </summary>
		private void FreeObject(object state)
		{
			var avi = (AVIFixer)state;
			avi.Fin();
			avi.Dispose();
		}

		private void Cleanup()
		{
			if (m_AVIFixer != null)
			{
				ThreadPool.QueueUserWorkItem(FreeObject, m_AVIFixer);
				// Clearing the field right away lets the next Repair click create a fresh fixer
				// while the old one is released in the background.
				m_AVIFixer = null;
			}
		}

		private void _Complete(bool success)
		{
			m_Timer.Stop();
			// The bar is filled before the modal message box so it stays full while the box is
			// shown; it is reset to zero below.
			ProgressBar_Main.Value = ProgressBar_Main.Maximum;
			TaskbarItemInfo.ProgressValue = 0;
			TaskbarItemInfo.ProgressState = TaskbarItemProgressState.None;
			Cleanup();

			if (success)
			{
				MessageBox.Show(this, (string)Application.Current.FindResource("String_Complete"), "AVIFix", MessageBoxButton.OK, MessageBoxImage.Information);
			}

			Button_Repair.Content = Application.Current.FindResource("String_Repair");
			TextBox_SourceFile.IsEnabled = true;
			Button_ReferSrc.IsEnabled = true;
			TextBox_OutputFile.IsEnabled = true;
			Button_ReferOutput.IsEnabled = true;
			CheckBox_Overwrite.IsEnabled = true;
			ProgressBar_Main.Value = 0;
		}

		private void Complete(bool success)
		{
			// Queues _Complete onto the window's dispatcher so the control updates run on the UI
			// thread, whichever thread raises CompleteProcess.
			Dispatcher.BeginInvoke(new CompleteProcessEvent(_Complete), success);
		}

		private void Timer_Progress_Tick(object sender, EventArgs e)
		{
			if (m_AVIFixer != null)
			{
				ProgressBar_Main.Value = m_AVIFixer.Progress;
				TaskbarItemInfo.ProgressValue = m_AVIFixer.Progress;
			}
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			Init();

			var Args = Environment.GetCommandLineArgs();
			// Element 0 is the executable path, so the first user argument is the source file;
			// setting the text also runs TextBox_SourceFile_TextChanged.
			if (Args.Length >= 2)
			{
				TextBox_SourceFile.Text = Args[1];
				Button_Repair.Focus();
			}
		}

		private void Button_Repair_Click(object sender, RoutedEventArgs e)
		{
			if (m_AVIFixer == null)
			{
				m_AVIFixer = new AVIFixer();
				m_AVIFixer.CompleteProcess += Complete;
				if (m_AVIFixer.Start(TextBox_SourceFile.Text, TextBox_OutputFile.Text, CheckBox_Overwrite.IsChecked.Value))
				{
					Button_Repair.Content = Application.Current.FindResource("String_Cancel");
					m_Timer.Start();
					TextBox_SourceFile.IsEnabled = false;
					Button_ReferSrc.IsEnabled = false;
					TextBox_OutputFile.IsEnabled = false;
					Button_ReferOutput.IsEnabled = false;
					CheckBox_Overwrite.IsEnabled = false;
					TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Normal;
				}
			}
			else
			{
				m_AVIFixer.Cancel();
				m_AVIFixer.Fin();
			}
		}

		private void Button_Close_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void Button_ReferSrc_Click(object sender, RoutedEventArgs e)
		{
			var Dialog = new Microsoft.Win32.OpenFileDialog();
			Dialog.Filter = (string)Application.Current.FindResource("String_FilterAVI");
			Dialog.FileName = TextBox_SourceFile.Text;
			if (Dialog.ShowDialog(this).Value)
			{
				TextBox_SourceFile.Text = Dialog.FileName;
			}
		}

		private void Button_ReferOutput_Click(object sender, RoutedEventArgs e)
		{
			var Dialog = new Microsoft.Win32.SaveFileDialog();
			Dialog.Filter = (string)Application.Current.FindResource("String_FilterAVI");
			Dialog.FileName = TextBox_OutputFile.Text;
			if (Dialog.ShowDialog(this).Value)
			{
				TextBox_OutputFile.Text = Dialog.FileName;
			}
		}

		private void TextBox_SourceFile_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (File.Exists(TextBox_SourceFile.Text))
			{
				string Dir;
				if (TextBox_OutputFile.Text != "")
				{
					// An existing output path keeps its directory: source C:\v\clip.avi with
					// output D:\out\x.avi gives D:\out\clip_repaired.avi, and with no output it
					// gives C:\v\clip_repaired.avi.
					Dir = Path.GetDirectoryName(TextBox_OutputFile.Text);
				}
				else
				{
					Dir = Path.GetDirectoryName(TextBox_SourceFile.Text);
				}
				TextBox_OutputFile.Text = Dir + "\\" + Path.GetFileNameWithoutExtension(TextBox_SourceFile.Text) + "_repaired.avi";
				Button_Repair.IsEnabled = true;
			}
			else
			{
				if (TextBox_OutputFile.Text != "")
				{
					// With no existing source file the output is cut back to its directory plus a
					// backslash, which a later valid source then reuses.
					TextBox_OutputFile.Text = Path.GetDirectoryName(TextBox_OutputFile.Text) + "\\";
				}
				Button_Repair.IsEnabled = false;
			}
		}

		private void Window_Drop(object sender, DragEventArgs e)
		{
			var FileList = e.Data.GetData(DataFormats.FileDrop);
			if ((FileList != null) && (FileList is string[]))
			{
				// Only the first dropped path is used; assigning it triggers the same TextChanged
				// handling as typing.
				foreach (var it in (string[])FileList)
				{
					TextBox_SourceFile.Text = it;
					break;
				}
			}
		}

		private void Window_PreviewDragEnter(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				e.Effects = DragDropEffects.Copy;
			}
			else
			{
				e.Effects = DragDropEffects.None;
			}
			e.Handled = true;
		}
	}
}
