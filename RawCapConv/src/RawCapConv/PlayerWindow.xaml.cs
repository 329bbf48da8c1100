using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Common.Windows;

namespace RawCapConv {
	/// <summary>
	/// Plays a recording through the engine's player, which draws into the video area. Closing the
	/// window hides it; hiding it writes its bounds, volume and mute to the settings.
	/// </summary>
	public partial class PlayerWindow : Window {
		private IRCPlayer			m_Player;
		private IRCStreamReader		m_Stream;
		private VAFListItem			m_Item;
		private DispatcherTimer		m_Timer;
		private bool				m_UpdatingPosition;

		public PlayerWindow() {
			InitializeComponent();
		}

		///<summary>Takes bounds, volume and mute from the settings; the window stays hidden.</summary>
		public void Init() {
			var Setting = Properties.Settings.Default;
			WinPosSetter.SetBounds( this, Setting.PlayerWindowBounds );
			if ( Setting.PlayerWindowMaximized ) {
				WindowState = WindowState.Maximized;
			}
			Slider_Volume.Value		= Setting.PlayerVolume;
			CheckBox_Mute.IsChecked	= Setting.PlayerMute;

			m_Timer = new DispatcherTimer( TimeSpan.FromMilliseconds( 200 ), DispatcherPriority.Normal, Timer_Position_Tick, Dispatcher );
			m_Timer.Stop();
		}

		///<summary>Binds the item's stream to the player, or unbinds it for null.</summary>
		public void SetSource( VAFListItem item ) {
			if ( item == m_Item ) { return; }
			bool b;
			m_Timer.Stop();
			if ( m_Player != null ) {
				m_Player.Stop( out b );
				m_Player.BindStream( null, out b );
			}
			if ( m_Stream != null ) {
				Marshal.ReleaseComObject( m_Stream );
				m_Stream = null;
			}
			m_Item = item;
			if ( item == null ) { return; }

			if ( m_Player == null ) {
				if ( !RCStreamLib.RawCap_CreateRCPlayer( out m_Player ) ) { return; }
				m_Player.SetWindow( HwndControl_Video.Handle, out b );
				UpdateDrawArea();
			}
			m_Stream = item.CreateRCStream();
			if ( m_Stream == null ) { return; }
			m_Player.BindStream( m_Stream, out b );
			if ( !b ) { return; }

			long Stop;
			m_Player.GetStopPosition( out Stop, out b );
			Slider_Position.Maximum = Stop;
			SetVolume();
			m_Player.Pause( out b );
			m_Timer.Start();
		}

		///<summary>Starts playback of the bound stream.</summary>
		public void RunVideo() {
			bool b;
			if ( m_Player != null && m_Stream != null ) {
				m_Player.Start( out b );
			}
		}

		private void SetVolume() {
			bool b;
			if ( m_Player != null ) {
				m_Player.SetAudioVolume( CheckBox_Mute.IsChecked.Value ? 0 : (int)Slider_Volume.Value, out b );
			}
		}

		private void UpdateDrawArea() {
			var Source = PresentationSource.FromVisual( HwndControl_Video );
			if ( m_Player == null || Source == null ) { return; }
			// The engine draws in device pixels.
			Point Size = Source.CompositionTarget.TransformToDevice.Transform( new Point( HwndControl_Video.ActualWidth, HwndControl_Video.ActualHeight ) );
			RECT Rect = new RECT { right = (int)Size.X, bottom = (int)Size.Y };
			m_Player.UpdateDrawArea( ref Rect );
		}

		private void Timer_Position_Tick( object sender, EventArgs e ) {
			long Current;
			bool b;
			m_Player.GetCurrentPosition( out Current, out b );
			if ( b ) {
				m_UpdatingPosition = true;
				Slider_Position.Value = Current;
				m_UpdatingPosition = false;
			}
		}

		private void Slider_Position_ValueChanged( object sender, RoutedPropertyChangedEventArgs<double> e ) {
			bool b;
			if ( !m_UpdatingPosition && m_Stream != null ) {
				m_Player.SetPosition( (long)e.NewValue, out b );
			}
		}

		private void Volume_Changed( object sender, RoutedEventArgs e ) {
			SetVolume();
		}

		private void Button_Play_Click( object sender, RoutedEventArgs e ) {
			RunVideo();
		}

		private void Button_Pause_Click( object sender, RoutedEventArgs e ) {
			bool b;
			if ( m_Player != null && m_Stream != null ) {
				m_Player.Pause( out b );
			}
		}

		private void HwndControl_Video_SizeChanged( object sender, SizeChangedEventArgs e ) {
			UpdateDrawArea();
		}

		private void Window_IsVisibleChanged( object sender, DependencyPropertyChangedEventArgs e ) {
			// Whatever hides the window (its X, the Player toggle, the main window closing) writes
			// its settings.
			if ( !IsVisible ) {
				var Setting = Properties.Settings.Default;
				Setting.PlayerWindowBounds		= WinPosSetter.GetBoundsStr( this );
				Setting.PlayerWindowMaximized	= WindowState == WindowState.Maximized;
				Setting.PlayerVolume			= (int)Slider_Volume.Value;
				Setting.PlayerMute				= CheckBox_Mute.IsChecked.Value;
			}
		}

		private void Window_Closing( object sender, CancelEventArgs e ) {
			// Closing only unchecks the main window's Player toggle, which hides the window and
			// unbinds its stream; the window is destroyed with its owner.
			e.Cancel = true;
			MainWindow.g_Instance.ToggleButton_Player.IsChecked = false;
		}

		private void Window_Closed( object sender, EventArgs e ) {
			SetSource( null );
			if ( m_Player != null ) {
				Marshal.ReleaseComObject( m_Player );
				m_Player = null;
			}
		}
	}
}
