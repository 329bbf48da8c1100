/*
 * Runs a batch AVI build in a modal window and mirrors its progress on a progress bar and on the
 * owner's taskbar button. The AVIBuilder raises StartBuild, EndBuild and FinBuilder on another
 * thread, and each handler marshals onto the UI thread through the Dispatcher. While an item
 * builds, a 100 ms timer polls the builder's progress, and an optional 1 s timer grabs a preview
 * frame at the matching position. The call order is Init, then showing the window, which starts
 * the builder in Window_Loaded. Fin then sets DialogResult, and Window_Closing collects the
 * completed list and disposes the builder.
 */
namespace RawCapConv {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Documents;
	using System.Windows.Media.Animation;
	using System.Windows.Media.Imaging;
	using System.Windows.Threading;

	/// <summary>
	/// BuildDialog.xaml の相互作用ロジック
	/// </summary>
	public partial class BuildDialog : Window {
		/// <summary>
		/// Filled only in Window_Closing, so it stays null until the window has closed.
		/// </summary>
		public VAFListItem[] CompletedList {
			get { return this.m_CompletedList; }
		}

		public BuildDialog() {
			this.InitializeComponent();
		}
		/// <summary>
		/// Must run before the window loads, because Window_Loaded calls m_Builder.Start. With
		/// SameAsSrcFolder set, the builder gets an empty folder string instead of the configured
		/// OutputFolder.
		/// </summary>
		public void Init(VAFListItem[] list, bool NoPreview) {
			this.m_NoPreview = NoPreview;

			Properties.Settings Settings = Properties.Settings.Default;
			if (Settings.SameAsSrcFolder) {
				this.m_Builder = new AVIBuilder(list, "");
			} else {
				this.m_Builder = new AVIBuilder(list, Settings.OutputFolder);
			}
			this.m_Builder.StartBuild += this.DoStartBuild;
			this.m_Builder.EndBuild += this.DoEndBuild;
			this.m_Builder.FinBuilder += this.DoFinBuilder;
			if (this.m_NoPreview) {
				this.Button_Preview.Visibility = Visibility.Hidden;
				this.ShowPreview = false;
			}
		}
		/// <summary>
		/// Clears per-item preview state but keeps m_Grabber for the next item. The stream is
		/// unbound from the grabber before its COM object is released.
		/// </summary>
		private void Reset() {
			this.ProgressBar_Main.Value = 0;
			this.Owner.TaskbarItemInfo.ProgressValue = 0;
			this.Owner.TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Normal;

			if (this.m_Grabber != null) {
				bool Result;
				this.m_Grabber.BindStream(null, out Result);
			}

			if (this.m_RCStream != null) {
				System.Runtime.InteropServices.Marshal.ReleaseComObject(this.m_RCStream);
				this.m_RCStream = null;
			}

			this.m_CurrentItem = null;
			this.m_ActiveThumbnail = false;
		}
		/// <summary>
		/// Runs on the UI thread. The description list puts the output file first, then the
		/// builder's own lines. The preview timer is also ticked at once, so a frame can show
		/// without waiting the first second.
		/// </summary>
		private void _DoStartBuild(VAFListItem item) {
			List<string> desc = new List<string>();
			desc.Add(Common.Utility.Res.Str("String_OutputFile") + ": " + this.m_Builder.DestFileName);
			desc.AddRange(this.m_Builder.Description);
			this.ItemsControl_Desc.ItemsSource = desc.ToArray();

			this.Reset();
			this.m_CurrentItem = item;

			this.m_Timer_Progress.Start();
			if (this.m_Timer_Preview != null) {
				this.m_Timer_Preview.Start();
				this.Timer_Preview_Tick(null, null);
			}
		}
		private void DoStartBuild(VAFListItem item) {
			// Invoke blocks the builder thread until the UI has reset and the timers have started.
			this.Dispatcher.Invoke(new AVIBuilderEvent(this._DoStartBuild), new object[] { item });
		}
		private void DoEndBuild() {
			this.m_Timer_Progress.Stop();
			if (this.m_Timer_Preview != null) {
				this.m_Timer_Preview.Stop();
			}
			this.Reset();
			this.Owner.TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.None;
		}
		/// <summary>
		/// Ignores the item and forwards to the parameterless overload on the UI thread.
		/// </summary>
		private void DoEndBuild(VAFListItem item) {
			this.Dispatcher.Invoke(new System.Threading.ThreadStart(this.DoEndBuild), new object[0]);
		}
		/// <summary>
		/// Final cleanup that releases the grabber, stream and buffer. If the user already closed
		/// the window, m_Closing is set and DialogResult is left alone. Otherwise, setting it
		/// closes the dialog: false after a cancel, true otherwise.
		/// </summary>
		private void Fin() {
			this.m_Timer_Progress.Stop();
			if (this.m_Timer_Preview != null) {
				this.m_Timer_Preview.Stop();
			}
			this.Owner.TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.None;

			Properties.Settings.Default.ShowBuildPreview = this.ShowPreview;

			if (this.m_Grabber != null) {
				System.Runtime.InteropServices.Marshal.ReleaseComObject(this.m_Grabber);
				this.m_Grabber = null;
			}

			if (this.m_RCStream != null) {
				System.Runtime.InteropServices.Marshal.ReleaseComObject(this.m_RCStream);
				this.m_RCStream = null;
			}

			if (this.m_WorkBuffer != null) {
				this.m_WorkBuffer.Dispose();
				this.m_WorkBuffer = null;
			}

			if (!this.m_Closing) {
				this.m_Closing = true;
				if (this.m_Canceled) {
					this.DialogResult = false;
				} else {
					this.DialogResult = true;
				}
			}
		}
		private void DoFinBuilder(object sender, EventArgs e) {
			// BeginInvoke does not wait, so the builder thread is not held while Fin closes the
			// window.
			this.Dispatcher.BeginInvoke(new System.Threading.ThreadStart(this.Fin), new object[] { });
		}
		/// <summary>
		/// The getter reads the rendered height, so it stays true while a hide animation is still
		/// running. The setter arms the toggle storyboard with the opposite action and relabels the
		/// button.
		/// </summary>
		private bool ShowPreview {
			get {
				return (this.Image_OuterArea.ActualHeight > 0);
			}
			set {
				if (value) {
					this.ShowHideStoryboard.Storyboard = this.Resources["HideStory"] as Storyboard;
					this.Button_Preview.Content = Common.Utility.Res.Str("String_HidePreview");
					this.Image_OuterArea.Height = this.Image_Area.Height;
				} else {
					this.ShowHideStoryboard.Storyboard = this.Resources["ShowStory"] as Storyboard;
					this.Button_Preview.Content = Common.Utility.Res.Str("String_ShowPreview");
					this.Image_OuterArea.Height = 0;
				}
			}
		}

		/// <summary>
		/// Progress is used as a 0..1 fraction, as the taskbar ProgressValue expects.
		/// </summary>
		private void Timer_Progress_Tick(object sender, EventArgs e) {
			double Progress = this.m_Builder.Progress;
			this.ProgressBar_Main.Value = Progress;
			this.Owner.TaskbarItemInfo.ProgressValue = Progress;
		}

		/// <summary>
		/// Setup is lazy and runs once per item. m_ActiveThumbnail becomes true only if binding,
		/// reading the stop position and pausing all succeed. After a failure m_RCStream is already
		/// set, so later ticks return early until Reset.
		/// </summary>
		private void Timer_Preview_Tick(object sender, EventArgs e) {
			if (this.m_CurrentItem == null) { return; }
			if (this.m_CurrentItem.Broken) { return; }
			if (!this.ShowPreview) { return; }
			if (this.m_Grabber == null) {
				if (!RCStreamLib.RawCap_CreateRCSampleGrabber(out this.m_Grabber)) { return; }
			}

			if (this.m_RCStream == null) {
				try {
					this.m_RCStream = this.m_CurrentItem.CreateRCStream();
				} catch {
					return;
				}
				bool Result;
				this.m_Grabber.BindStream(this.m_RCStream, out Result);
				if (!Result) { return; }

				this.m_Grabber.GetStopPosition(out this.m_MaxTime, out Result);
				if (!Result) { return; }
				this.m_Grabber.Pause(out Result);
				if (!Result) { return; }

				this.m_ActiveThumbnail = true;
			}

			if (!this.m_ActiveThumbnail) { return; }

			// Maps the build fraction onto the stream's time. For example, 0.25 of an m_MaxTime of
			// 4000 seeks to 1000.
			long Time = (long)(this.m_Builder.Progress * this.m_MaxTime);
			BitmapSource Thumb = VAFList.GetThumbnail(this.m_Grabber, Time, this.m_WorkBuffer, this.Dispatcher);
			if (Thumb != null) {
				this.Image_Preview.Source = Thumb;
			}
		}

		private void Window_Loaded(object sender, RoutedEventArgs e) {
			this.m_WorkBuffer = new ThumbnailWorkBuffer();

			// Both timers are created stopped and are started per item in _DoStartBuild. They
			// exist before Start, so the StartBuild callback can use them.
			this.m_Timer_Progress = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Normal, this.Timer_Progress_Tick, this.Dispatcher);
			this.m_Timer_Progress.Stop();
			if (!this.m_NoPreview) {
				this.m_Timer_Preview = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, this.Timer_Preview_Tick, this.Dispatcher);
				this.m_Timer_Preview.Stop();
				this.ShowPreview = Properties.Settings.Default.ShowBuildPreview;
			}


			this.m_Builder.Start();
		}
		private void DoCancel() {
			this.m_Canceled = true;
			if (this.m_Builder != null) {
				this.m_Builder.Cancel();
			}
		}
		/// <summary>
		/// Cancelling goes through Window_Closing, so closing by the title bar and by this button
		/// behave the same.
		/// </summary>
		private void Button_Cancel_Click(object sender, RoutedEventArgs e) {
			this.Close();
		}

		private VAFListItem[] m_CompletedList;
		private bool m_Canceled;
		private AVIBuilder m_Builder;

		private ThumbnailWorkBuffer m_WorkBuffer;
		private IRCSampleGrabber m_Grabber;
		private IRCStreamReader m_RCStream;
		private VAFListItem m_CurrentItem;
		private bool m_ActiveThumbnail;
		private long m_MaxTime;

		private DispatcherTimer m_Timer_Progress;
		private DispatcherTimer m_Timer_Preview;

		private bool m_Closing;
		private bool m_NoPreview;
		/// <summary>
		/// When the user closes first, this marks the close and cancels the builder, which stops
		/// Fin from setting DialogResult later. The completed list is copied before the builder is
		/// disposed.
		/// </summary>
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
			if (!this.m_Closing) {
				this.m_Closing = true;
				this.DoCancel();
			}
			if (this.m_Builder != null) {
				this.m_CompletedList = this.m_Builder.CompletedList;
				this.m_Builder.Dispose();
			}
		}
		/// <summary>
		/// Runs as the show or hide animation changes the height. The state is re-applied only at
		/// the end points, 0 or the full image height, so the button label and storyboard match the
		/// final state.
		/// </summary>
		private void Image_OuterArea_SizeChanged(object sender, SizeChangedEventArgs e) {
			if (this.Image_OuterArea.Height == 0) {
				this.ShowPreview = false;
			} else if (this.Image_OuterArea.Height == this.Image_Area.Height) {
				this.ShowPreview = true;
			}
		}
	}
}
