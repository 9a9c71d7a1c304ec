// Stand-in for the engine's Object: base of every engine object (name, destroyed-equals-null, Destroy, Instantiate, Find).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public class Object
    {
        static int nextInstanceId = 1;

        readonly int instanceId = nextInstanceId++;
        string objectName = "";
        internal bool isDestroyed;

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value ?? ""; }
        }

        public HideFlags hideFlags { get; set; }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && isDestroyed; }
        public override int GetHashCode() { return instanceId; }

        static bool IsAlive(Object o) { return (object)o != null && !o.isDestroyed; }

        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(a, b))
                return true;
            if ((object)a == null)
                return !IsAlive(b);
            if ((object)b == null)
                return !IsAlive(a);
            return false;
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return IsAlive(o); }

        // ---- destruction ----

        public static void Destroy(Object obj) { Destroy(obj, 0f); }

        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj))
                return;
            PlayerLoop.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsAlive(obj))
                obj.DestroyNow();
        }

        /// <summary>
        /// The second argument is ignored, so assets are destroyed as well; Unity refuses to
        /// destroy an asset unless the argument is true and logs an error instead.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { DestroyImmediate(obj); }

        // Does the actual destruction (OnDisable/OnDestroy for components and game objects).
        internal virtual void DestroyNow() { isDestroyed = true; }

        /// <summary>
        /// This marks the root of the target's hierarchy without complaint; Unity accepts only root
        /// objects or their components and logs a warning for any other.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
                go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        // ---- finding ----

        public static Object FindObjectOfType(Type type) { return FindObjectsOfType(type).FirstOrDefault(); }
        public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }
        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType(typeof(T)).Cast<T>().ToArray(); }

        // Live objects of the type in the loaded scenes; components of inactive objects are left out, as the engine does.
        public static Object[] FindObjectsOfType(Type type)
        {
            var found = new List<Object>();
            foreach (GameObject go in GameObject.sceneObjects.ToArray())
            {
                if (!go || !go.activeInHierarchy)
                    continue;
                if (type.IsInstanceOfType(go))
                    found.Add(go);
                foreach (Component c in go.components)
                    if (c && type.IsInstanceOfType(c))
                        found.Add(c);
            }
            return found.ToArray();
        }

        // ---- instantiation ----

        public static Object Instantiate(Object original) { return CloneObject(original, null, false, null); }
        public static Object Instantiate(Object original, Transform parent) { return CloneObject(original, parent, false, null); }
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) { return CloneObject(original, parent, instantiateInWorldSpace, null); }
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) { return CloneObject(original, null, true, (position, rotation)); }
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) { return CloneObject(original, parent, true, (position, rotation)); }
        public static T Instantiate<T>(T original) where T : Object { return (T)CloneObject(original, null, false, null); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)CloneObject(original, parent, false, null); }
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object { return (T)CloneObject(original, parent, instantiateInWorldSpace, null); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)CloneObject(original, null, true, (position, rotation)); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object { return (T)CloneObject(original, parent, true, (position, rotation)); }

        static Object CloneObject(Object original, Transform parent, bool worldSpace, (Vector3 pos, Quaternion rot)? place)
        {
            if (!IsAlive(original))
                throw new ArgumentException("The Object you want to instantiate is null.");

            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                // A plain asset (material, scriptable object ...): a fresh object with the serialized fields copied.
                Object copy = (Object)CreateBlank(original.GetType());
                Cloner.CopySerializedFields(original, copy, new Dictionary<Object, Object>());
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            GameObject clone = Cloner.CloneHierarchy(sourceGo, map);
            clone.name = sourceGo.name + "(Clone)";

            // Placed at the given pose, or keeping the original's local pose under the new parent, or its world pose.
            Transform tr = clone.transform, st = sourceGo.transform;
            if (place.HasValue)
            {
                tr.SetParent(parent, false);
                tr.position = place.Value.pos;
                tr.rotation = place.Value.rot;
            }
            else if (parent != null && !worldSpace)
            {
                tr.SetParent(parent, false);
            }
            else
            {
                tr.localPosition = st.position;
                tr.localRotation = st.rotation;
                tr.localScale = st.lossyScale;
                tr.SetParent(parent, true);
            }

            clone.Activate(map);
            return original is GameObject ? clone : map[original];
        }

        internal static object CreateBlank(Type type)
        {
            return Activator.CreateInstance(type, true);
        }

        // Copies a game object hierarchy the way the engine's serializer does: a fresh component of each type,
        // public and [SerializeField] fields copied, references into the copied hierarchy redirected to the copies.
        static class Cloner
        {
            public static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
            {
                var pairs = new List<(Component from, Component to)>();
                GameObject root = CloneGameObject(source, null, map, pairs);
                foreach (var (from, to) in pairs)
                    CopySerializedFields(from, to, map);
                return root;
            }

            static GameObject CloneGameObject(GameObject source, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
            {
                var go = new GameObject(source.name, source.activeSelf, source.isPlaceholder);
                go.pendingClone = true;
                go.layer = source.layer;
                go.tag = source.tag;
                go.hideFlags = source.hideFlags;
                map[source] = go;

                Transform st = source.transform, tt = go.transform;
                map[st] = tt;
                tt.localPosition = st.localPosition;
                tt.localRotation = st.localRotation;
                tt.localScale = st.localScale;
                if (parent != null)
                    tt.SetParent(parent, false);

                foreach (Component c in source.components)
                {
                    if (c is Transform || !c)
                        continue;
                    var copy = (Component)CreateBlank(c.GetType());
                    copy.name = go.name;
                    if (c is Behaviour b)
                        ((Behaviour)copy).enabledField = b.enabledField;
                    go.AttachComponent(copy, false);
                    map[c] = copy;
                    pairs.Add((c, copy));
                }

                foreach (Transform child in st.children.ToArray())
                    CloneGameObject(child.gameObject, tt, map, pairs);
                return go;
            }

            public static void CopySerializedFields(object from, object to, Dictionary<Object, Object> map)
            {
                for (Type t = from.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!IsSerialized(f))
                            continue;
                        f.SetValue(to, CopyValue(f.GetValue(from), map));
                    }
                }
            }

            static bool IsSerialized(FieldInfo f)
            {
                if (f.IsStatic || f.IsInitOnly || f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType))
                    return false;
                return f.IsPublic || f.IsDefined(typeof(SerializeField), true);
            }

            static object CopyValue(object value, Dictionary<Object, Object> map)
            {
                switch (value)
                {
                    case null:
                        // A null reference stays null in the copy; Unity's serializer never keeps
                        // null for a field of a custom [Serializable] class and gives the copy a
                        // new instance.
                        return null;
                    case Object o:
                        return map.TryGetValue(o, out Object mapped) ? mapped : o;
                    case string _:
                        return value;
                    case Array array:
                    {
                        var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                        for (int i = 0; i < array.Length; i++)
                            copy.SetValue(CopyValue(array.GetValue(i), map), i);
                        return copy;
                    }
                }

                Type type = value.GetType();
                if (type.IsValueType)
                    return value;
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                {
                    var list = (IList)Activator.CreateInstance(type);
                    foreach (object item in (IList)value)
                        list.Add(CopyValue(item, map));
                    return list;
                }
                // Any [Serializable] type is copied here, including collections such as
                // Dictionary; among collections, Unity serializes only arrays and List<T>, so
                // other collection fields keep the copy's own initial value.
                if (type.IsSerializable)
                {
                    object copy = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
                    // All fields of the nested object are copied here, including private ones;
                    // Unity copies only the public and [SerializeField] fields of a nested
                    // serializable object.
                    foreach (FieldInfo f in AllFields(type))
                        f.SetValue(copy, f.IsNotSerialized ? null : CopyValue(f.GetValue(value), map));
                    return copy;
                }
                // A reference of a type without [Serializable] is passed to the copy unchanged, so
                // the original and the copy share it; Unity does not serialize such a field and
                // leaves the copy's own initial value.
                return value;
            }

            static IEnumerable<FieldInfo> AllFields(Type type)
            {
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        yield return f;
            }
        }
    }
}
