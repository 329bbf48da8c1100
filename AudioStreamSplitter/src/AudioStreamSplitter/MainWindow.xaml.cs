/*
 * Shows the file being read, the file being written and the splitter's progress, and cancels the
 * splitter on request. The splitter raises its events on its worker thread, so they are marshalled
 * to the dispatcher; EndProcess closes the window, which ends the program.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace AudioStreamSplitter
{
    public partial class MainWindow : Window
    {
        private StreamSplitter m_Splitter;
        private DispatcherTimer m_Timer;

        public MainWindow()
        {
            InitializeComponent();
            Common.Windows.AppIcon.SetAppIcon(this);
        }

        public void Init(StreamSplitter splitter)
        {
            m_Splitter = splitter;
            m_Splitter.BeginProcess += () => Dispatcher.BeginInvoke(new Action(m_Timer.Start));
            m_Splitter.ChangeProcess += () => Dispatcher.BeginInvoke(new Action(ShowProcess));
            m_Splitter.EndProcess += () => Dispatcher.BeginInvoke(new Action(Close));
            m_Timer = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Normal, (s, e) => ProgressBar_Main.Value = m_Splitter.Progress, Dispatcher);
            m_Timer.Stop();
        }

        private void ShowProcess()
        {
            TextBlock_Input.Text = m_Splitter.Input;
            TextBlock_Output.Text = m_Splitter.Output;
            ProgressBar_Main.Value = m_Splitter.Progress;
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            Button_Cancel.IsEnabled = false;
            m_Splitter.Cancel();
        }
    }
}
