/*
 * Holds the application name as a compile-time constant.
 */
namespace AVIFix
{
	public class ConstString
	{
		public const string AppName = "AVIFix";
	}
}
