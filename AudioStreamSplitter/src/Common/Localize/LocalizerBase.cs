using System;
using System.Collections.Generic;

namespace Common.Localize
{
	/// <summary>
	/// リソース機能の基本クラスです
	/// </summary>
	public class LocalizerBase
	{
		/// <summary>
		/// TargetInfoクラスです。
		/// </summary>
		public class TargetInfo
		{
			/// <summary>
			/// ターゲット名です。
			/// </summary>
			public string name;

			/// <summary>
			/// データ型です。
			/// </summary>
			public Type type;
		}

		/// <summary>
		/// KeyValueクラスです。
		/// </summary>
		public class KeyValue : IComparable
		{
			/// <summary>
			/// Keyです。
			/// </summary>
			public string Key;

			/// <summary>
			/// Valueです。
			/// </summary>
			public object Value;
			
			public int Order;

			/// <summary>
			/// 比較をします
			/// </summary>
			/// <param name="obj"></param>
			/// <returns></returns>
			public int CompareTo(object obj)
			{
				return Key.CompareTo(((KeyValue)obj).Key);
			}

			/// <summary>
			/// 文字列に変換します
			/// </summary>
			/// <returns></returns>
			public override string ToString()
			{
				return Key + " " + Value;
			}
		}

		protected List<TargetInfo> m_PropList = new List<TargetInfo>();

		protected List<KeyValue> m_list = new List<KeyValue>();

		public void InitDefault()
		{
			foreach (string prop in LocalizeTarget.StringProperty) {
				RegisterProperty(prop, typeof(string));
			}
		}

		public void RegisterProperty(string name, Type type)
		{
			TargetInfo info = new TargetInfo();
			info.name = name;
			info.type = type;
			m_PropList.Add(info);
		}
	}
}
