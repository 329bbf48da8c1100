using System.Windows;

namespace RawCapConv {
	/// <summary>
	/// Edits the build settings; OK keeps the values, Cancel drops them.
	/// </summary>
	public partial class SettingDialog : Window {
		public SettingDialog() {
			InitializeComponent();

			var Setting = Properties.Settings.Default;
			CheckBox_ShowQueryDialog.IsChecked	= Setting.ShowQueryDialog;
			CheckBox_SameAsSrcFolder.IsChecked	= Setting.SameAsSrcFolder;
			TextBox_OutputFolder.Text			= Setting.OutputFolder;
			CheckBox_DeleteSrc.IsChecked		= Setting.DeleteSrc;
			CheckBox_ShutdownPC.IsChecked		= Setting.ShutdownPC;
		}

		private void Button_OutputFolder_Click( object sender, RoutedEventArgs e ) {
			var dlg = new Common.Windows.FolderBrowserDialog();
			dlg.SelectedPath = TextBox_OutputFolder.Text;
			if ( dlg.ShowDialog( this ) == true ) {
				TextBox_OutputFolder.Text = dlg.SelectedPath;
			}
		}

		private void Button_OK_Click( object sender, RoutedEventArgs e ) {
			var Setting = Properties.Settings.Default;
			Setting.ShowQueryDialog	= CheckBox_ShowQueryDialog.IsChecked.Value;
			Setting.SameAsSrcFolder	= CheckBox_SameAsSrcFolder.IsChecked.Value;
			Setting.OutputFolder	= TextBox_OutputFolder.Text;
			Setting.DeleteSrc		= CheckBox_DeleteSrc.IsChecked.Value;
			Setting.ShutdownPC		= CheckBox_ShutdownPC.IsChecked.Value;
			DialogResult = true;
		}
	}
}
