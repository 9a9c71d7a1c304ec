/*
 * Runs two chores once the module is registered. One fits the screen to 720 lines on mobile and
 * then dispatches ResolutionSetted. The other loads DLC, asset bundles, a sound scene and sound
 * groups one after another, then dispatches Completed. The ContentDownload config flag switches
 * each load between local Resources and downloaded content. Each stage reports progress through
 * LoadingPanelController and broadcasts its own ready message.
 */
using System.Collections;
using System.Collections.Generic;
using Melvezo;
using System;
using UnityEngine;


/// <summary>
/// Loads DLC, asset bundles and sound resources at startup and adjusts the screen resolution on mobile platforms.
/// </summary>
public class LoadingController : Module
{
    public class ResolutionSetted : MessageBase { }
    public class DLCReady : SuccessMessageBase { }
    public class BundleReady : SuccessMessageBase { }
    public class Completed : SuccessMessageBase { }

    /// <summary>
    /// This reflects the injected module's own state, so it is only meaningful once LoadBundles has
    /// called bundleModule.Initialize.
    /// </summary>
    public bool IsBundleReady => bundleModule.IsInitialized;
    public bool IsDLCReady;

    [Injection] private BundleModule bundleModule;

    public override void OnRegistered()
    {
        // The two chores are started separately, and neither waits for the other's message.
        Chore.Execute(SetResolutionChore); // Set the resolution on mobile platforms.
        Chore.Execute(InitializeChore);
    }

    public override void Update() { }

    public override void OnUnregistering() { }

    [Handler]
    private void Handler(DLCModule.Loaded msg) { LoadingPanelController.Show($"DLC: {msg.DLC.Def.Name}Loaded: {(msg.Success ? "Success" : "Failed")}"); }

    private IEnumerator SetResolutionChore()
    {
        // The native size is backed up before any change, so NativeWidth and NativeHeight keep
        // describing the original screen.
        ScreenEx.BackupNativeResolution();

        // Desktop platforms keep their resolution and report right away.
        if (Application.isMobilePlatform == false)
        {
            new ResolutionSetted().Dispatch();
            yield break;
        }
        if (GameSystem.IsConfigOn("ResolutionChangeLog")) Debug.Log($"Native Resolution: {ScreenEx.NativeWidth} x {ScreenEx.NativeHeight}");
        // Screens 720 pixels tall or less keep their native resolution.
        if (ScreenEx.NativeHeight <= 720)
        {
            new ResolutionSetted().Dispatch();
            yield break;
        }
        int targetH = 720;
        // The width is derived from the native size and the 720 target, then truncated to int.
        int targetW = (int)Number.Proportion(ScreenEx.NativeHeight, ScreenEx.NativeWidth, targetH);
        if (GameSystem.IsConfigOn("ResolutionChangeLog")) Debug.Log($"Target Resolution: {targetW} x {targetH}");
        Screen.SetResolution(targetW, targetH, true);
        int frameCount = 0;
        // This polls once per frame until Screen reports exactly the target size, for as many
        // frames as that takes.
        while (true)
        {
            yield return null;
            frameCount++;

            if (Screen.width == targetW && Screen.height == targetH)
            {
                if (GameSystem.IsConfigOn("ResolutionChangeLog"))
                    Debug.Log($"ResolutionChanged after {frameCount} frames.");
                // One more frame passes after the size matches before ResolutionSetted is sent.
                yield return null;
                new ResolutionSetted().Dispatch();
                yield break;
            }
        }
    }

    /// <summary>
    /// Completed is dispatched with Success true even if an earlier stage failed; the stages only
    /// log their failures.
    /// </summary>
    private IEnumerator InitializeChore()
    {
        // DLC
        yield return LoadDLC();
        // AssetBundle
        yield return LoadBundles();

        // Sounds
        yield return LoadSoundScene();
        yield return LoadSoundGroup();

        new Completed() { Success = true }.Dispatch();

        GC.Collect();
    }

    private IEnumerator LoadDLC()
    {
        // Download DLC
        if (!GameSystem.IsConfigOn("ContentDownload"))
        {
            // With downloads off, nothing is fetched and DLC is marked ready after WaitFor.Update.
            yield return WaitFor.Update();
            IsDLCReady = true;
        }
        else
        {
            const string CONST_BUNDLE_BASE_URI = "https://bundles.example/Bundles/Personal/";
            // BundlePath is the default base. A non-empty PersonalBundle replaces it with the
            // constant prefix followed by that name.
            string bundleBaseUri = GameSystem.Config["BundlePath"];
            string personalBundle = GameSystem.Config["PersonalBundle"];
            if (!personalBundle.IsNullOrEmpty())
            {
                bundleBaseUri = $"{CONST_BUNDLE_BASE_URI}{personalBundle}";
            }

            var req = DLCModule.MakeBundleLoadRequest(bundleBaseUri);
            LoadingPanelController.Show("Loading DLCs..");
            yield return WaitFor.Reply(req);
            IsDLCReady = req.Success;
        }
        // Do notify
        new DLCReady() { Success = IsDLCReady }.Dispatch();
        // A failed DLC load is logged, but loading goes on to the bundles.
        if (!IsDLCReady)
            Debug.LogError("LoadingController.InitializeChore(): " + IsDLCReady);
    }

    private IEnumerator LoadBundles()
    {
        // Initialize Bundle
        if (!GameSystem.IsConfigOn("ContentDownload"))
        {
            // With downloads off, success is reported without initializing bundleModule, so
            // IsBundleReady is not consulted.
            new BundleReady() { Success = true }.Dispatch();
        }
        else
        {
            bundleModule.Initialize();
            LoadingPanelController.Show("Initializing Bundles...");
            // The result comes from IsBundleReady, read after the Initialized message arrives.
            yield return WaitFor.Message<BundleModule.Initialized>();

            // Do notify
            new BundleReady() { Success = IsBundleReady }.Dispatch();
        }
    }

    private IEnumerator LoadSoundScene()
    {
        // The sound scene is loaded in both download modes.
        var soundLoadReq = new SceneLoadModule.LoadRequest();
        soundLoadReq.SceneName = "DefaultSounds";
        LoadingPanelController.Show("Loading...");
        yield return WaitFor.Reply(soundLoadReq);
    }

    private IEnumerator LoadSoundGroup()
    {
        if (!GameSystem.IsConfigOn("ContentDownload"))
        {
            // The local path loads the prefab from Resources; if it is missing, an error is logged
            // and loading continues.
            var soundGroups = ResourcesEx.Instantiate<GameObject>("SoundGroups_Stage");
            if (soundGroups == null)
                Debug.LogError("Can't find SoundGroup_Stage. Resources is not included.");
        }
        else
        {
            yield return LoadBundlePrefab("sounds", "SoundGroups_Stage");
        }
    }

    /// <summary>
    /// This logs the names of a bundle's assets, one per line. It is not called by the loading
    /// chain.
    /// </summary>
    private IEnumerator ListAssets(string bundle)
    {
        var assetListReq = new BundleModule.ListAssetsRequest();
        assetListReq.BundleName = bundle;
        yield return WaitFor.Reply(assetListReq);
        Debug.Log($"Assets: {assetListReq.AssetNames.DumpString("\n")}");
    }

    private IEnumerator ListScenes(string bundle)
    {
        var req = new BundleModule.ListScenesRequest();
        req.BundleName = bundle;
        yield return WaitFor.Reply(req);
        Debug.Log($"Scenes: {req.ScenePaths.DumpString("\n")}");
    }

    private IEnumerator LoadBundlePrefab(string bundle, string prefab)
    {
        var req = new BundleModule.LoadRequest();
        req.BundleName = bundle;
        // Bundle assets are looked up with their extension, e.g. "SoundGroups_Stage" becomes
        // "SoundGroups_Stage.prefab".
        req.AssetName = $"{prefab}.prefab";
        req.Type = typeof(GameObject);
        yield return WaitFor.Reply(req);
        if (!req.Success)
        {
            Debug.LogError($"LoadingController.LoadBundlePrefab(): Can't find the Prefab: {bundle} / {prefab}");
            yield break;
        }
        var instance = UnityEngine.Object.Instantiate(req.Object);
        // Unity appends "(Clone)" to instantiated objects; renaming restores the plain prefab
        // name.
        instance.name = prefab;
    }

}
