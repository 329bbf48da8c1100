/*
 * Starts the program. With no arguments it exits at once. Otherwise Localizer.Run applies the
 * interface language or runs a localisation tool. The splitter, given every argument as a file,
 * starts only after the main window has it and is shown.
 */
using System;
using System.Windows;

namespace AudioStreamSplitter
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            String[] args = e.Args;
            if (args.Length == 0)
            {
                this.Shutdown();
                return;
            }

            // True means a localisation tool switch ran, so no files are processed.
            if (Common.Localize.Localizer.Run(e.Args))
            {
                this.Shutdown();
                return;
            }

            StreamSplitter splitter = new StreamSplitter();
            splitter.Init(args);
            MainWindow mainWindow = new MainWindow();
            mainWindow.Init(splitter);
            this.MainWindow = mainWindow;
            mainWindow.Show();
            splitter.Start();
        }
    }
}
