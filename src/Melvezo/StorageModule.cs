namespace Melvezo
{
	/// <summary>
	/// SaveAll walks every module managed by GameSystem, so only registered storage modules are
	/// saved.
	/// </summary>
	public abstract class StorageModule : Module
	{
		public class SaveCall : MessageBase { }

		public static void SaveAll()
		{
			for (int i = 0; i < GameSystem.ModuleManager.Modules.Count; ++i)
			{
				ModuleManager.ModuleInfo info = GameSystem.ModuleManager.Modules[i];
				var storage = info.Module as StorageModule;
				if (storage != null)
					storage.Save();
			}
		}

		public static void SaveAllNow()
		{
			for (int i = 0; i < GameSystem.ModuleManager.Modules.Count; ++i)
			{
				ModuleManager.ModuleInfo info = GameSystem.ModuleManager.Modules[i];
				var storage = info.Module as StorageModule;
				if (storage != null)
					storage.SaveNow();
			}
		}

		public abstract void Save();
		public abstract void SaveNow();
	}


	/// <summary>
	/// Batches save requests. Each Save call restarts the delay, so the write happens
	/// SaveLingerTime seconds after the last request.
	/// </summary>
	public class StorageModule<T> : StorageModule where T : LocalStorage, new()
	{
		public const float DEFAULT_SAVE_LINGER_TIME = 3.0f;
		// 저장 요청이 들어오고 바로 Save를 수행하지 않고, SaveLingerTime 기간 이후로
		// Save를 모아서 함. 저장 요청이 들어오는 시점을 기록해 둔다.
		private bool saveRequested = false;
		private float saveRequestTime = 0;

		// 저장 요청이 들어오고 바로 Save를 수행하지 않고, SaveLingerTime 기간 이후로
		// Save를 모아서 함.
		// 게임의 상황에 따라 이 값을 설정할 수 있다. (게임이 정상적으로 종료되지 않을 — 강제 종료 등 — 가능성이 있다면, 시간을 줄일 것)
		public float SaveLingerTime = DEFAULT_SAVE_LINGER_TIME;

		public T Storage { get; private set; } = new T();


		public StorageModule()
			: base()
		{
			// Defaults are set before Load, so the storage is never uninitialised even if it is
			// never registered.
			this.Storage.MakeDefault();
		}

		public override void OnRegistered()
		{
			if (this.Storage.Load() == false)
				this.Storage.MakeDefault();
		}

		public override void Update()
		{
			if (this.saveRequested)
			{
				// Example: a request at 10.0 s with a linger of 3.0 s is written on the first
				// Update after 13.0 s.
				if (this.saveRequestTime + this.SaveLingerTime < UnityEngine.Time.realtimeSinceStartup)
				{
					this.Storage.Save();
					this.saveRequested = false;
				}
			}
		}

		public override void OnUnregistering()
		{
			// Writes unconditionally, so a pending delayed save is not lost on removal.
			this.Storage.Save();
		}

		public override void Save()
		{
			this.saveRequested = true;
			this.saveRequestTime = UnityEngine.Time.realtimeSinceStartup;
		}

		public override void SaveNow()
		{
			this.Storage.Save();
			this.saveRequested = false;
		}


		// Save 메시지 핸들러
		[Handler]
		void Handler(SaveCall msg)
		{
			this.Save();
		}
	}
}
