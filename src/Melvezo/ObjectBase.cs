/*
 * Boots and runs the framework from one MonoBehaviour, and gives all other code a single static
 * hub for its services. InitialExecution's Awake finds and creates the bootstrap, then calls its
 * setup hooks in a fixed order, runs IFirstAwake objects and dispatches Awaked. After that it
 * forwards Unity lifecycle callbacks to GameSystem as messages or update calls, and on quit tears
 * modules and services down. GameSystem holds the shared service instances, pairs Initialize with
 * Cleanup, and wires objects and modules into the type catalog, injectors and dispatcher. Every
 * unregister undoes its register in the reverse order.
 */
using UnityEngine;
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Reflection;
using Object = UnityEngine.Object;
using System.Linq;
using Newtonsoft.Json;

namespace Melvezo {
	//--------------------------------------------------------------------------------------------
	/// <summary>
	/// 게임 엔진 초기화
	/// </summary>
	[AddComponentMenu("Melvezo/InitialExecution")]
	[RequireComponent(typeof(LastExecution))]
	public class InitialExecution : MonoBehaviour {
		/// <summary>
		/// Left empty, a class named from the product name is used instead; see
		/// InitializeBootstrap.
		/// </summary>
		public string BootstrapName;
		public bool PrintBootTime = true;

		/// <summary>
		/// Called after the bootstrap's system setup, when not null.
		/// </summary>
		public static Action EditorSystemInitHook;
		/// <summary>
		/// Called on quit after modules and entities are cleaned up and before GameSystem.Cleanup,
		/// when not null.
		/// </summary>
		public static Action EditorSystemCleanHook;

		//---------------------------------------------------------------------------------------
		public class Awaked : MessageBase { }
		/// <summary>
		/// Dispatched from Start, so handlers see it after Awaked.
		/// </summary>
		public class Started : MessageBase { }
		public class Destroying : MessageBase { }
		/// <summary>
		/// Carries the flag Unity passes to OnApplicationPause.
		/// </summary>
		public class Paused : MessageBase { public bool Pause; }
		public class Focused : MessageBase { public bool Focus; }
		public class Quitting : MessageBase { }

		//---------------------------------------------------------------------------------------
		#region Play Life-Cycle
		void Awake() {
			// Taken before any setup step, so the logged boot time covers every step below.
			awakingTime = TimeEx.RealtimeSinceStartup;

			// A failed step stops Awake here, so later steps do not run and Awaked is not
			// dispatched.
			if(!InitializeExecution()) {
				return;
			}

			if(!InitializeBootstrap()) {
				return;
			}

			// The catalog and serializer are set up before IFirstAwake objects run, and the
			// bootstrap's module setup comes after them.
			InitializeSystem();
			InitializeEnvironment();
			InitializeAssemblyCatalog();
			InitializeMessageSerializer();
			InitializeWatcher();
			InitializeFirstAwake();
			InitializeModule();

			GameSystem.Dispatch(new Awaked());
			if(PrintBootTime) {
				Debug.Log($"{nameof(InitialExecution)}.{nameof(Awake)}(): {Platform.Backend}, {TimeEx.RealtimeSinceStartup - awakingTime:F3}s Elapsed");
			}
		}

		void Start() {
			GameSystem.Dispatch(new Started());
		}

		void FixedUpdate() {
			// Only the module fixed update is called here; EndFixedUpdate, LastUpdate, LateUpdate,
			// EndFrame and OnDisplaying are not called from this class.
			GameSystem.BeginFixedUpdate();
		}

		void Update() {
			GameSystem.Update();
		}

		void OnDestroy() {
			GameSystem.Dispatch(new Destroying());
		}

		void OnApplicationPause(bool pause) {
			GameSystem.Dispatch(new Paused { Pause = pause });
		}

		void OnApplicationFocus(bool focus) {
			GameSystem.Dispatch(new Focused { Focus = focus });
		}

		void OnApplicationQuit() {
			// Quitting is dispatched while modules are still registered so they can handle it, and
			// only then are modules and services torn down.
			bootstrap.EndHook();
			GameSystem.Dispatch(new Quitting());
			GameSystem.UnregisterAllModules();
			EntitySystem.Cleanup(debug: true);
			if(EditorSystemCleanHook != null) {
				EditorSystemCleanHook();
			}
			GameSystem.Cleanup();
		}
		#endregion


		#region Initialization
		bool InitializeExecution() {
			LastExecution lastExec = GetComponent<LastExecution>();
			// RequireComponent normally adds LastExecution, so this guards the case where it is
			// still missing.
			if(lastExec == null) {
				Debug.LogError($"{nameof(InitialExecution)}.{nameof(InitializeExecution)}(): There is No LastExecution");
				return false;
			}
			lastExec.InitialAwakeTime = Time.realtimeSinceStartup;
			return true;
		}

		bool InitializeBootstrap() {
			string bootstrapName = BootstrapName;
			if(bootstrapName.IsNullOrEmpty()) {
				// Spaces are removed from the product name; e.g. "My Game" gives
				// "MyGameBootstrap".
				string productNameNoSpace = Application.productName.Replace(" ", string.Empty);
				bootstrapName = $"{productNameNoSpace}Bootstrap";
			}
			// The type is looked up by this exact name in the script assembly, so a namespaced
			// bootstrap needs its full name in BootstrapName.
			var bootstrapType = AssemblyCatalog.FindScriptAssembly().GetType(bootstrapName);
			if(bootstrapType == null) {
				Debug.LogError($"{nameof(InitialExecution)}.{nameof(InitializeBootstrap)}(): No such Bootstrap class: {bootstrapName}");
				return false;
			}

			// Activator needs a public parameterless constructor, and the as-cast yields null when
			// the type does not implement IBootstrap.
			bootstrap = Activator.CreateInstance(bootstrapType) as IBootstrap;
			if(bootstrap == null) {
				Debug.LogError($"{nameof(InitialExecution)}.{nameof(InitializeBootstrap)}(): Failed to create: {bootstrapType.Name}");
				return false;
			}

			// BeginHook runs before every other bootstrap call; EndHook is its pair on quit.
			bootstrap.BeginHook();
			return true;
		}

		void InitializeSystem() {
			bootstrap.InitializeSystem();
			// Gives non-MonoBehaviour code a component to start coroutines on; Cleanup sets it
			// back to null.
			GameSystem.CoroutineProcessor = this;
			if(EditorSystemInitHook != null) {
				EditorSystemInitHook();
			}
		}

		void InitializeEnvironment() {
			bootstrap.InitializeEnvironment();
		}

		void InitializeAssemblyCatalog() {
			// The bootstrap adds its own entries first; the framework base types are added after
			// it and the catalog is built last from the script assembly.
			bootstrap.InitializeAssemblyCatalog(GameSystem.AssemblyCatalog);
			GameSystem.AssemblyCatalog.Add<IBootstrap>();
			GameSystem.AssemblyCatalog.Add<IModule>();
			GameSystem.AssemblyCatalog.Add<EntityBase>();
			GameSystem.AssemblyCatalog.Add<SerializeRoutineBase>();
			GameSystem.AssemblyCatalog.AddAttribute<DevVariableGroupAttribute>();
			GameSystem.AssemblyCatalog.Build(AssemblyCatalog.FindScriptAssembly());
		}

		void InitializeMessageSerializer() {
			bootstrap.InitializeSerializer(GameSystem.MessageSerializer);
		}

		void InitializeWatcher() {
			bootstrap.InitializeWatcher();
		}

		void InitializeFirstAwake() {
			var monoBehaviours = FindObjectsOfType(typeof(MonoBehaviour));
			var firstAwakes = monoBehaviours.SelectCastable<IFirstAwake>().ToList();
			// Ascending order, so lower priorities run first; e.g. 10, -5 and 0 run as -5, 0, 10.
			firstAwakes.Sort((a, b) => a.FirstAwakePriority - b.FirstAwakePriority);
			for(int i = 0; i < firstAwakes.Count; i++) {
				firstAwakes[i].FirstAwake();
			}
		}

		void InitializeModule() {
			bootstrap.InitializeModule();
		}
		#endregion

		//---------------------------------------------------------------------------------------
		#region Local data
		float awakingTime;
		/// <summary>
		/// Stays null if bootstrap creation failed.
		/// </summary>
		IBootstrap bootstrap;
		#endregion
	}

	//--------------------------------------------------------------------------------------------
	public class FrameworkOption {
		/// <summary>
		/// Static switch that defaults to off; nothing in these files reads it.
		/// </summary>
		public static bool CordAwareDispatch = false;
	}

	//--------------------------------------------------------------------------------------------
	/// <summary>
	/// 게임 엔진을 중앙통제합니다.
	/// </summary>
	public class GameSystem {
		//------------------------------------------------------------------------------------
		#region Singleton members
		public static Config Config = new Config();
		/// <summary>
		/// Every service below is created when GameSystem is first touched, but most need
		/// Initialize before use.
		/// </summary>
		public static Pool Pool = new Pool();
		public static SyncPool SyncPool = new SyncPool();
		public static IdKeyGenerator KeyGen = new IdKeyGenerator(0L);
		public static SharedExecution SharedExecution = new SharedExecution();
		public static CordPack CordPack = new CordPack();
		public static DelayedMessageQueue DelayedMessageQueue = new DelayedMessageQueue();
		public static Dispatcher Dispatcher = new Dispatcher();
		public static DispatcherThreadPool DispatcherThreadPool = new DispatcherThreadPool();
		public static MessageBridge Bridge = new MessageBridge();
		/// <summary>
		/// Null until Initialize copies Bridge.Queue, so the Enqueue methods require Initialize
		/// first.
		/// </summary>
		public static MessageBridgeQueue Queue;
		public static MessageSerializer MessageSerializer = new MessageSerializer();
		public static PacketPool PacketPool = new PacketPool(0);
		public static ChannelMaster ChannelMaster = new ChannelMaster();
		public static AssemblyCatalog AssemblyCatalog = new AssemblyCatalog();
		public static TypeCatalog TypeCatalog = new TypeCatalog();
		public static PartCatalog PartCatalog = new PartCatalog();
		public static ModuleManager ModuleManager = new ModuleManager();
		public static ChoreScheduler ChoreScheduler = new ChoreScheduler();
		public static RuntimeAssembly RuntimeAssembly = new RuntimeAssembly();
		public static Logger Logger = new Logger();
		public static Watcher Watcher = new Watcher();
		public static DevCommandManager CommandManager = new DevCommandManager();
		#endregion

		//------------------------------------------------------------------------------------
		#region System members
		public static bool IsInitialized { get; private set; }

		public static bool Initialize() {
			// A second call returns false and changes nothing, so repeated calls are harmless.
			if(IsInitialized) {
				return false;
			}

			SharedExecution.Initialize();
			CordPack.Initialize();

			Dispatcher.Initialize();
			DispatcherThreadPool.Initialize();
			Bridge.Initialize(null);
			Queue = Bridge.Queue;
			MessageSerializer.Initialize();
			ChannelMaster.Initialize();

			// Runs after Dispatcher.Initialize because the catalog is given the dispatcher.
			TypeCatalog.Initialize(Dispatcher);
			PartCatalog.Initialize(null);

			ModuleManager.UseProfiler = true;
			ChoreScheduler.Initialize();
			Logger.Initialize();
			Watcher.Initialize();
			CommandManager.Initialize();

			IsInitialized = true;
			return true;
		}

		/// <summary>
		/// Teardown runs roughly in reverse of Initialize, with modules unregistered first while
		/// the services they use still exist. It also clears pools, config and catalogs that
		/// Initialize does not set up.
		/// </summary>
		public static void Cleanup() {
			if(!IsInitialized) {
				return;
			}

			UnregisterAllModules();
			MaterialEx.Cleanup();
			PrefabPool.Cleanup();
			CommandManager.Cleanup();
			Watcher.Cleanup();
			Logger.Cleanup();
			RuntimeAssembly.Cleanup();
			ChoreScheduler.Cleanup();
			CoroutineProcessor = null;
			ModuleManager.Cleanup(false);
			PartCatalog.Cleanup();
			TypeCatalog.Cleanup();
			AssemblyCatalog.Clear();
			ChannelMaster.Cleanup();
			PacketPool.Clear();
			MessageSerializer.Cleanup();
			Bridge.Cleanup();
			DispatcherThreadPool.Cleanup(Application.isEditor ? 100 : 0);
			Dispatcher.Cleanup();
			DelayedMessageQueue.Clear();
			CordPack.Cleanup(100, false);
			SharedExecution.Cleanup(0.2f);
			SyncPool.Clear();
			Pool.Clear();
			Config.Clear();

			// Clearing the flag lets Initialize run again afterwards.
			IsInitialized = false;
		}
		#endregion

		//------------------------------------------------------------------------------------
		#region Routine members
		public static bool IsConfigOn(string key) { return Config.GetBool(key, false); }
		public static bool IsConfigOn(string key, bool defaultValue) { return Config.GetBool(key, defaultValue); }
		/// <summary>
		/// Plain string comparison, so a missing key matches only if the indexer returns the same
		/// value passed in.
		/// </summary>
		public static bool IsConfigCase(string key, string value) { return Config[key] == value; }

		//---------------------------------------------------------------------------------------
		public static void RegisterObject(object obj, object overrideFilter = null) {
			// Fields are injected before handlers are registered, so a handler never runs on an
			// object whose injected members are still empty.
			TypeCatalog.Inject(obj);
			AssetInjector.Inject(obj);
			PrefabPool.Inject(obj);
			PartCatalog.Inject(obj);
			Dispatcher.RegisterMethods(obj, overrideFilter);
		}

		public static void UnregisterObject(object obj, object overrideFilter = null) {
			// Handlers are removed first, so no message reaches the object while its fields are
			// being cleared.
			Dispatcher.UnregisterMethods(obj, overrideFilter);
			PartCatalog.Uninject(obj);
			PrefabPool.Uninject(obj);
			AssetInjector.Uninject(obj);
			TypeCatalog.Uninject(obj);
		}

		//---------------------------------------------------------------------------------------
		public static void RegisterModule(IModule module, ModulePriority priority = ModulePriority.Default) {
			RegisterModule(module, (int)priority);
		}

		public static void RegisterModule(IModule module, int priority) {
			// Registering in TypeCatalog lets DynRef<T> and TypeCatalog.Find<T> resolve this
			// module by type.
			TypeCatalog.Register(module, null);
			TypeCatalog.Inject(module);
			AssetInjector.Inject((object)module);
			PrefabPool.Inject(module);
			PartCatalog.Inject(module);
			Dispatcher.RegisterMethods((object)module, null);
			CommandManager.RegisterMethods(module); 
			// The module joins the update loop only after all its wiring is done.
			ModuleManager.Add(module, priority);
		}

		public static bool UnregisterModule(IModule module) {
			// Returns false without touching anything when ModuleManager does not hold the module.
			if(!ModuleManager.Remove(module)) {
				return false;
			}
			CommandManager.UnregisterMethods(module);
			Dispatcher.UnregisterMethods((object)module, null);
			PartCatalog.Uninject(module);
			PrefabPool.Uninject(module);
			AssetInjector.Uninject((object)module);
			TypeCatalog.Uninject(module);
			TypeCatalog.Unregister(module, null);
			return true;
		}

		public static bool UnregisterModule<T>() where T : class, IModule {
			T module = FindModule<T>();
			if(module == null) {
				return false;
			}
			return UnregisterModule(module);
		}

		public static void UnregisterAllModules() {
			// Iterates backward because each UnregisterModule removes its entry; e.g. with three
			// modules, indices 2, 1 and 0 stay valid as the list shrinks.
			for(int i = ModuleManager.Modules.Count - 1; 0 <= i; i--) {
				UnregisterModule(ModuleManager.Modules[i].Module);
			}
		}

		//---------------------------------------------------------------------------------------
		public static TModule FindModule<TModule>() where TModule : class, IModule {
			return ModuleManager.Find<TModule>();
		}

		public static IModule FindModule(string moduleTypeName) {
			return ModuleManager.Find(moduleTypeName);
		}

		public static TDomain FindDomain<TDomain>() where TDomain : Domain {
			// A domain is reached through its wrapping DomainModule; null when no such module is
			// registered.
			var domModule = ModuleManager.Find<DomainModule<TDomain>>();
			if(domModule == null) {
				return null;
			}
			return domModule.Domain;
		}

		public static TModule RequireModule<TModule>() where TModule : class, IModule {
			var module = ModuleManager.Find<TModule>();
			if(module == null) {
				// Only logs the error; callers still get null back.
				Debug.LogError($"{nameof(GameSystem)}.RequieModule(): Fail to Acquire: {typeof(TModule).Name}");
			}
			return module;
		}

		//---------------------------------------------------------------------------------------
		public static IModule DynamicRegisterModule(string name, ModulePriority priority = ModulePriority.Default) {
			return DynamicRegisterModule<IModule>(name, priority);
		}

		public static T DynamicRegisterModule<T>(string name, ModulePriority priority = ModulePriority.Default) where T : class, IModule {
			T module = null;
			// In the editor the runtime assembly catalog is tried first, and AssemblyCatalog is
			// used when it yields nothing.
			if(Application.isEditor) {
				module = GameSystem.RuntimeAssembly.Catalog.Create<T>(name);
			}
			if(module == null) {
				module = GameSystem.AssemblyCatalog.Create<T>(name);
			}
			if(module == null) {
				Debug.LogError($"{nameof(GameSystem)}.{nameof(DynamicRegisterModule)}(): Can't find the module: {typeof(T).Name} / {name}");
				return null;
			}
			GameSystem.RegisterModule(module, (int)priority);
			return module;
		}

		public static bool DynamicUnregisterModule(string moduleTypeName) {
			var module = ModuleManager.Find(moduleTypeName);
			if(module == null) {
				Debug.LogError($"{nameof(GameSystem)}.{nameof(DynamicUnregisterModule)}(): Can't find the module: {moduleTypeName}");
				return false;
			}
			// The result of UnregisterModule is not checked; true means the module was found.
			UnregisterModule(module);
			return true;
		}

		//---------------------------------------------------------------------------------------
		public static bool Dispatch(MessageBase msg, object filter = null) {
			return Dispatcher.Dispatch(msg, filter);
		}

		public static bool Query(QueryBase query, object filter = null) {
			return Dispatcher.Query(query, filter);
		}

		public static bool Request<T>(T req, Action<T> replyHandler, object filter = null) where T : RequestBase {
			return Dispatcher.Request(req, replyHandler, filter);
		}

		public static bool Request(RequestBase req, object replyAs, object filter = null) {
			return Dispatcher.Request(req, replyAs, filter);
		}

		public static bool Reply(RequestBase req) {
			return Dispatcher.Reply(req);
		}

		public static void DelayedDispatch(float delay, MessageBase msg, object filter = null) {
			// Queued messages are sent from Update through DelayedMessageQueue.DispatchAll.
			GameSystem.DelayedMessageQueue.EnqueueDispatch(delay, msg, filter);
		}

		public static void DelayedRequest<T>(float delay, T req, Action<T> replyHandler, object filter = null) where T : RequestBase {
			GameSystem.DelayedMessageQueue.EnqueueRequestWithHandler(delay, req, replyHandler, filter);
		}

		public static void DelayedRequest(float delay, RequestBase req, object replyAs, object filter = null) {
			GameSystem.DelayedMessageQueue.EnqueueRequest(delay, req, replyAs, filter);
		}

		public static void DelayedReply(float delay, RequestBase req) {
			GameSystem.DelayedMessageQueue.EnqueueReply(delay, req);
		}

		public static void DelayedDispatchAt(float targetTime, MessageBase msg, object filter = null) {
			GameSystem.DelayedMessageQueue.EnqueueDispatchAt(targetTime, msg, filter);
		}

		public static void DelayedRequestAt<T>(float targetTime, T req, Action<T> replyHandler, object filter = null) where T : RequestBase {
			GameSystem.DelayedMessageQueue.EnqueueRequestWithHandlerAt(targetTime, req, replyHandler, filter);
		}

		public static void DelayedRequestAt(float targetTime, RequestBase req, object replyAs, object filter = null) {
			GameSystem.DelayedMessageQueue.EnqueueRequestAt(targetTime, req, replyAs, filter);
		}

		public static void DelayedReplyAt(float targetTime, RequestBase req) {
			GameSystem.DelayedMessageQueue.EnqueueReplyAt(targetTime, req);
		}

		//---------------------------------------------------------------------------------------
		public static void EnqueueDispatch(MessageBase msg, object filter = null) {
			// The null first argument is passed to the bridge queue together with the message.
			Queue.EnqueueDispatch(null, msg, filter);
		}

		public static void EnqueueRequest(RequestBase req, object replyAs, object filter = null) {
			Queue.EnqueueRequest(null, req, replyAs, filter);
		}

		public static void EnqueueReply(RequestBase reply) {
			Queue.EnqueueReply(null, reply);
		}

		//---------------------------------------------------------------------------------------
		public static void Update() {
			// Channels, the bridge and delayed messages are processed before modules update, so
			// modules see this frame's messages in the same Update.
			ChannelMaster.Update();
			Bridge.Update();
			DelayedMessageQueue.DispatchAll(Dispatcher);
			ChoreScheduler.PreUpdate();
			ModuleManager.Update();
		}

		public static void BeginFixedUpdate() {
			ModuleManager.FixedUpdate();
		}

		public static void EndFixedUpdate() {
			ChoreScheduler.FixedUpdate();
		}

		public static void LastUpdate() {
			ModuleManager.LastUpdate();
			ChoreScheduler.Update();
		}

		public static void LateUpdate() {
			ModuleManager.LateUpdate();
			Watcher.Update();
		}

		public static void EndFrame() {
			ChoreScheduler.EndFrame();
		}

		public static void OnDisplaying() {
			ChoreScheduler.OnDisplaying();
		}
		#endregion

		//------------------------------------------------------------------------------------
		public static MonoBehaviour CoroutineProcessor = null;
	}
}
