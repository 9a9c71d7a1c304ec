using UnityEngine;

namespace Melvezo {
	/// <summary>
	/// Transform lookups and creation by scene path ("Root/Child/...").
	/// </summary>
	public static class TransformEx {
		/// <summary>
		/// The transform at the path, or null.
		/// </summary>
		public static Transform Find(string path) {
			GameObject obj = GameObjectEx.Find(path);
			return obj != null ? obj.transform : null;
		}

		/// <summary>
		/// A new empty object named name under the object at parentPath (at the root when
		/// parentPath is null), with identity local transform.
		/// </summary>
		public static Transform Create(string name, string parentPath = null) {
			return GameObjectEx.Create(name, parentPath).transform;
		}

		public static Transform Create(string name, Transform parent) {
			return GameObjectEx.Create(name, parent).transform;
		}
	}
}
