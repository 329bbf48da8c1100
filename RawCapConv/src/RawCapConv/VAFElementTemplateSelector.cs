/*
 * Uses the "VAFElementTemplate_Missing" resource for VAFElementEmpty items and
 * "VAFElementTemplate" for every other item, looking both up through MainWindow.g_Instance.
 */
using System.Windows;
using System.Windows.Controls;

namespace RawCapConv {
	public class VAFElementTemplateSelector : DataTemplateSelector {
		public override DataTemplate SelectTemplate( object item, DependencyObject container ) {
			if ( item is VAFElementEmpty ) {
				return MainWindow.g_Instance.Resources[ "VAFElementTemplate_Missing" ] as DataTemplate;
			} else {
				return MainWindow.g_Instance.Resources[ "VAFElementTemplate" ] as DataTemplate;
			}
		}
	}
}
