/*
 * Applies a localizer callback to an object by calling it directly.
 */
namespace AudioStreamSplitter {
	public class LocalizeHelper {
		public static void Localize(Common.Localize.LocalizerProc proc, object obj) {
			proc(obj);
		}
	}
}
