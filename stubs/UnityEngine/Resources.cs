// Stand-in for the engine's Resources: loads text assets and JSON-filled scriptable objects from <app>/Resources/; blank placeholders for art.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace UnityEngine
{
    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)CreateBlank(type);
            so.name = "";
            return so;
        }
    }

    public class TextAsset : Object
    {
        readonly byte[] data;

        public TextAsset() : this("") { }
        public TextAsset(string text) { data = System.Text.Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { data = bytes; }

        public string text { get { return System.Text.Encoding.UTF8.GetString(data); } }
        public byte[] bytes { get { return (byte[])data.Clone(); } }
        public override string ToString() { return text; }
    }

    public static class Resources
    {
        // Loaded assets and placeholders, per path and kind, so a path loads as the same object each time.
        static readonly Dictionary<(string path, Type kind), Object> loaded = new Dictionary<(string, Type), Object>();

        static string Root { get { return Path.Combine(AppContext.BaseDirectory, "Resources"); } }

        public static Object Load(string path) { return Load(path, typeof(Object)); }
        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }

        public static Object Load(string path, Type systemTypeInstance)
        {
            Type type = systemTypeInstance ?? typeof(Object);
            if (string.IsNullOrEmpty(path))
                return null;
            path = path.Replace('\\', '/').Trim('/');

            Type kind = typeof(GameObject).IsAssignableFrom(type) || typeof(Component).IsAssignableFrom(type) ? typeof(GameObject) : type;
            if (kind == typeof(Object))
            {
                // An untyped load takes its kind from the file: a blank placeholder file (e.g. Mat_X.mat) stands for art.
                string file = FindFile(path);
                // An untyped load of a path with no file gives a prefab placeholder here, unlike
                // Unity, which returns null when nothing is at the path.
                if (file == null)
                    kind = typeof(GameObject);
                else if (Path.GetExtension(file) == ".mat")
                    kind = typeof(Material);
            }
            if (!loaded.TryGetValue((path, kind), out Object asset) || !asset)
            {
                asset = LoadAsset(path, kind);
                if (asset != null)
                    loaded[(path, kind)] = asset;
            }

            if (asset is GameObject go && typeof(Component).IsAssignableFrom(type))
                return go.GetComponent(type);
            return asset;
        }

        static Object LoadAsset(string path, Type kind)
        {
            string file = FindFile(path);
            string name = path.Substring(path.LastIndexOf('/') + 1);

            // Any file an untyped load finds, other than .mat, comes back as a TextAsset of its
            // raw bytes, whereas Unity returns the asset as its own type, such as a texture.
            if (kind == typeof(Object) || kind == typeof(TextAsset))
                return file == null ? null : new TextAsset(File.ReadAllBytes(file)) { name = name };

            if (typeof(ScriptableObject).IsAssignableFrom(kind))
            {
                if (file == null || kind.IsAbstract)
                    return null;
                ScriptableObject so = ScriptableObject.CreateInstance(kind);
                so.name = name;
                // The file is read as JSON with Json.NET, not as the engine's own serialized asset
                // format.
                JsonConvert.PopulateObject(File.ReadAllText(file), so, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
                (so as ISerializationCallbackReceiver)?.OnAfterDeserialize();
                return so;
            }

            // A GameObject or component load gets a placeholder even when no file exists at the
            // path, where Unity would return null.
            if (kind == typeof(GameObject))
                return MakePrefabPlaceholder(name);

            // Other art (textures, materials, clips ...) of engine or plug-in types: a blank object of the type.
            if (kind.IsAbstract || kind.Assembly != typeof(Resources).Assembly)
                return null;
            Object blank = (Object)(kind.GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Object.CreateBlank(kind)
                : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(kind));
            blank.name = name;
            return blank;
        }

        static GameObject MakePrefabPlaceholder(string name)
        {
            return new GameObject(name, true, true, asset: true);
        }

        // The file under Resources/ whose path without extension is the given path.
        static string FindFile(string path)
        {
            string dir = Path.Combine(Root, Path.GetDirectoryName(path) ?? "");
            if (!Directory.Exists(dir))
                return null;
            string name = Path.GetFileName(path);
            return Directory.EnumerateFiles(dir)
                .Where(f => Path.GetFileNameWithoutExtension(f) == name && !f.EndsWith(".meta"))
                .OrderBy(f => f, StringComparer.Ordinal)
                .FirstOrDefault();
        }

        public static void UnloadAsset(Object assetToUnload)
        {
            foreach (var key in loaded.Where(p => ReferenceEquals(p.Value, assetToUnload)).Select(p => p.Key).ToList())
                loaded.Remove(key);
        }

        // Every loaded object of the type: scene objects and components (inactive ones too) and loaded assets.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.sceneObjects.ToArray())
            {
                if (go is T g)
                    found.Add(g);
                found.AddRange(go.components.OfType<T>());
            }
            foreach (Object asset in loaded.Values.Distinct())
            {
                if (!asset)
                    continue;
                if (asset is GameObject prefab)
                {
                    foreach (Transform t in prefab.transform.SelfAndDescendants())
                    {
                        if (t.gameObject is T g)
                            found.Add(g);
                        found.AddRange(t.gameObject.components.OfType<T>());
                    }
                }
                else if (asset is T a)
                {
                    found.Add(a);
                }
            }
            return found.ToArray();
        }

        internal static void ForgetLoaded()
        {
            foreach (Object asset in loaded.Values)
                if (asset is GameObject go && go)
                    go.DestroyNow();
            loaded.Clear();
        }
    }
}
