using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Melvezo {
	/// <summary>
	/// Transform helpers: lookups in the hierarchy, partial position/scale setters, and the
	/// renderer helpers of RendererEx/tk2dSpriteEx/SpineAssistant applied to a transform.
	/// </summary>
	public static class TransformExtMethod {
		public static void AttachChild(this Transform parent, Transform child, bool reserveWorldPos = false) {
			child.SetParent(parent, reserveWorldPos);
		}

		/// <summary>
		/// The descendant at the relative path ("A/B"), or null.
		/// </summary>
		public static Transform FindChildByPath(this Transform tr, string path) {
			return tr.Find(path);
		}

		public static T FindChildByPath<T>(this Transform tr, string path) where T : Component {
			Transform child = tr.Find(path);
			return child == null ? null : child.GetComponent<T>();
		}

		/// <summary>
		/// The first descendant (depth first, children in order) with the name, or null. Under a
		/// placeholder, a missing name resolves as Transform.Find does (a placeholder child).
		/// </summary>
		public static Transform FindChildByName(this Transform tr, string name) {
			Transform found = FindDescendantByName(tr, name);
			return found != null ? found : tr.Find(name);
		}

		static Transform FindDescendantByName(Transform tr, string name) {
			for (int i = 0; i < tr.childCount; ++i) {
				Transform child = tr.GetChild(i);
				if (child.name == name)
					return child;
				Transform found = FindDescendantByName(child, name);
				if (found != null)
					return found;
			}
			return null;
		}

		public static T FindChildByName<T>(this Transform tr, string name) where T : Component {
			Transform child = tr.FindChildByName(name);
			return child == null ? null : child.GetComponent<T>();
		}

		/// <summary>
		/// The T of each direct child that has one, in child order.
		/// </summary>
		public static List<T> FindChilds<T>(this Transform tr) where T : Component {
			var list = new List<T>();
			for (int i = 0; i < tr.childCount; ++i) {
				T comp = tr.GetChild(i).GetComponent<T>();
				if (comp != null)
					list.Add(comp);
			}
			return list;
		}

		/// <summary>
		/// The first T on the transform or below it.
		/// </summary>
		public static T FindDownward<T>(this Transform tr) where T : Component {
			return tr.GetComponentInChildren<T>(true);
		}

		public static Transform FindRoot(this Transform tr) {
			return tr.root;
		}

		/// <summary>
		/// Destroys the T on the object, if any (at once when immediate).
		/// </summary>
		public static void RemoveComponent<T>(this Transform tr, bool immediate) where T : Component {
			T comp = tr.GetComponent<T>();
			if (comp == null)
				return;
			if (immediate)
				Object.DestroyImmediate(comp);
			else
				Object.Destroy(comp);
		}

		/// <summary>
		/// "Root/Parent/Name".
		/// </summary>
		public static string GetFullName(this Transform tr) {
			var sb = new StringBuilder(tr.name);
			for (Transform p = tr.parent; p != null; p = p.parent)
				sb.Insert(0, p.name + "/");
			return sb.ToString();
		}

		/// <summary>
		/// Activates or deactivates the descendant with the name; false when there is none.
		/// </summary>
		public static bool SetChildActiveByName(this Transform tr, string childName, bool active) {
			Transform child = tr.FindChildByName(childName);
			if (child == null)
				return false;
			child.gameObject.SetActive(active);
			return true;
		}

		/// <summary>
		/// Activates or deactivates every direct child whose name starts with the prefix.
		/// </summary>
		public static void SetPrefixedChildrenActive(this Transform tr, string prefix, bool active) {
			for (int i = 0; i < tr.childCount; ++i) {
				Transform child = tr.GetChild(i);
				if (child.name.StartsWith(prefix))
					child.gameObject.SetActive(active);
			}
		}

		public static void ClearChildren(this Transform tr) {
			for (int i = tr.childCount - 1; i >= 0; --i)
				Object.Destroy(tr.GetChild(i).gameObject);
		}

		/// <summary>
		/// Local position zero, rotation identity, scale one.
		/// </summary>
		public static void MakeDefault(this Transform tr) {
			tr.localPosition = Vector3.zero;
			tr.localRotation = Quaternion.identity;
			tr.localScale = Vector3.one;
		}

		public static void SetLayer(this Transform tr, int layer, bool recursive = true) {
			tr.gameObject.layer = layer;
			if (!recursive)
				return;
			for (int i = 0; i < tr.childCount; ++i)
				tr.GetChild(i).SetLayer(layer, true);
		}

		public static void SetLayer(this Transform tr, string layer, bool recursive = true) {
			tr.SetLayer(LayerMask.NameToLayer(layer), recursive);
		}

		public static void SetPositionXY(this Transform tr, Vector2 pos) {
			tr.position = new Vector3(pos.x, pos.y, tr.position.z);
		}

		public static void SetPositionZ(this Transform tr, float z) {
			Vector3 p = tr.position;
			tr.position = new Vector3(p.x, p.y, z);
		}

		public static void SetLocalPositionX(this Transform tr, float x) {
			Vector3 p = tr.localPosition;
			tr.localPosition = new Vector3(x, p.y, p.z);
		}

		public static void SetLocalPositionY(this Transform tr, float y) {
			Vector3 p = tr.localPosition;
			tr.localPosition = new Vector3(p.x, y, p.z);
		}

		public static void SetLocalPositionZ(this Transform tr, float z) {
			Vector3 p = tr.localPosition;
			tr.localPosition = new Vector3(p.x, p.y, z);
		}

		public static void SetLocalPositionXY(this Transform tr, Vector2 pos) {
			tr.SetLocalPositionXY(pos.x, pos.y);
		}

		public static void SetLocalPositionXY(this Transform tr, float x, float y) {
			tr.localPosition = new Vector3(x, y, tr.localPosition.z);
		}

		public static void SetLocalScaleXY(this Transform tr, Vector2 xy) {
			tr.SetLocalScaleXY(xy.x, xy.y);
		}

		public static void SetLocalScaleXY(this Transform tr, float x, float y) {
			tr.localScale = new Vector3(x, y, tr.localScale.z);
		}

		public static void SetOrderFromZRecursive(this Transform tr, float multiplier) {
			RendererEx.SetOrderFromZRecursive(tr, multiplier);
		}

		public static void SetSharedMaterialRecursive(this Transform tr, Material mat) {
			RendererEx.SetSharedMaterialRecursive(tr, mat);
		}

		public static void SetColorRecusive(this Transform tr, Color color) {
			tk2dSpriteEx.SetColorRecusive(tr, color);
		}

		public static bool SetReceiver(this Transform tr, object receiver) {
			return SpineAssistant.SetReceiver(tr.gameObject, receiver);
		}
	}

	public static class ComponentExtMethod {
		/// <summary>
		/// Sorting order of the object's renderer from its world z (see RendererEx.SetOrderFromZ).
		/// </summary>
		public static void SetOrderFromZ(this Component comp, float multiplier) {
			RendererEx.SetOrderFromZ(comp.transform, multiplier);
		}

		public static T GetOrAddComponent<T>(this Component comp) where T : Component {
			return comp.gameObject.GetOrAddComponent<T>();
		}

		public static void SetActive(this Component comp, bool active) {
			comp.gameObject.SetActive(active);
		}

		public static bool GetActiveSelf(this Component comp) {
			return comp.gameObject.activeSelf;
		}

		/// <summary>
		/// Flips the object's active state; returns the new state.
		/// </summary>
		public static bool ToggleActive(this Component comp) {
			return comp.gameObject.ToggleActive();
		}

		/// <summary>
		/// The nearest T on an ancestor, starting from the parent (never the object itself).
		/// </summary>
		public static T FindUpward<T>(this Component comp) where T : Component {
			Transform tr = comp.transform.parent;
			return tr != null ? tr.GetComponentInParent<T>() : null;
		}
	}

	public static class IntExtMethod {
		public static bool IsOdd(this int value) {
			return (value & 1) != 0;
		}
	}
}
