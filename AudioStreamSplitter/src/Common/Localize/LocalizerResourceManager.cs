/*
 * Replaces a type's resource manager with one that answers string lookups from a localizer's
 * key-value list first. It falls back to the normal resource files for any other name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Globalization;
using System.Resources;

namespace Common.Localize {
	public class LocalizerResourceManager : ResourceManager {
		private Dictionary<string, string> m_list = new Dictionary<string, string>();

		public LocalizerResourceManager(string baseName, Assembly assembly)
			: base(baseName, assembly) {
		}

		public static void Init(Localizer localizer, Type type) {
			LocalizerBase.KeyValue[] list = localizer.QueryByBaseName(type.FullName);
			// Leaves the type's existing manager in place when the localizer has no entries for
			// this base name.
			if (list.Length == 0) {
				return;
			}
			LocalizerResourceManager resMan = new LocalizerResourceManager(type.FullName, type.Assembly);
			foreach (LocalizerBase.KeyValue kv in list) {
				resMan.m_list.Add(kv.Key, (string)kv.Value);
			}
			// Releases the old manager's resources and then swaps in this manager through the
			// private static resourceMan field. A type without that field is left unchanged.
			FieldInfo fi = type.GetField("resourceMan", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
			if (fi != null) {
				ResourceManager rm = (ResourceManager)fi.GetValue(null);
				if (rm != null) {
					rm.ReleaseAllResources();
				}
				fi.SetValue(null, resMan);
			}
		}

		public override string GetString(string name) {
			string s;
			if (m_list.TryGetValue(name, out s)) {
				return s;
			}
			return base.GetString(name);
		}

		public override string GetString(string name, CultureInfo culture) {
			string s;
			if (m_list.TryGetValue(name, out s)) {
				return s;
			}
			return base.GetString(name, culture);
		}
	}
}
