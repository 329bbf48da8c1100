/*
 * Holds the application name as a shared constant.
 */
namespace RawCapConv {
	public class ConstString {
		/// <summary>AppName</summary>
		public const string AppName = "RawCapConv";
	}
}
