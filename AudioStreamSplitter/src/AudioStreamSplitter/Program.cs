/*
 * Starts the application only when command-line arguments are given: it builds a StreamSplitter
 * from them, runs resource localization, and then shows MainForm bound to that splitter.
 */
namespace AudioStreamSplitter
{
    using System;
    using System.Windows.Forms;
	using Common.Localize;
	
	static class Program
	{
		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main()
		{
			string[] args = Environment.GetCommandLineArgs();
			if (args.Length <= 1) {
				return;
			}
			// Drops the executable path that Environment.GetCommandLineArgs puts in args[0].
			Array.Copy(args, 1, args, 0, args.Length - 1);
			Array.Resize(ref args, args.Length - 1);

			StreamSplitter splitter = new StreamSplitter();
			splitter.Init(args);

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			
			Localizer.Default.LocalizeResourceInAssembly();			
			MainForm dlg = new MainForm();
			dlg.Init(splitter);
			Application.Run(dlg);
		}
	}
}
