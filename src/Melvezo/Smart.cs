using System.Collections.Generic;
using UnityEngine;

namespace Melvezo {
	/// <summary>
	/// Null-safe cleanup of a reference: cancels a chore, destroys an engine object (a
	/// component's whole GameObject), then clears the reference. Lists are emptied and kept.
	/// </summary>
	public static class Smart {
		public static void Cleanup(ref Chore chore) {
			if (chore != null)
				chore.Cancel();
			chore = null;
		}

		public static void Cleanup(ref List<Chore> chores) {
			if (chores == null)
				return;
			for (int i = 0; i < chores.Count; ++i) {
				if (chores[i] != null)
					chores[i].Cancel();
			}
			chores.Clear();
		}

		public static void Cleanup<T>(ref T obj) where T : Object {
			if (obj != null) {
				var comp = obj as Component;
				if (comp != null)
					Object.Destroy(comp.gameObject);
				else
					Object.Destroy(obj);
			}
			obj = null;
		}

		public static void Cleanup<T>(ref List<T> objs) where T : Object {
			if (objs == null)
				return;
			for (int i = 0; i < objs.Count; ++i) {
				T obj = objs[i];
				Cleanup(ref obj);
			}
			objs.Clear();
		}
	}
}
