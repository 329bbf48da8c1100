using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using Common.Localize;
using Common.Utility;

namespace UpdateChecker
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    [GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    public class App : Application
    {
        /// <summary>
        /// WindowsAPI kernel32.dll
        /// </summary>
        public const string Kernel32LIB = "kernel32.dll";

        /// <summary>オブジェクトが既に存在することを示すエラーコード</summary>
        private const uint ERROR_ALREADY_EXISTS = 183;

        /// <summary>コンポーネントの読み込み済みフラグ</summary>
        private bool _contentLoaded;

        /// <summary>ミューテックスオブジェクトを作る</summary>
        /// <param name="lpMutexAttributes">セキュリティ属性へのポインタ</param>
        /// <param name="bInitialOwner">作成者を所有者とするかどうか</param>
        /// <param name="lpName">オブジェクトのName</param>
        /// <returns>オブジェクトのハンドル</returns>
        [DllImport(Kernel32LIB, SetLastError = true)]
        private static extern IntPtr CreateMutex(IntPtr lpMutexAttributes, bool bInitialOwner, string lpName);

        /// <summary>オブジェクトを閉じる</summary>
        /// <param name="hObject">オブジェクトのハンドル</param>
        /// <returns>OS側の関数成功有無</returns>
        [DllImport(Kernel32LIB)]
        private static extern bool CloseHandle(IntPtr hObject);

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Boolean doShutdown = true;

            try
            {
                UpdateCheckerCore core = new UpdateCheckerCore();
                string ini = Path.ChangeExtension(Assembly.GetEntryAssembly().Location, ".ini");
                if (core.Init(ini) == false)
                {
                    return;
                }
                IntPtr mutex = CreateMutex(IntPtr.Zero, false, "DupCheck_" + core.UpdaterName);
                if (mutex == IntPtr.Zero)
                {
                    return;
                }

                this.Resources["String_Title"] = core.Title;
                // CreateMutex's own last error, saved by the marshaler right after the call.
                UInt32 err = (UInt32)Marshal.GetLastWin32Error();
                try
                {
                    if (err == ERROR_ALREADY_EXISTS)
                    {
                        return;
                    }

                    if (Localizer.Run(e.Args))
                    {
                        return;
                    }

                    if (core.SleepTime > 0)
                    {
                        Thread.Sleep(core.SleepTime);
                    }

                    if (core.Check() == false)
                    {
                        return;
                    }
                    if (core.NeedNotify == false)
                    {
                        if (core.NeedSave)
                        {
                            // 通知しない場合でも、最新のチェック日着は保存する。
                            core.Save();
                        }
                        return;
                    }

                    MainWindow mainWindow = new MainWindow();
                    mainWindow.Init(string.Format(Res.Str("Msg_Available"), core.AppName, core.LatestVersion), core.DownloadURL, core);
                    doShutdown = false;
                }
                finally
                {
                    // While the notice is shown the mutex stays open, so that another start sees
                    // this one; the system closes it when the process ends.
                    if (doShutdown)
                    {
                        CloseHandle(mutex);
                    }
                }
            }
            finally
            {
                if (doShutdown)
                {
                    Shutdown();
                }
            }
        }

        /// <summary>
        /// コンポーネントを初期化するメソッド
        /// </summary>
        [DebuggerNonUserCode()]
        public void InitializeComponent()
        {
            if (this._contentLoaded) return;
            this._contentLoaded = true;
            this.Startup += new System.Windows.StartupEventHandler(this.Application_Startup);
            Uri resourceLocater = new Uri("/UpdateChecker;component/app.xaml", UriKind.Relative);
            #pragma warning disable 618
            Application.LoadComponent(this, resourceLocater);
            #pragma warning restore 618
        }

        /// <summary>
        /// アプリケーションのエントリポイント
        /// </summary>
        [STAThread()]
        [DebuggerNonUserCode()]
        public static void Main() {
            App app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
