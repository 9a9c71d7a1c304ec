/*
 * Starts the game through Bootstrap overrides. It brings up the platform and game system, then
 * layers the config sources and sets up logging, the runtime script assembly, debug bindings,
 * DOTween and the frame rate. After that it registers modules in fixed groups: input, dev,
 * network, view, logic and then personal dev modules. Personal dev modules are looked up by
 * reflection from a code name built from the build host name. Most later steps read config keys,
 * so they rely on the config having been loaded first.
 */
using Melvezo;
using DG.Tweening;
using LodeRunner;
using LodeRunner.Common;
using LodeRunner.Model;
using NPA;
using SilvervineServerEngine;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Lode Runner bootstrap
/// </summary>
public class LodeRunnerBootstrap : Bootstrap
{
	public override void BeginHook(){}

	public override void EndHook(){}

	public override void InitializeSystem()
	{
		Platform.Initialize();
		GameSystem.Initialize();
	}

	public override void InitializeEnvironment()
	{
		// Config has to be loaded first, because the logger, the runtime script setup and the
		// debug bindings all read config keys.
		LoadConfigAsset();
		ConfigureLogger();

		ConfigureRuntimeScript();
		ConfigureDebugEnvironment();
		ConfigureLibraries();

		Configure60Fps();
	}

	public override void InitializeAssemblyCatalog(AssemblyCatalog catalog)
	{
		catalog.Add<LodeRunner.StageScript>();
		catalog.Add<Melvezo.SSEProtocol>();
	}

	public override void InitializeSerializer(MessageSerializer serializer)
	{
	    base.InitializeSerializer(serializer);
	    // The serialize routine is looked up by name in the assembly catalog. If it is missing, an
	    // error is logged and the serializer keeps only the base setup.
	    var routineType = GameSystem.AssemblyCatalog.Find<SerializeRoutineBase>("LodeRunnerSerializeRoutine");
	    if (routineType == null)
	    {
	        UnityEngine.Debug.LogError("LodeRunnerBootstrap.InitializeSerializer(): Can't find LodeRunnerSerializeRoutine.");
	        return;
	    }
	    serializer.Parse(routineType);
	}

	public override void InitializeWatcher()
	{
		// Dev variables are registered, and then overwritten with config values, only when
		// UseDevVariable is on.
		if (GameSystem.IsConfigOn("UseDevVariable"))
		{
			GameSystem.Watcher.RegisterDevVariableGroups();
			GameSystem.Config.ApplyToDevVariable();
		}
	}

	public override void InitializeModule()
	{
		ConfigureInputModules();
		ConfigureDevModules();
		ConfigureNetworkModules();
		ConfigureViewModules();
		ConfigureLogicModules();
		ConfigurePersonalDevModules();
	}

	void ConfigureInputModules()
	{
		// DPCModule is registered only when no instance is registered yet, so there is never a
		// second one.
		if (GameSystem.FindModule<DPCModule>() == null)
			GameSystem.RegisterModule(new DPCModule(), ModulePriority.Default);

		GameSystem.RegisterModule(new SceneLoadModule(), ModulePriority.Default);

		// UnityEngine.Input은 IMGUI를 사용할 때 Event를 사용할 수 없으므로, Unity나 VirtualInputModule을 이용할 수 없다.
		InputModule inputModule = new InputModule();
        inputModule.RegisterKey(KeyCode.F1);
        inputModule.RegisterKey(KeyCode.F2);
        inputModule.RegisterKey(KeyCode.F3);
        inputModule.RegisterKey(KeyCode.F4);
        inputModule.RegisterKey(KeyCode.F5);
        inputModule.RegisterKey(KeyCode.F6);
        inputModule.RegisterKey(KeyCode.F7);
        inputModule.RegisterKey(KeyCode.F8);
        inputModule.RegisterKey(KeyCode.F9);
        inputModule.RegisterKey(KeyCode.F10);
        inputModule.RegisterKey(KeyCode.F11);
        inputModule.RegisterKey(KeyCode.F12);
        inputModule.RegisterKey(KeyCode.Z);
        inputModule.RegisterKey(KeyCode.X);
        inputModule.RegisterKey(KeyCode.T);
        inputModule.RegisterKey(KeyCode.Y);
        inputModule.RegisterKey(KeyCode.P);
        inputModule.RegisterKey(KeyCode.Space);
        inputModule.RegisterKey(KeyCode.F);
        inputModule.RegisterKey(KeyCode.LeftArrow);
        inputModule.RegisterKey(KeyCode.UpArrow);
		inputModule.RegisterKey(KeyCode.RightArrow);
		inputModule.RegisterKey(KeyCode.DownArrow);
        inputModule.RegisterKey(KeyCode.Break);
        inputModule.RegisterKey(KeyCode.Escape);
        inputModule.RegisterKey(KeyCode.LeftControl);
        // The input module gets Early priority, while every other module here uses Default.
        GameSystem.RegisterModule(inputModule, ModulePriority.Early);

		//StorageModule는 StorageLogOutput에 영향을 받으므로 LogOutput이 모두 등록된 다음에 RegisterModule한다.
		GameSystem.RegisterModule(new StorageModule<LodeRunner.Model.Storage>(), ModulePriority.Default);
		GameSystem.RegisterModule(new UserMapStorageModule(), ModulePriority.Default);
	}

	void ConfigureNetworkModules()
	{
		GameSystem.RegisterModule(new HttpModule(), ModulePriority.Default);
		GameSystem.RegisterModule(new DLCModule(), ModulePriority.Default);
		GameSystem.RegisterModule(new BundleModule(), ModulePriority.Default);

		var toyModule = new ToyModule();
		toyModule.SenderId = "YOUR_PUSH_SENDER_ID";
		toyModule.LoginType = NPLoginType.NPLOginTypeGameCenter;
		// Guest login is allowed only on iPhone builds. Push service is turned off when the Market
		// config is Samsung.
		toyModule.AllowGuest = Application.platform == RuntimePlatform.IPhonePlayer;
		toyModule.AllowPushService = !GameSystem.IsConfigCase("Market", "Samsung");
		GameSystem.RegisterModule(toyModule, ModulePriority.Default);
		// The locale comes from the stored language code and is set after the module is
		// registered.
		toyModule.SetLocale(Storage.GetLangCode());

		var sseModule = new SSEModule();
		// The SSE log level becomes Verbose or Info depending on config. Any other value keeps the
		// module's own default level.
		if (GameSystem.IsConfigCase("SilvervineLog", "Verbose"))
			sseModule.SseLogLevel = SilvervineServerEngine.LogLevel.Verbose;
		else if (GameSystem.IsConfigCase("SilvervineLog", "Info"))
			sseModule.SseLogLevel = SilvervineServerEngine.LogLevel.Info;
		GameSystem.RegisterModule(sseModule, ModulePriority.Default);
		GameSystem.RegisterModule(new ServerModule(), ModulePriority.Default);
		GameSystem.RegisterModule(new AnalyticsController(), ModulePriority.Default);
	}

	void ConfigureViewModules()
	{
		PlaygroundEx.Initialize();
		GameSystem.RegisterModule(new FpsModule(), ModulePriority.Default);
		GameSystem.RegisterModule(new UIController(), ModulePriority.Default);
		GameSystem.RegisterModule(new TransitionUIModule(), ModulePriority.Default);
		GameSystem.RegisterModule(new InputBlockModule(), ModulePriority.Default);
		GameSystem.RegisterModule(new LogPanelController(), ModulePriority.Default);
		GameSystem.RegisterModule(new WaitingUIModule(), ModulePriority.Default);
		GameSystem.RegisterModule(new NotificationUIModule(), ModulePriority.Default);
		GameSystem.RegisterModule(new GrayScaleEffector(), ModulePriority.Default);

		RegisterAdMobModule();
	}

	void RegisterAdMobModule()
	{
		GameSystem.RegisterModule
		(
			new AdMobModule()
			{
				BannerAdUnitId = "YOUR_BANNER_AD_UNIT_ID",
				InterstitialAdUnitId = "YOUR_INTERSTITIAL_AD_UNIT_ID",
				RewardBasedVideoUnitId = "YOUR_REWARDED_VIDEO_AD_UNIT_ID",
			},
		ModulePriority.Default);
	}

	void ConfigureLogicModules()
	{
		// LodeRunner.Model.DB의 로드에서 예외적인 경우 거의 완벽하게 복구될 방법이 없다.
		if (!DB.Initialize())
			throw new System.Exception("DB를 로드하는데 실패하였습니다.");

	    // The language is switched from the stored code before the app state and handler modules
	    // are registered.
	    LangCode langCode = EnumEx.Parse<LangCode>(Storage.LangCode, false);
	    I17N.ChangeLanguage(langCode);

		GameSystem.RegisterModule(new AppStateModule(), ModulePriority.Default);

		SpineEventResolver spineEventResolver = new SpineEventResolver();
		GameSystem.RegisterModule(spineEventResolver, ModulePriority.Default);

	    // GlobalHandlerModule is registered by type name and not by a constructed instance.
	    GameSystem.DynamicRegisterModule("GlobalHandlerModule", ModulePriority.Default);
	}

	void ConfigureDevModules()
	{
		GameSystem.RegisterModule(new BuiltInDevCommandModule(), ModulePriority.Default);

		// The GIF capture module is registered only when running in the editor.
		if (Application.isEditor)
			GameSystem.RegisterModule(new AniGifModule(), ModulePriority.Default);

		// The editor command client runs only in player builds that have both DebugMenu and
		// EnableEditorCommandClient on. It connects to BuildHostIP on port 54321, and an empty IP
		// skips it. The message log output is registered just before it.
		if (GameSystem.IsConfigOn("DebugMenu") && GameSystem.IsConfigOn("EnableEditorCommandClient", false) && !Application.isEditor)
		{
			string hostIP = GameSystem.Config["BuildHostIP"];
			if (hostIP.IsNullOrEmpty() == false)
			{
				MessageLogOutput.Register();
				EditorCommandClient server = new EditorCommandClient();
				GameSystem.RegisterModule(server, ModulePriority.Default);
				server.Open(hostIP, 54321);
			}  
		}

		GameSystem.RegisterModule(new DevEnvironmentModule(), ModulePriority.Default);
	}

	void ConfigurePersonalDevModules()
	{
		// Personal dev modules load only when PersonalDev is on and a BuildHost name is set.
		if (GameSystem.IsConfigOn("PersonalDev") == false)
			return;

		string name = GameSystem.Config["BuildHost"];
		if (name.IsNullOrEmpty())
			return;

		// Worked example: the host "seldanex-pc" becomes "Seldanex". The loader then looks for
		// "SeldanexDevModule" in the script assembly, and for "SeldanexRuntimeDevModule" in the
		// runtime DLL when that has been initialized.
		name = ToCodeName(name);

		Assembly assem = AssemblyCatalog.FindScriptAssembly();
		RegisterDevModule(assem, name + "DevModule");
		if (GameSystem.RuntimeAssembly.IsInitialized == true)
			RegisterDevModule(GameSystem.RuntimeAssembly.Dll, name + "RuntimeDevModule");
	}

	void RegisterDevModule(Assembly assem, string moduleName)
	{
		// A type that is missing, or that is not an IModule, is skipped without an error.
		// Activator needs a public parameterless constructor.
		Type devModuleType = assem.GetType(moduleName, false);
		if (devModuleType == null)
			return;

		IModule devModule = Activator.CreateInstance(devModuleType) as IModule;
		if (devModule == null)
			return;

		GameSystem.RegisterModule(devModule, ModulePriority.Default);
	}

	string ToCodeName(string str)
	{
		// The first run of ASCII letters, digits and underscores is kept, and a string with no
		// such run is kept whole. The result is then title-cased. For example "my_HOST.local"
		// gives "my_HOST" and then "My_host", and an empty string gives an empty string.
		var r = new System.Text.RegularExpressions.Regex(@"[a-zA-Z0-9_]+");
		var m = r.Match(str);

		if (m.Success == true)
			str = m.Value;

		if (str.Length < 1)
			return string.Empty;

		return char.ToUpper(str[0]) + str.ToLower().Substring(1);
	}

	void LoadConfigAsset()
	{
#		pragma warning disable
		DirectiveToConfig.Apply();
		
		Config config = GameSystem.Config;
		// Config layers load in order: built-in, build, CommonConfig, the variant asset named
		// "Variant" + Variant + "Config", and finally PersonalDevConfig. Each later load
		// overwrites keys from the earlier ones.
		config.LoadBuiltInConfig();
		config.LoadBuildConfig();

		ConfigAsset commonConfigAsset = Resources.Load<ConfigAsset>("CommonConfig");
		config.Load(commonConfigAsset, overwrite: true);

		string variant = config["Variant"];
		ConfigAsset variantConfigAsset = Resources.Load<ConfigAsset>("Variant" + variant + "Config");
		config.Load(variantConfigAsset, overwrite: true);

		// PersonalDev is checked after the variant config is loaded, so the variant can turn it
		// on.
		if (GameSystem.IsConfigOn("PersonalDev") == true)
		{
			ConfigAsset personalDevConfig = Resources.Load<ConfigAsset>("PersonalDevConfig");
			if (personalDevConfig != null)
				config.Load(personalDevConfig, overwrite: true);
			else
				UnityEngine.Debug.LogWarning("There exist No PersonalDevConfig.asset");
		}
#		pragma warning restore
	}

	void ConfigureLogger()
	{
		// 스토리지의 로그레벨에 영향을 받을 수 없으니 가장 먼저 등록
		StorageLogOutput.Register(50);

		UnityLogOutput.Register();

		if (GameSystem.IsConfigOn("EnableFileLog", false))
			FileLogOutput.Register(Path.Combine(Application.dataPath, "../Logs/Log.txt"));

		if (GameSystem.IsConfigOn("EnableSheetLog", false))
		{
			string placeholder = "https://script.google.com/macros/s/YOUR_SCRIPT_ID/exec";
			SheetLogOutput.Register(placeholder);
		}
	}	

	void ConfigureDebugEnvironment()
	{
		// Both key bindings and click bindings for dev commands are on only when DebugMenu is on.
		GameSystem.CommandManager.UseKeyBind = GameSystem.IsConfigOn("DebugMenu");
		GameSystem.CommandManager.UseClickBind = GameSystem.IsConfigOn("DebugMenu");
	}

	void ConfigureLibraries()
	{
		// DOTween is given room for 100 tweens and 40 sequences running at once.
		DOTween.Init()
			.SetCapacity(capacity: 100, maxSimultaneousSequences: 40);
	}

	void Configure60Fps()
	{
		// The frame rate is capped at 60 on every platform except WebGL.
		if (ApplicationEx.IsForWebGL == false)
			Application.targetFrameRate = 60;
	}

	void ConfigureRuntimeScript()
	{
		{
			// MinSourceModTime holds a DateTime in its binary long form. It is set on the runtime
			// assembly before Initialize is called, and a non-numeric value makes long.Parse
			// throw.
			string ticksStr = GameSystem.Config.Get("MinSourceModTime");
			if (ticksStr.IsNullOrEmpty() == false)
			{
				DateTime minSourceModTime = DateTime.FromBinary(long.Parse(ticksStr));
				GameSystem.RuntimeAssembly.MinSourceModTime = minSourceModTime;
			}
		}

		var setting = new LodeRunnerDllSetting();
		GameSystem.RuntimeAssembly.Initialize(setting);
	}

	string MakeId()
	{
		return SystemInfo.deviceName + "/" + SystemInfo.deviceUniqueIdentifier + " / " + DateTime.Now.ToFileTime().ToString().FromRight(10);
	}
}
