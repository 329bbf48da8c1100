using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Interop;

namespace Common.Windows
{
	public delegate void TaskTrayIconMouseEventHandler(object sender, TaskTrayIconMouseEventArgs args);

	/// <summary>
	/// A mouse event on the tray icon: the button and the coordinates that the shell reported.
	/// </summary>
	public class TaskTrayIconMouseEventArgs : RoutedEventArgs
	{
		public System.Windows.Input.MouseButton Button { get; private set; }
		public int X { get; private set; }
		public int Y { get; private set; }

		public TaskTrayIconMouseEventArgs(RoutedEvent routedEvent, System.Windows.Input.MouseButton button, int x, int y)
			: base(routedEvent)
		{
			Button = button;
			X = x;
			Y = y;
		}
	}
}
