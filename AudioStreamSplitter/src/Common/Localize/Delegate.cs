/*
 * Delegate shapes for a localizer callback and for a helper that forwards an object to it.
 */
namespace Common.Localize
{
	public delegate void LocalizerProc(object obj);
	public delegate void LocalizeHelperProc(LocalizerProc proc, object obj);
}
