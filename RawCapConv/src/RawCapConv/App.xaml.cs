using System.Windows;
using Common.Windows;

namespace RawCapConv {
	/// <summary>
	/// Installs the error log, allows one instance (a second start wakes the first and ends), then
	/// hands the arguments to the localizer. The settings are saved on exit.
	/// </summary>
	public partial class App : Application {
		private void Application_Startup( object sender, StartupEventArgs e ) {
			Common.Debug.Log.Install();

			if ( !DuplicateChecker.Default.Check( ConstString.AppName ) ) {
				DuplicateChecker.Default.DoNotify();
				Shutdown();
				return;
			}

			if ( Common.Localize.Localizer.Run( e.Args ) ) {
				Shutdown();
			}
		}

		private void Application_Exit( object sender, ExitEventArgs e ) {
			RawCapConv.Properties.Settings.Default.Save();
		}
	}
}
