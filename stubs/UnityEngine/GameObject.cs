// Stand-in for the engine's GameObject: a named node holding components, activation, lookup by path (blank placeholders for scene art).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum SendMessageOptions
    {
        RequireReceiver = 0,
        DontRequireReceiver = 1,
    }

    public sealed class GameObject : Object
    {
        // Every live game object of the loaded scenes (prefab assets are not in it).
        internal static readonly List<GameObject> sceneObjects = new List<GameObject>();
        // Placeholders made for paths that found no real object, kept per path.
        static readonly Dictionary<string, GameObject> placeholderPaths = new Dictionary<string, GameObject>();

        internal readonly List<Component> components = new List<Component>();
        bool activeSelfField = true;
        internal bool isAsset;
        internal bool isPlaceholder;
        internal bool dontDestroyOnLoad;
        internal bool pendingClone;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, true, false) { }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components)
                AddComponent(t);
        }

        internal GameObject(string name, bool active, bool placeholder, bool asset = false)
        {
            this.name = name;
            activeSelfField = active;
            isPlaceholder = placeholder;
            isAsset = asset;
            pendingClone = false;
            AttachComponent(new Transform(), false);
            if (!asset)
                sceneObjects.Add(this);
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public GameObject gameObject { get { return this; } }
        /// <summary>
        /// Any int is stored in this stub; Unity only accepts layers 0 to 31 and logs an error for
        /// any other value.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted in this stub; Unity throws a UnityException when the tag is not
        /// defined in the tag manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool isStatic { get; set; }

        public bool CompareTag(string tag) { return this.tag == tag; }

        // ---- activation ----

        public bool activeSelf { get { return activeSelfField; } }

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                    if (!t.gameObject.activeSelfField)
                        return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (activeSelfField == value)
                return;
            activeSelfField = value;
            PlayerLoop.RefreshTree(this);
        }

        // Runs the lifecycle of a freshly cloned hierarchy once its fields are in place.
        internal void Activate(Dictionary<Object, Object> clonedObjects)
        {
            foreach (Object o in clonedObjects.Values)
                if (o is GameObject go)
                    go.pendingClone = false;
            PlayerLoop.RefreshTree(this);
        }

        // ---- components ----

        internal void AttachComponent(Component c, bool runLifecycle)
        {
            c.gameObjectField = this;
            c.name = name;
            components.Add(c);
            if (runLifecycle)
                PlayerLoop.Refresh(c);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform))
                return transform;
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (t != null && GetComponent(t) == null && !t.IsAbstract)
                        AddComponent(t);
            var c = (Component)CreateBlank(componentType);
            AttachComponent(c, true);
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components)
                if (c && type.IsInstanceOfType(c))
                    return c;
            // A placeholder stands for scene art: an engine or plug-in component asked of it is added blank.
            if (isPlaceholder && typeof(Component).IsAssignableFrom(type) && !type.IsAbstract && type.Assembly == typeof(GameObject).Assembly)
                return AddComponent(type);
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in components)
                if (c && c.GetType().Name == type)
                    return c;
            return null;
        }

        public T[] GetComponents<T>() { return GetComponents(typeof(T)).Cast<T>().ToArray(); }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponents<T>());
        }

        public Component[] GetComponents(Type type)
        {
            return components.Where(c => c && type.IsInstanceOfType(c)).ToArray();
        }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }
        public Component GetComponentInChildren(Type type) { return GetComponentInChildren(type, false); }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
                return null;
            foreach (Component c in components)
                if (c && type.IsInstanceOfType(c))
                    return c;
            foreach (Transform child in transform.children)
            {
                Component c = child.gameObject.GetComponentInChildren(type, includeInactive);
                if (c != null)
                    return c;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray(); }
        public Component[] GetComponentsInChildren(Type type) { return GetComponentsInChildren(type, false); }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var found = new List<Component>();
            CollectInChildren(type, includeInactive, found);
            return found.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        void CollectInChildren(Type type, bool includeInactive, List<Component> found)
        {
            if (!includeInactive && !activeInHierarchy)
                return;
            found.AddRange(GetComponents(type));
            foreach (Transform child in transform.children)
                child.gameObject.CollectInChildren(type, includeInactive, found);
        }

        public T GetComponentInParent<T>() { return (T)(object)GetComponentInParent(typeof(T)); }

        public Component GetComponentInParent(Type type)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy)
                    continue;
                Component c = t.gameObject.GetComponents(type).FirstOrDefault();
                if (c != null)
                    return c;
            }
            return null;
        }

        // ---- messages ----

        public void SendMessage(string methodName) { SendMessage(methodName, null, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string methodName, object value) { SendMessage(methodName, value, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string methodName, SendMessageOptions options) { SendMessage(methodName, null, options); }

        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour mb && mb)
                    received |= PlayerLoop.CallMessage(mb, methodName, value);
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        // ---- lookup ----

        // Active object by name or path ("A/B/C"); when none is found, a blank placeholder for the path (made once, kept).
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            string[] parts = name.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return null;
            bool rooted = name.StartsWith("/");
            foreach (GameObject go in sceneObjects.ToArray())
            {
                if (!go || go.name != parts[parts.Length - 1] || !go.activeInHierarchy || go.pendingClone)
                    continue;
                if (go.MatchesPathUpwards(parts, rooted))
                    return go;
            }
            // Unity returns null when no active object matches; for any path with at least one
            // name, this stub returns a placeholder instead.
            return FindOrMakePlaceholder(string.Join("/", parts));
        }

        bool MatchesPathUpwards(string[] parts, bool rooted)
        {
            Transform t = transform;
            for (int i = parts.Length - 1; i >= 0; i--, t = t.parent)
                if (t == null || t.name != parts[i])
                    return false;
            return !rooted || t == null;
        }

        static GameObject FindOrMakePlaceholder(string path)
        {
            if (placeholderPaths.TryGetValue(path, out GameObject kept) && kept)
                return kept;
            string[] parts = path.Split('/');
            GameObject go = null;
            for (int i = 0; i < parts.Length; i++)
            {
                string sub = string.Join("/", parts, 0, i + 1);
                if (placeholderPaths.TryGetValue(sub, out GameObject existing) && existing)
                {
                    go = existing;
                    continue;
                }
                Transform found = go != null ? go.transform.FindDirect(parts[i]) : null;
                if (found == null && go == null)
                    found = sceneObjects.FirstOrDefault(o => o && o.transform.parent == null && o.name == parts[i] && o.activeInHierarchy)?.transform;
                GameObject next = found != null ? found.gameObject : MakePlaceholder(parts[i], go != null ? go.transform : null);
                placeholderPaths[sub] = next;
                go = next;
            }
            return go;
        }

        internal static GameObject MakePlaceholder(string name, Transform parent)
        {
            var go = new GameObject(name, true, true, parent != null && parent.gameObject.isAsset);
            if (parent != null)
                go.transform.SetParent(parent, false);
            return go;
        }

        internal static void ForgetPlaceholders() { placeholderPaths.Clear(); }

        // ---- destruction ----

        internal override void DestroyNow()
        {
            if (isDestroyed)
                return;
            List<Transform> tree = transform.SelfAndDescendants().ToList();
            foreach (Transform t in tree)
                foreach (Component c in t.gameObject.components.ToArray())
                    if (c is MonoBehaviour mb)
                        PlayerLoop.Disable(mb);
            foreach (Transform t in tree)
                foreach (Component c in t.gameObject.components.ToArray())
                    if (c is MonoBehaviour mb)
                        PlayerLoop.Destroyed(mb);
            if (transform.parent != null)
                transform.parent.children.Remove(transform);
            transform.parentField = null;
            foreach (Transform t in tree)
            {
                foreach (Component c in t.gameObject.components)
                    c.isDestroyed = true;
                t.gameObject.isDestroyed = true;
                sceneObjects.Remove(t.gameObject);
            }
        }
    }
}
