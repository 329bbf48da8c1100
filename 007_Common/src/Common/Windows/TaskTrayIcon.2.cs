using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Interop;

namespace Common.Windows
{
	public delegate void TaskTrayIconMouseEventHandler(object sender, TaskTrayIconMouseEventArgs args);
}
