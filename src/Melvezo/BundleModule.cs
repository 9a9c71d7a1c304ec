/*
 * Loads Unity asset bundles listed in a platform manifest and keeps them in memory through
 * reference counting, so callers can load assets, scenes and prefabs from them. Initialize must
 * run first. Its coroutine reads the manifest, creates a BundleInfo with transitive dependencies
 * for each listed bundle, then dispatches Initialized. A SettleBundleRequest settles each
 * dependency, loads the bundle and raises its count. UnsettleBundle lowers the count and, at zero,
 * unloads the bundle and releases one count on each dependency. The load, scene, instantiate and
 * list handlers settle a bundle only for the length of one request, and only when it is not
 * already resident.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
namespace Melvezo
{
    public class BundleModule : Module
    {
        /// <summary>
        /// Dispatched when the manifest read finishes; Success is false when the manifest could not
        /// be read.
        /// </summary>
        public class Initialized : SuccessMessageBase
        {
        }
        /// <summary>
        /// Loads one asset of the given Type. Success is false for an unknown bundle, a failed
        /// settle or a missing asset.
        /// </summary>
        public class LoadRequest : RequestBase
        {
            public string BundleName;
            public string AssetName;
            public Type Type;
            [Reply]
            public bool Success;
            [Reply]
            public Object Object;
        }
        public class LoadSceneRequest : RequestBase
        {
            public string BundleName;
            public string SceneName;
            public bool Additive;
            [Reply]
            public bool Success;
        }
        /// <summary>
        /// GameObject stays null when the bundle is unknown or could not be settled; this request
        /// carries no Success flag.
        /// </summary>
        public class InstantiateRequest : RequestBase
        {
            public string BundleName;
            public string PrefabName;
            [Reply]
            public GameObject GameObject;
        }
        /// <summary>
        /// AssetNames is the bundle's cached name list itself, not a copy, so changes made by the
        /// receiver show up in later replies.
        /// </summary>
        public class ListAssetsRequest : RequestBase
        {
            public string BundleName;
            [Reply]
            public bool Success;
            [Reply]
            public List<string> AssetNames;
        }
        public class ListScenesRequest : RequestBase
        {
            public string BundleName;
            [Reply]
            public bool Success;
            [Reply]
            public List<string> ScenePaths;
        }
        /// <summary>
        /// Each successful reply stands for one count on the bundle, which the requester gives back
        /// through UnsettleBundle or UnsettleBundleCall.
        /// </summary>
        public class SettleBundleRequest : RequestBase
        {
            public string BundleName;
            [Reply]
            public bool Success;
        }
        /// <summary>
        /// Message form of a release: drops one count on the named bundle and expects no reply.
        /// </summary>
        public class UnsettleBundleCall : MessageBase
        {
            public string BundleName;
        }

        public bool IsInitialized;
        public string BasePath;
        public List<string> BundleNames = new List<string>();
        public List<string> Variants = new List<string>();
		/// <summary>
		/// Kept after its own bundle is unloaded with Unload(false), so bundle and dependency lists
		/// can still be read; null until Initialize finishes and again after UnloadAll.
		/// </summary>
		AssetBundleManifest manifest;
        /// <summary>
        /// Per-bundle state, stored in bundleInfoes under the bundle name.
        /// </summary>
        private class BundleInfo
        {
            public string Name;
            public string Path;
            public AssetBundle Bundle;
            /// <summary>
            /// Number of outstanding settles. It can drop below zero while a load is pending, when
            /// releases arrive before FinishSettleRequest adds the waiting requests.
            /// </summary>
            public int RefCount;
            /// <summary>
            /// Set after the first successful load, once Assets and ScenePaths are cached; those
            /// caches outlive later unloads.
            /// </summary>
            public bool LoadedOnce;
            /// <summary>
            /// Every transitive dependency from the manifest, not only direct ones; settling and
            /// releasing both walk this list.
            /// </summary>
            public List<string> Dependencies = new List<string>();
            public List<string> DirectDependencies = new List<string>();
            public List<string> Assets = new List<string>();
            public List<string> ScenePaths = new List<string>();
            /// <summary>
            /// Settle requests waiting on the current file load. A non-empty list means a load is
            /// in progress, and new settles queue here instead of starting another.
            /// </summary>
            public List<SettleBundleRequest> Requests = new List<SettleBundleRequest>();
        }
        Dictionary<string, BundleInfo> bundleInfoes = new Dictionary<string, BundleInfo>();
  
        /// <summary>
        /// Root under persistent data; the platform manifest file and every bundle file are read
        /// from here.
        /// </summary>
        public string BaseFullPath { get { return UnityPath.PlatformCombine(Application.persistentDataPath, BasePath); } }
      
        public override void OnRegistered()
        {
        }
        public override void Update()
        {
        }

        /// <summary>
        /// Unregistering drops every bundle and the manifest, whatever their counts.
        /// </summary>
        public override void OnUnregistering()
        {
            UnloadAll();
        }

        /// <summary>
        /// Names the manifest file under BaseFullPath for the build target. WebGL in the editor
        /// reads the x64 bundles, and unlisted targets give null.
        /// </summary>
        public static string PlatformString()
        {
            if (ApplicationEx.IsForAndroid)
                return "Android";
            if (ApplicationEx.IsForWindows)
                return "x64";
            if (ApplicationEx.IsForIOS)
                return "iOS";
            if (ApplicationEx.IsForWebGL)
            {
                if (Application.isEditor)
                    return "x64";
                return "WebGL";
            }
            return null;
        }

        public void Initialize()
        {
            Chore.Execute(InitializeChore);
        }
        /// <summary>
        /// Loads the manifest bundle and keeps its AssetBundleManifest. The bundle is then unloaded
        /// with false so that the manifest object survives.
        /// </summary>
        private IEnumerator InitializeChore()
        {
			var path = UnityPath.PlatformCombine(BaseFullPath, PlatformString());
			var assetBundleCreateRequest = AssetBundle.LoadFromFileAsync(path);
			yield return WaitFor.Async(assetBundleCreateRequest);
			var loadAssetRequest = assetBundleCreateRequest.assetBundle.LoadAssetAsync<AssetBundleManifest>("AssetBundleManifest");
			yield return WaitFor.Async(loadAssetRequest);
			manifest = loadAssetRequest.asset as AssetBundleManifest;
            IsInitialized = manifest != null;
            assetBundleCreateRequest.assetBundle.Unload(false);
            if (IsInitialized)
            {
                // Dictionary.Add throws on a duplicate key, so a second run needs bundleInfoes
                // empty, as UnloadAll leaves it.
                BundleNames.Clear();
                BundleNames.AddRange(manifest.GetAllAssetBundles());
                for (int i = 0; i < BundleNames.Count; ++i)
                {
                    string name = BundleNames[i];
                    var info = CreateBundleInfo(name);
                    bundleInfoes.Add(info.Name, info);
                }
            }
            new Initialized(){Success=IsInitialized}.Dispatch();
        }

        /// <summary>
        /// Synchronous, and works only on a bundle already settled. A known bundle that is not
        /// settled gives null without logging; an unknown name logs and gives null.
        /// </summary>
        public T LoadAsset<T>(string bundleName, string assetName) where T : Object
        {
            var info = bundleInfoes.GetOrDefault(bundleName);
            if (info == null)
            {
                Debug.LogError("BundleModule.LoadAsset(): No such bundle: " + bundleName);
                return null;
            }
            if (info.Bundle == null)
                return null;
            return info.Bundle.LoadAsset<T>(assetName);
        }

        /// <summary>
        /// Same precondition as LoadAsset. The scene is loaded by name through SceneManager, and
        /// true only means the bundle was resident.
        /// </summary>
        public bool LoadScene(string bundleName, string sceneName, bool additive = false)
        {
            var info = bundleInfoes.GetOrDefault(bundleName);
            if (info == null)
            {
                Debug.LogError("BundleModule.LoadScene(): No such bundle: " + bundleName);
                return false;
            }
            if (info.Bundle == null)
                return false;
            SceneManager.LoadScene(sceneName, additive ? LoadSceneMode.Additive : LoadSceneMode.Single);
            return true;
        }

        public List<string> ListBundles()
        {
            return bundleInfoes.Keys.ToList();
        }

        /// <summary>
        /// Reads from the resident bundle rather than the LoadedOnce cache, so it returns null
        /// unless the bundle is settled right now.
        /// </summary>
        public string[] ListAssetNames(string bundleName)
        {
            var info = bundleInfoes.GetOrDefault(bundleName);
            if (info == null)
            {
                Debug.LogError("BundleModule.ListAssetNames(): No such bundle: " + bundleName);
                return null;
            }
            if (info.Bundle == null)
                return null;
            return info.Bundle.GetAllAssetNames();
        }

        /// <summary>
        /// Scene-path counterpart of ListAssetNames, with the same resident-bundle requirement.
        /// </summary>
        public string[] ListScenePaths(string bundleName)
        {
            var info = bundleInfoes.GetOrDefault(bundleName);
            if (info == null)
            {
                Debug.LogError("BundleModule.ListScenePaths(): No such bundle: " + bundleName);
                return null;
            }
            if (info.Bundle == null)
                return null;
            return info.Bundle.GetAllScenePaths();
        }

        /// <summary>
        /// Fires a settle with no reply callback. True only means the name is known, not that the
        /// load succeeded, and the count it adds must still be released.
        /// </summary>
        public bool SettleBundleAsync(string bundleName)
        {
            var info = bundleInfoes.GetOrDefault(bundleName);
            if (info == null)
            {
                Debug.LogError("BundleModule.SettleBundleAsync(): No such bundle: " + bundleName);
                return false;
            }
            GameSystem.Request(
                new SettleBundleRequest() { BundleName = bundleName }, null
                );
            return true;
        }

        /// <summary>
        /// Releases one count; logs and returns false only for an unknown name.
        /// </summary>
        public bool UnsettleBundle(string bundleName)
        {
            var info = bundleInfoes.GetOrDefault(bundleName);
            if (info == null)
            {
                Debug.LogError("BundleModule.UnsettleBundle(): No such bundle: " + bundleName);
                return false;
            }
            UnsettleBundle(info);
            return true;
        }

        /// <summary>
        /// One line per bundle with its current count, e.g. "ui : 2".
        /// </summary>
        public string DumpString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var kv in bundleInfoes)
            {
                var info = kv.Value;
                sb.AppendFormat("{0} : {1}\n", info.Name, info.RefCount);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Resolves a settle in one of three ways. An unknown bundle fails at once. A resident
        /// bundle gains a count and succeeds at once. Otherwise the first request for the bundle
        /// drives the load, and later ones queue in Requests. The driver handles each dependency in
        /// turn: it adds a count to a resident one, or waits on a nested settle for one that is not
        /// loaded. It then loads the file and lets FinishSettleRequest count and answer every
        /// queued request, itself included.
        /// </summary>
        [RequestHandler]
        IEnumerator Handler_SettleBundleRequest(SettleBundleRequest req)
        {
            var info = bundleInfoes.GetOrDefault(req.BundleName);
            if (info == null)
            {
                Debug.LogError("BundleModule.Handler_SettleBundleRequest(): No such Bundle: " + req.BundleName);
                req.Success = false;
                req.Reply();
                yield break;
            }

            if (info.Bundle != null)
            {
                info.RefCount++;
                req.Success = true;
                req.Reply();
                yield break;
            }

            // A load is already running, so FinishSettleRequest answers this request when it ends.
            if (info.Requests.Count > 0)
            {
                info.Requests.Add(req);
                // Please wait long little
                yield break;
            }

            // Queued before any yield, so settles arriving during the dependency waits see a
            // non-empty list and wait instead of starting a second load.
            info.Requests.Add(req);

            for (int i = 0; i < info.Dependencies.Count; ++i)
            {
                string dependency = info.Dependencies[i];
                var dependentInfo = bundleInfoes.GetOrDefault(dependency);
                // Resident dependency: take a count directly, without a round trip through the
                // request system.
                if (dependentInfo.Bundle != null)
                {
                    dependentInfo.RefCount++;
                    continue;
                }

                var r = new SettleBundleRequest();
                r.BundleName = dependency;
                // Nested settle of the dependency. On success, the dependency's own
                // FinishSettleRequest has already added this bundle's count to it.
                yield return WaitFor.Reply(r);

                if (!r.Success)
                {
                    Debug.LogError("BundleModule.Handler_SettleBundleRequest(): Fail to load dependent bundle: " + r.BundleName + " from " + req.BundleName);
                    // Only dependencies before index i were counted, so only those are released.
                    // Bundle is still null here, so FinishSettleRequest fails every queued
                    // request.
                    for (int j = 0; j < i; ++j)
                    {
                        var preDependentInfo = bundleInfoes.GetOrDefault(info.Dependencies[j]);
                        UnsettleBundle(preDependentInfo);
                    }
                    FinishSettleRequest(info);
                    yield break;
                }
            }

            var assetBundleCreateRequest = AssetBundle.LoadFromFileAsync(info.Path);
            yield return WaitFor.Async(assetBundleCreateRequest);

            info.Bundle = assetBundleCreateRequest.assetBundle;
            // Asset names and scene paths are read only on the first load; the list handlers
            // answer from this cache afterwards.
            if (!info.LoadedOnce)
            {
                info.Assets = info.Bundle.GetAllAssetNames().ToList();
                info.ScenePaths = info.Bundle.GetAllScenePaths().ToList();
                info.LoadedOnce = true;
            }

            FinishSettleRequest(info);
        }

        /// <summary>
        /// Message form of UnsettleBundle(string), including its log on an unknown name.
        /// </summary>
        [Handler]
        void Handler(UnsettleBundleCall msg)
        {
            UnsettleBundle(msg.BundleName);
        }

        /// <summary>
        /// Settles the bundle only if it is not resident, loads the asset and replies. Only then
        /// does it release the temporary count, so the asset is handed out before the bundle can be
        /// unloaded, and Unload(false) leaves it alive. loaded stays false when the settle fails,
        /// so nothing is released that was not taken.
        /// </summary>
        [RequestHandler]
        IEnumerator Handler_LoadRequest(LoadRequest req)
        {
            var info = bundleInfoes.GetOrDefault(req.BundleName);
            if (info == null)
            {
                Debug.LogError("BundleModule.Handler_LoadRequest(): No such Bundle: " + req.BundleName);
                req.Success = false;
                req.Reply();
                yield break;
            }
            bool loaded = false;
            if (info.Bundle == null)
            {
                var settleReq = new SettleBundleRequest();
                settleReq.BundleName = req.BundleName;
                yield return WaitFor.Reply(settleReq);
                loaded = settleReq.Success;
            }
            if (info.Bundle != null)
                req.Object = info.Bundle.LoadAsset(req.AssetName, req.Type);

            req.Success = req.Object != null;
            req.Reply();
            if (loaded)
                UnsettleBundle(info);
        }

        /// <summary>
        /// Same temporary-settle pattern as Handler_LoadRequest; Success reports only that the
        /// bundle was resident when the scene load started.
        /// </summary>
        [RequestHandler]
        IEnumerator RequestHandler_LoadSceneRequest(LoadSceneRequest req)
        {
            var info = bundleInfoes.GetOrDefault(req.BundleName);
            if (info == null)
            {
                Debug.LogError("BundleModule.RequestHandler_LoadSceneRequest(): No such Bundle: " + req.BundleName);
                req.Success = false;
                req.Reply();
                yield break;
            }
            bool loaded = false;
            if (info.Bundle == null)
            {
                var settleReq = new SettleBundleRequest();
                settleReq.BundleName = req.BundleName;
                yield return WaitFor.Reply(settleReq);
                loaded = settleReq.Success;
            }
            if (info.Bundle != null)
                SceneManager.LoadScene(req.SceneName, req.Additive ? LoadSceneMode.Additive : LoadSceneMode.Single);
            
            req.Success = info.Bundle != null;
            req.Reply();
            if (loaded)
                UnsettleBundle(info);
        }

        /// <summary>
        /// Same temporary-settle pattern; the prefab is instantiated before the reply, so the clone
        /// exists before any release.
        /// </summary>
        [RequestHandler]
        IEnumerator Handler_InstantiateRequest(InstantiateRequest req)
        {
            var info = bundleInfoes.GetOrDefault(req.BundleName);
            if (info == null)
            {
                Debug.LogError("BundleModule.Handler_InstantiateRequest(): No such Bundle: " + req.BundleName);
                req.Reply();
                yield break;
            }
            bool loaded = false;
            if (info.Bundle == null)
            {
                var settleReq = new SettleBundleRequest();
                settleReq.BundleName = req.BundleName;
                yield return WaitFor.Reply(settleReq);
                loaded = settleReq.Success;
            }
            if (info.Bundle != null)
            {
                var original = info.Bundle.LoadAsset<GameObject>(req.PrefabName);
                req.GameObject = Object.Instantiate(original);
            }
            req.Reply();
            if (loaded)
                UnsettleBundle(info);
        }

        /// <summary>
        /// Gates on LoadedOnce instead of Bundle. After a single earlier load, the cached Assets
        /// list is enough, so no file load happens even if the bundle is now unloaded.
        /// </summary>
        [RequestHandler]
        IEnumerator RequestHandler_ListAssetsRequest(ListAssetsRequest req)
        {
            var info = bundleInfoes.GetOrDefault(req.BundleName);
            if (info == null)
            {
                Debug.LogError("BundleModule.RequestHandler_ListAssetsRequest(): No such Bundle: " + req.BundleName);
                req.Success = false;
                req.Reply();
                yield break;
            }
            bool loaded = false;
            if (!info.LoadedOnce)
            {
                var settleReq = new SettleBundleRequest();
                settleReq.BundleName = req.BundleName;
                yield return WaitFor.Reply(settleReq);
                loaded = settleReq.Success;
            }
            if (info.LoadedOnce)
                req.AssetNames = info.Assets;
            req.Success = req.AssetNames != null;
            req.Reply();
            if (loaded)
                UnsettleBundle(info);
        }

        /// <summary>
        /// Scene-path counterpart of RequestHandler_ListAssetsRequest, answered from the ScenePaths
        /// cache.
        /// </summary>
        [RequestHandler]
        IEnumerator Handler_ListScenesRequest(ListScenesRequest req)
        {
            var info = bundleInfoes.GetOrDefault(req.BundleName);
            if (info == null)
            {
                Debug.LogError("BundleModule.Handler_ListScenesRequest(): No such Bundle: " + req.BundleName);
                req.Success = false;
                req.Reply();
                yield break;
            }
            bool loaded = false;
            if (!info.LoadedOnce)
            {
                var settleReq = new SettleBundleRequest();
                settleReq.BundleName = req.BundleName;
                yield return WaitFor.Reply(settleReq);
                loaded = settleReq.Success;
            }
            if (info.LoadedOnce)
                req.ScenePaths = info.ScenePaths;
            req.Success = req.ScenePaths != null;
            req.Reply();
            if (loaded)
                UnsettleBundle(info);
        }

        /// <summary>
        /// The path is BaseFullPath plus the bundle name, and both dependency lists come from the
        /// manifest, so manifest must already be set.
        /// </summary>
        BundleInfo CreateBundleInfo(string name)
        {
            var bundleInfo = new BundleInfo();
            bundleInfo.Name = name;
			bundleInfo.Path = UnityPath.PlatformCombine(BaseFullPath, name);
            bundleInfo.Dependencies.AddRange(manifest.GetAllDependencies(name));
            bundleInfo.DirectDependencies.AddRange(manifest.GetDirectDependencies(name));
            return bundleInfo;
        }

        /// <summary>
        /// Drops one count and, when it reaches zero, unloads with Unload(false), returning true
        /// only then. A bundle with no file but pending requests is mid-load: the decrement is kept
        /// and offset later, when FinishSettleRequest adds the queued requests. With no pending
        /// load it only logs.
        /// </summary>
        bool ReleaseBundle(BundleInfo info)
        {
            if (info.Bundle == null)
            {
                if (info.Requests.Count == 0)
                    Debug.LogError("BundleModule.ReleaseBundle(): Not loaded: " + info.Name);
                else
                    info.RefCount--;
                return false;
            }

            info.RefCount--;
            if (info.RefCount != 0)
                return false;

            info.Bundle.Unload(false);
            info.Bundle = null;
            return true;
        }

        bool IsDependenciesLoaded(BundleInfo info)
        {
            for (int i = 0; i < info.Dependencies.Count; ++i)
            {
                string dependency = info.Dependencies[i];
                var dependentInfo = bundleInfoes.GetOrDefault(dependency);
                if (dependentInfo == null)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Unload(true) also destroys objects already loaded from each bundle, unlike the
        /// Unload(false) used on release; counts are ignored.
        /// </summary>
        void UnloadAll()
        {
            foreach (var kv in bundleInfoes)
            {
                var info = kv.Value;
                var bundle = info.Bundle;
                if (bundle != null)
                    bundle.Unload(true);
            }
            bundleInfoes.Clear();

            Resources.UnloadAsset(manifest as UnityEngine.Object);
            manifest = null;

            IsInitialized = false;
        }

        /// <summary>
        /// On success, each queued request, the driver included, adds one count. On failure, the
        /// count is reset to zero and every request gets Success false.
        /// </summary>
        void FinishSettleRequest(BundleInfo info)
        {
            bool succeeded = info.Bundle != null;
            if (succeeded)
            {
                info.RefCount += info.Requests.Count;
            }
            else
            {
                info.RefCount = 0;

                Debug.LogError("BundleModule.FinishSettleRequest(): Load Failed: " + info.Name);
            }

            for (int i = 0; i < info.Requests.Count; ++i )
            {
                var req = info.Requests[i];
                req.Success = succeeded;
                req.Reply();
            }
            info.Requests.Clear();

            // Releases that arrived during the load can cancel every requester's count. For
            // example, two queued requests and two early UnsettleBundle calls give -2 + 2 = 0. The
            // count is bumped to 1 so that UnsettleBundle takes it back to zero, unloads the
            // bundle and releases its dependencies.
            if (succeeded && info.Bundle != null && info.RefCount == 0)
            {
                info.RefCount++;
                UnsettleBundle(info);
            }
        }

        /// <summary>
        /// Releases the bundle and, only when that unloads it, releases one count on each
        /// transitive dependency through ReleaseBundle. That call does not cascade any further.
        /// </summary>
        bool UnsettleBundle(BundleInfo info)
        {
            bool ret = ReleaseBundle(info);
            if (ret)
            {
                for (int i = 0; i < info.Dependencies.Count; ++i)
                {
                    string dependency = info.Dependencies[i];
                    var dependentInfo = bundleInfoes.GetOrDefault(dependency);
                    ReleaseBundle(dependentInfo);
                }
            }
            return ret;
        }
    }
}
