/*
 * Runs a worker thread that owns its own dispatcher, message bridge, channels, catalogs, modules
 * and chore scheduler, and pumps them in a loop until a StopCall arrives. The thread stores its
 * Cord in a named thread-local slot, so the static helpers act on whichever Cord the calling
 * thread belongs to. When a thread has no Cord, they fall back to GameSystem's shared instances.
 * Other threads reach a Cord only by enqueuing messages, requests or replies into its Queue, found
 * directly or by id through GameSystem.CordPack. CordManageModule lets modules be added and
 * removed on the Cord's own thread by message.
 */
using System;
using System.Threading;
using UnityEngine;

namespace Melvezo
{
	public class Cord
	{
		/// <summary>
		/// One named slot is shared by every thread; each thread sees its own value, which Main
		/// sets to its Cord.
		/// </summary>
		private static LocalDataStoreSlot		slot				=	Thread.GetNamedDataSlot(DATASLOT_NAME);
		private const string					DATASLOT_NAME		=	"Cord";	
		private Thread							thread				=	null;
		private AutoResetEvent					queuedEvent			=	null;

		/// <summary>
		/// Set only by the StopCall handler on the Cord's own thread. Main checks it right after
		/// Bridge.Update has delivered queued messages.
		/// </summary>
		private bool							stopCommanded		=	false;

		/// <summary>
		/// Used only while Polling: below zero means no sleep between loop passes, and zero or more
		/// is the sleep in milliseconds.
		/// </summary>
		public	int								SleepInterval		=	-1;
		public	Dispatcher						Dispatcher			=	new Dispatcher();
		public	MessageBridge					Bridge				=	new MessageBridge();
		/// <summary>
		/// Comes from Bridge, so it is assigned only after Bridge.Initialize in the constructor.
		/// </summary>
		public	MessageBridgeQueue				Queue;			// <- Bridge.
		public	ChannelMaster					ChannelMaster		=	new ChannelMaster();
		public	TypeCatalog						TypeCatalog			=	new TypeCatalog();
		public	PartCatalog						PartCatalog			=	new PartCatalog();
		public	ModuleManager					ModuleManager		=	new ModuleManager();
		public	ChoreScheduler					ChoreScheduler		=	new ChoreScheduler();



		/// <summary>
		/// Protected, so a Cord is made through a subclass. The thread is built but not started;
		/// Run starts it.
		/// </summary>
		protected Cord()
		{
			Dispatcher.Initialize();

			Bridge.Initialize(this);
			Queue				=	Bridge.Queue;
			
			ChannelMaster.Initialize();
			TypeCatalog.Initialize(Dispatcher);
			PartCatalog.Initialize(this);

			ModuleManager.UseProfiler	=	false;
			ChoreScheduler.Initialize();

			Polling				=	true;

			thread				=	new Thread(Main);
			thread.Name			=	DATASLOT_NAME;
			// Background, so a running Cord does not keep the process alive on exit.
			thread.IsBackground	=	true;
		}


		public static Cord Current
		{
			get
			{
				// Null on any thread whose slot has not been set by a Cord's Main.
				return	Thread.GetData(slot) as Cord;
			}
		}


		public int Id
		{
			get
			{
				// ManagedThreadId is valid before the thread starts, so Run can register the Cord
				// by Id first.
				return	thread.ManagedThreadId;
			}
		}
		public string Name
		{
			get; private set;
		}
		public ThreadPriority Priority
		{
			get
			{
				return	thread.Priority;
			}
			set
			{
				thread.Priority			=	value;
			}
		}
		public bool Polling
		{
			get; protected set;
		}
		public bool IsRunning
		{
			get
			{
				// True from the moment a stop is commanded, so Stop and Run treat a stopping Cord
				// as no longer running even while its thread finishes.
				return	thread.IsAlive && !stopCommanded;
			}
		}
		


		/// <summary>
		/// If Current is null, GetDispatcher falls back to GameSystem.Dispatcher. The other three
		/// helpers do the same.
		/// </summary>
		public static Dispatcher GetCurrentDispatcher()
		{
			return	Current.GetDispatcher();
		}

		public static MessageBridge GetCurrentBridge()
		{
			return	Current.GetBridge();
		}
		public static MessageBridgeQueue GetCurrentQueue()
		{
			return	Current.GetQueue();
		}
		public static ChannelMaster GetCurrentChannelMaster()
		{
			return	Current.GetChannelMaster();
		}


		public static bool Dispatch(MessageBase msg, object filter = null)
		{
			return	GetCurrentDispatcher().Dispatch(msg, filter);
		}
		/// <summary>
		/// Queues into the calling thread's own Cord, so the message is handled on a later
		/// Bridge.Update rather than now.
		/// </summary>
		public static void EnqueueDispatch(MessageBase msg, object filter = null)
		{
			GetCurrentQueue().EnqueueDispatch(null, msg, filter);
		}

		public static void DispatchTo(Cord cord, MessageBase msg, object filter = null)
		{
			cord.GetQueue().EnqueueDispatch(null, msg, filter);
		}
		public static void DispatchTo(int cordId, MessageBase msg, object filter = null)
		{
			Cord		cord;
			if (!GameSystem.CordPack.TryGet(cordId, out cord))
			{
				Debug.LogError("CordPack.QueueTo(): No such Id: " + cordId);
				return;
			}

			DispatchTo(cord, msg, filter);
		}


		public static bool Request<T>(T req, Action<T> replyHandler, object filter = null) where T : RequestBase
		{
			return	GetCurrentDispatcher().Request<T>(req, replyHandler, filter);
		}
		public static bool Request(RequestBase req, object replyAs, object filter = null)
		{
			return	GetCurrentDispatcher().Request(req, replyAs, filter);
		}
		public static void EnqueueRequest(RequestBase req, object replyAs, object filter = null)
		{
			GetCurrentQueue().EnqueueRequest(null, req, replyAs, filter);
		}


		/// <summary>
		/// The reply handler is registered on the caller's dispatcher, and the request goes into
		/// the target Cord's queue with no replyAs.
		/// </summary>
		public static void RequestTo<T>(Cord cord, T req, Action<T> replyHandler, object filter = null) where T : RequestBase
		{
			if (replyHandler != null)
				GetCurrentDispatcher().RegisterHandler<T>(replyHandler, req, HandlerPriority.Default, DispatchDirection.Reply, true);

			cord.Queue.EnqueueRequest(null, req, null, filter);
		}
		public static void RequestTo<T>(int cordId, T req, Action<T> replyHandler, object filter = null) where T : RequestBase
		{
			Cord		cord;
			if (!GameSystem.CordPack.TryGet(cordId, out cord))
			{
				Debug.LogError("CordPack.RequestTo(): No such Id: " + cordId);
				return;
			}

			RequestTo(cord, req, replyHandler, filter);
		}
		public static void RequestTo(Cord cord, RequestBase req, object replyAs, object filter = null)
		{
			cord.Queue.EnqueueRequest(null, req, replyAs, filter);
		}
		public static void RequestTo(int cordId, RequestBase req, object replyAs, object filter = null)
		{
			Cord		cord;
			if (!GameSystem.CordPack.TryGet(cordId, out cord))
			{
				Debug.LogError("CordPack.RequestTo(): No such Id: " + cordId);
				return;
			}

			RequestTo(cord, req, replyAs, filter);
		}


		public static bool Reply(RequestBase req)
		{
			return	GetCurrentDispatcher().Reply(req);
		}
		public static void EnqueueReply(RequestBase req)
		{
			GetCurrentQueue().EnqueueReply(null, req);
		}

		public static void ReplyTo(Cord cord, RequestBase req)
		{
			cord.Queue.EnqueueReply(null, req);
		}
		public static void ReplyTo(int cordId, RequestBase req)
		{
			Cord		cord;
			if (!GameSystem.CordPack.TryGet(cordId, out cord))
			{
				Debug.LogError("CordPack.ReplyTo(): No such Id: " + cordId);
				return;
			}

			ReplyTo(cord, req);
		}
		


		public class StopCall : MessageBase
		{
		}


		/// <summary>
		/// Name must be set before Register, because CordPack indexes Cords by name. On a duplicate
		/// name, Register fails and the thread is not started.
		/// </summary>
		public bool Run(string name = null)
		{
			if (IsRunning)
			{
				Debug.LogError("Cord.Run(): Already Running: " + GetType().FullName + " / " + Id + " / " + Name);
				return	false;
			}

			Name			=	name;
			if (!GameSystem.CordPack.Register(this))
				return	false;

			thread.Start();
			return	true;
		}

		/// <summary>
		/// Asynchronous: the StopCall is queued, and this returns before the thread has left its
		/// loop.
		/// </summary>
		public bool Stop()
		{
			if (!IsRunning)
			{
				Debug.LogError("Cord.Stop(): It is already stopping: " + GetType().FullName + " / " + Id + " / " + Name);
				return	false;
			}

			Queue.EnqueueDispatch(null, new StopCall());
			return	true;
		}

		/// <summary>
		/// Runs on the calling thread: Thread.Abort, then teardown with the abort flag, then
		/// removal from CordPack. It skips the module unregistration that Main performs on a normal
		/// stop.
		/// </summary>
		public bool Abort()
		{
			if (!IsRunning)
			{
				Debug.LogError("CordPack.Stop(): It is already stopping: " + GetType().FullName + " / " + Id + " / " + Name);
				return	false;
			}

			thread.Abort();
			Cleanup(true);
			GameSystem.CordPack.Unregister(this);
			return	true;
		}

		/// <summary>
		/// Registration injects first and registers handlers last; UnregisterObject undoes the
		/// steps in the reverse order.
		/// </summary>
		public void RegisterObject(object obj, object overrideFilter = null)
		{
			TypeCatalog.Inject(obj);
			PartCatalog.Inject(obj);
			Dispatcher.RegisterMethods(obj, overrideFilter);
		}

		public void UnregisterObject(object obj, object overrideFilter = null)
		{
			Dispatcher.UnregisterMethods(obj, overrideFilter);
			PartCatalog.Uninject(obj);
			TypeCatalog.Uninject(obj);
		}

		public void RegisterModule(IModule module, ModulePriority priority = ModulePriority.Default)
		{
			RegisterModule(module, (int)priority);
		}
		public void RegisterModule(IModule module, int priority)
		{
			TypeCatalog.Register(module, null);
			TypeCatalog.Inject(module);
			Dispatcher.RegisterMethods(module);
			ModuleManager.Add(module, priority);
		}
		public bool UnregisterModule(IModule module)
		{
			// A module that ModuleManager does not hold is left untouched, and the call returns
			// false.
			if (!ModuleManager.Remove(module))
				return	false;

			Dispatcher.UnregisterMethods(module);
			TypeCatalog.Uninject(module);
			TypeCatalog.Unregister(module, null);

			return	true;
		}
		public bool UnregisterModule<T>() where T : class, IModule
		{
			T		module	=	FindModule<T>();
			if (module == null)
				return	false;

			return	UnregisterModule(module);
		}


		public TModule FindModule<TModule>() where TModule : class, IModule
		{
			return	ModuleManager.Find<TModule>();
		}



		protected virtual void OnInitialize()
		{
		}

		protected virtual void OnCleanup()
		{
		}

		protected virtual void Update()
		{
		}


		// handlers
		[Handler]
		void Handler(StopCall	msg)
		{
			stopCommanded		=	true;
		}


		private void Main()
		{
			// Must come first: CordManageModule reads Cord.Current in OnRegistered, and the static
			// helpers need the slot from here on.
			AllocateTls();

			RegisterModule(new CordManageModule());

			OnInitialize();
			// Registered after OnInitialize, so the StopCall handler on this Cord becomes active
			// only once subclass setup is done.
			Dispatcher.RegisterMethods(this);

			while (true)
			{
				Bridge.Update();

				// Checked right after the bridge delivers queued messages, so a StopCall skips the
				// rest of that pass.
				if (stopCommanded)
					break;
				
				ChannelMaster.Update();
				ModuleManager.Update();
				ChoreScheduler.Service();
				Update();

				if (Polling)
				{
					if (SleepInterval >= 0)
						Thread.Sleep(SleepInterval);
				}
				else
				{
					// Without polling, the loop blocks here until something is queued.
					WaitMessage();
				}
			}

			// Removed from CordPack first, so id or name lookups stop finding it before its parts
			// are torn down.
			GameSystem.CordPack.Unregister(this);
			UnregisterAllModules();
			Dispatcher.UnregisterMethods(this);
			Cleanup();
			ReleaseTls();
		}
		
		private void WaitMessage()
		{
			if (queuedEvent == null)
			{
				// Created signalled, so the first wait returns at once and the loop runs one more
				// pass before truly blocking.
				queuedEvent			=	new AutoResetEvent(true);
				Queue.SetQueueEvent(queuedEvent);
			}

			Queue.WaitQueueEvent(-1);
		}

		private void AllocateTls()
		{
			Thread.SetData(slot, this);
		}

		private void ReleaseTls()
		{
			Thread.SetData(slot, null);
		}

		private void ReleaseQueuedEvent()
		{
			if (queuedEvent != null)
			{
				Queue.SetQueueEvent(null);
				queuedEvent.Close();
				queuedEvent				=	null;
			}
		}

		private void UnregisterAllModules()
		{
			// Goes from the end, so each removal leaves the entries not yet visited where they
			// are.
			for (int i = ModuleManager.Modules.Count - 1; 0 <= i; --i)
				UnregisterModule(ModuleManager.Modules[i].Module);
		}


		/// <summary>
		/// Subclass cleanup runs first, while the scheduler, modules and bridge still exist.
		/// </summary>
		private void Cleanup(bool abort = false)
		{
			OnCleanup();

			ChoreScheduler.Cleanup();
			ModuleManager.Cleanup(abort);
			PartCatalog.Cleanup();
			TypeCatalog.Cleanup();
			ChannelMaster.Cleanup();
			
			Bridge.Cleanup();

			Dispatcher.Cleanup();
			ReleaseQueuedEvent();
		}
	}
	
	public static class CordExtMethod
	{
		/// <summary>
		/// Each method maps a null Cord, as from Cord.Current off a Cord thread, to GameSystem's
		/// matching shared instance.
		/// </summary>
		public static Dispatcher GetDispatcher(this Cord cord) { return cord != null ? cord.Dispatcher : GameSystem.Dispatcher; }
		public static MessageBridgeQueue GetQueue(this Cord cord) { return cord != null ? cord.Queue : GameSystem.Queue; }
		public static MessageBridge GetBridge(this Cord cord) { return cord != null ? cord.Bridge : GameSystem.Bridge; }
		public static ChoreScheduler GetChoreScheduler(this Cord cord) { return cord != null ? cord.ChoreScheduler : GameSystem.ChoreScheduler; }
		public static ModuleManager GetModuleManager(this Cord cord) { return cord != null ? cord.ModuleManager : GameSystem.ModuleManager; }
		public static ChannelMaster GetChannelMaster(this Cord cord) { return cord != null ? cord.ChannelMaster : GameSystem.ChannelMaster; }
	}


	/// <summary>
	/// Runs inside every Cord, so module add and remove requests from other threads are carried out
	/// on the Cord's own thread.
	/// </summary>
	public class CordManageModule : Module
	{
		private Cord			curCord;



		public CordManageModule()
		{
		}



		public override void OnRegistered()
		{
			curCord			=	Cord.Current;
		}


		// handlers
		[Handler]
		void Handler(RegisterModuleCall call)
		{
			curCord.RegisterModule(call.Module, call.Priority);
		}

		[Handler]
		void Handler(UnregisterModuleCall call)
		{
			// An explicit Module wins; otherwise the module is looked up by ModuleType.
			IModule		module		=	call.Module ?? curCord.ModuleManager.Find(call.ModuleType);
			curCord.UnregisterModule(module);
		}


		public class RegisterModuleCall : MessageBase
		{
			public IModule			Module;
			public int				Priority		=	3000;
		}

		public class UnregisterModuleCall : MessageBase
		{
			public IModule			Module;
			public Type				ModuleType;
		}
	}
}
