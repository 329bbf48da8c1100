/*
 * Finds, by reflection, a static Localize(LocalizerProc, object) method on a LocalizeHelper type
 * in a type's namespace or its nearest enclosing namespace, and calls it. Results are cached in a
 * static map per module and namespace, and misses are cached too.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Common.Localize {
	public class LocalizeHelperManager {
		private class LHMItem : Dictionary<string, MethodInfo> {}
		private static Dictionary<Module, LHMItem> m_list = new Dictionary<Module, LHMItem>();

		private static MethodInfo Build(Module module, LHMItem item, string name) {
			MethodInfo mi = null;
			Type type = module.GetType(name + ".LocalizeHelper");
			if (type != null) {
				mi = type.GetMethod("Localize", new Type[] {typeof(LocalizerProc), typeof(object)});
			}
			// With no helper at this level, searches one namespace up; for A.B.C it tries
			// A.B.C.LocalizeHelper, then A.B, then A.
			if (mi == null) {
				int index = name.LastIndexOf('.');
				if (index >= 0) {
					mi = Build(module, item, name.Substring(0, index));
				}
			}
			// Caches null as well, so a namespace without a helper is not searched again.
			if (!item.ContainsKey(name)) {
				item.Add(name, mi);
			}
			return mi;
		}

		private static MethodInfo Query(Type type) {
			LHMItem item;
			if (m_list.TryGetValue(type.Module, out item)) {
				MethodInfo mi;
				if (item.TryGetValue(type.Namespace, out mi)) {
					return mi;
				}
			} else {
				item = new LHMItem();
				m_list.Add(type.Module, item);
			}
			return Build(type.Module, item, type.Namespace);
		}

		public static bool Invoke(Type type, LocalizerProc proc, object obj) {
			MethodInfo mi = Query(type);
			if (mi != null) {
				mi.Invoke(null, new object[] { proc, obj } );
				return true;
			}
			return false;
		}
	}
}
