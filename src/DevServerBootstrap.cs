/*
 * Prepares a development server: InitializeEnvironment loads layered configuration and then sets
 * up log outputs, and InitializeModule registers input, network and logic modules in that order.
 * Several steps read config values (UseFileLog, Version), so they depend on LoadConfigAsset having
 * run first. The hook methods and several Configure methods are empty and do nothing.
 */
using System;
using UnityEngine;
using Melvezo;

public class DevServerBootstrap : Bootstrap
{
	public DevServerBootstrap() : base() { }
	public override void BeginHook() { }
	public override void EndHook() { }


	public override void InitializeSystem()
	{
		GameSystem.Initialize();
	}
	public override void InitializeEnvironment()
	{
		// Config must be loaded before ConfigureLogger, which reads UseFileLog from it.
		LoadConfigAsset();
		ConfigureLogger();
		ConfigureDebugEnvironment();
	}
	public override void InitializeAssemblyCatalog(AssemblyCatalog catalog) { }
	public override void InitializeWatcher()
	{
		GameSystem.Watcher.RegisterDevVariableGroups();
		GameSystem.Config.ApplyToDevVariable();
	}
	public override void InitializeModule()
	{
		ConfigureInputModules();
		ConfigureNetworkModules();
		ConfigureViewModules();
		ConfigureLogicModules();
		ConfigureDevModules();
		ConfigurePersonalDevModules();
	}
	private void ConfigureInputModules()
	{
		// DPCModule is added only when none is registered yet, so a second registration is
		// avoided.
		if (GameSystem.FindModule<DPCModule>() == null)
		{
			GameSystem.RegisterModule(new DPCModule());
		}

		// [ Function Keys ]
		var inputModule = new InputModule();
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
		// [ Domestic Keyboard: Left-hand side of the keyboard ]
		inputModule.RegisterKey(KeyCode.Z);
		inputModule.RegisterKey(KeyCode.X);
		inputModule.RegisterKey(KeyCode.T);
		inputModule.RegisterKey(KeyCode.Y);
		inputModule.RegisterKey(KeyCode.P);
		inputModule.RegisterKey(KeyCode.Space);
		inputModule.RegisterKey(KeyCode.F);
		// [ Direction Keys ]
		inputModule.RegisterKey(KeyCode.LeftArrow);
		inputModule.RegisterKey(KeyCode.UpArrow);
		inputModule.RegisterKey(KeyCode.RightArrow);
		inputModule.RegisterKey(KeyCode.DownArrow);
		inputModule.RegisterKey(KeyCode.Break);
		inputModule.RegisterKey(KeyCode.Escape);
		inputModule.RegisterKey(KeyCode.LeftControl);
		// The input module is registered only after all keys are added, and with
		// ModulePriority.Early instead of the default priority the other modules get.
		GameSystem.RegisterModule(inputModule, ModulePriority.Early);
	}

	private void ConfigureNetworkModules()
	{
		GameSystem.RegisterModule(new HttpModule());
		GameSystem.RegisterModule(new DLCModule());
		GameSystem.RegisterModule(new BundleModule());
		// The chat module reads Version from config and builds its UserId with MakeId at
		// registration time.
		GameSystem.RegisterModule(new PhotonChatModule()
		{
			AppId = "YOUR_PHOTON_CHAT_APP_ID",
			Version = GameSystem.Config["Version"],
			UserId = MakeId()
		});
	}

	private void ConfigureViewModules()
	{
	}

	private void ConfigureLogicModules()
	{
		// If the DB fails to load, this throws before ProtoServerModule is registered, so module
		// setup stops here.
		if(!LodeRunner.Model.DB.Initialize())
		{
			throw new System.Exception("DB를 로드하는데 실패하였습니다.");
		}
		GameSystem.RegisterModule(new ProtoServerModule());
	}

	private void ConfigureDevModules()
	{
	}
	private void ConfigurePersonalDevModules()
	{
	}

	private string ToCodeName(string str)
	{
		// An empty string returns empty; otherwise the first character is upper-cased and the rest
		// lower-cased, e.g. "hELLO" becomes "Hello".
		if (str.Length < 1)
			return String.Empty;
		return Char.ToUpper(str[0]) +
				str.ToLower().Substring(1);
	}

	private void LoadConfigAsset()
	{
		var config = GameSystem.Config;

		// Sources are loaded in a fixed order: build config, the common asset, the optional
		// personal asset, then the Server.conf file. Only the file load passes true as the second
		// argument.
		config.LoadBuildConfig();
		var assetConfig = Resources.Load<ConfigAsset>("ServerCommonConfig");
		config.Load(assetConfig, false);
		var personalConfig = Resources.Load<ConfigAsset>("ServerPersonalDevConfig");
		// The personal asset is optional and is skipped when Resources.Load finds nothing.
		if (personalConfig != null) config.Load(personalConfig, false);
		config.LoadFileConfig("Server.conf", true);
	}

	private void ConfigureLogger()
	{
		StorageLogOutput.Register(50);
		UnityLogOutput.Register();
		// Console output is added only when running headless.
		if (ApplicationEx.IsHeadless)
		{
			ConsoleLogOutput.Register();
		}


		if (GameSystem.IsConfigOn("UseFileLog"))
		{
			// Application.dataPath is the project's Assets folder in the editor, so
			// "../Logs/Log.txt" lands in the project's Logs folder. In a player build the file
			// goes one level above the data folder.
			string logPath = Application.isEditor ? "../Logs/Log.txt" : "../Log.txt";
			FileLogOutput.Register(UnityPath.PlatformCombine(Application.dataPath, logPath));
		}
	}

	private void ConfigureDebugEnvironment()
	{
	}

	private string MakeId()
	{
		// The id joins device name and unique identifier with "/", then appends " / " and
		// FromRight(10) of the current file time.
		return SystemInfo.deviceName + "/" + SystemInfo.deviceUniqueIdentifier + " / " + DateTime.Now.ToFileTime().ToString().FromRight(10);
	}
}
