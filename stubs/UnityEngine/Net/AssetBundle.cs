// Stand-in for the engine's asset bundles: a bundle opens from an existing file; it holds no engine assets, so every asset asked of it is a blank placeholder and its manifest lists no bundles.
using System;
using System.IO;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        string path;

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var request = new AssetBundleCreateRequest { assetBundle = LoadFromFile(path) };
            PlayerLoop.AddOperation(request);
            return request;
        }

        // Null when the file does not exist, as the engine.
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            return new AssetBundle { path = path, name = Path.GetFileName(path) };
        }

        public Object LoadAsset(string name, Type type)
        {
            if (type == typeof(AssetBundleManifest))
                return new AssetBundleManifest { name = name };
            if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
            {
                var go = new GameObject(name, true, true, asset: true);
                return type == typeof(GameObject) ? go : go.GetComponent(type);
            }
            if (type.IsAbstract || type.Assembly != typeof(AssetBundle).Assembly)
                return null;
            var blank = (Object)CreateBlank(type);
            blank.name = name;
            return blank;
        }

        public T LoadAsset<T>(string name) where T : Object { return LoadAsset(name, typeof(T)) as T; }

        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object
        {
            var request = new AssetBundleRequest { asset = LoadAsset(name, typeof(T)) };
            PlayerLoop.AddOperation(request);
            return request;
        }

        /// <summary>
        /// Both of these always give an empty array here; Unity lists the asset names and scene
        /// paths that the bundle holds.
        /// </summary>
        public string[] GetAllAssetNames() { return new string[0]; }
        public string[] GetAllScenePaths() { return new string[0]; }

        /// <summary>
        /// The argument is ignored and only the path is forgotten; Unity frees the bundle and, when
        /// the argument is true, also destroys the objects loaded from it.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { path = null; }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public class AssetBundleManifest : Object
    {
        public string[] GetAllAssetBundles() { return new string[0]; }
        public string[] GetAllDependencies(string assetBundleName) { return new string[0]; }
        public string[] GetDirectDependencies(string assetBundleName) { return new string[0]; }
    }
}
