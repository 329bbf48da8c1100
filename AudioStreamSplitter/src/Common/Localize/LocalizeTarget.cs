using System;

namespace Common.Localize
{
	/// <summary>
	/// Localize対象を示すターゲットクラスです。
	/// </summary>
	public class LocalizeTarget
	{
		/// <summary>
		/// String型のプロパティです。
		/// </summary>
		public static string[] StringProperty = new string[] {
			"Text", "ToolTipText", "Title"
		};

		/// <summary>
		/// Localize対象としないClass
		/// </summary>
		public static Type[] IgnoreClass = InitIgnoreClass();
		
		private static Type[] InitIgnoreClass()
		{
			return new Type[] {
				typeof(System.Windows.Forms.NumericUpDown),
			};
		}

		/// <summary>
		/// Localize対象としないClassかどうか判定します。
		/// </summary>
		/// <param name="type"></param>
		/// <returns></returns>
		public static bool IsIgnoreClass(Type type)
		{
			foreach (Type t in IgnoreClass) {
				if (type == t)
					return true;
			}
			return false;
		}
	}
}
