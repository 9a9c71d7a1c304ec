namespace Melvezo {
	/// <summary>
	/// 한 번 초기화되고 Cleanup 후에는 다시 쓰지 않는 엔티티. A [Part] of this kind is nulled
	/// after cleanup and constructed fresh by the next injection.
	/// </summary>
	public abstract class DisposableEntity : EntityBase, IDisposableEntity {
		protected DisposableEntity() {
		}

		public void Initialize() {
			if(IsInitialized) {
				UnityEngine.Debug.LogError("DisposableEntity.Initialize(): Already initialized: " + GetType().FullName);
				return;
			}

			EntitySystem.Inject(this);

			// A false return leaves the entity uninjected and uninitialized.
			if(OnInitialize() == false) {
				OnCleanup();
				EntitySystem.Uninject(this);
				return;
			}

			EntitySystem.Register(this);
			IsInitialized = true;
		}

		protected abstract bool OnInitialize();
	}

	public abstract class DisposableEntity<T1> : EntityBase, IDisposableEntity<T1> {
		protected DisposableEntity() {
		}

		public void Initialize(T1 arg1) {
			if(IsInitialized) {
				UnityEngine.Debug.LogError("DisposableEntity.Initialize(): Already initialized: " + GetType().FullName);
				return;
			}

			EntitySystem.Inject(this);

			if(OnInitialize(arg1) == false) {
				OnCleanup();
				EntitySystem.Uninject(this);
				return;
			}

			EntitySystem.Register(this);
			IsInitialized = true;
		}

		protected abstract bool OnInitialize(T1 arg1);
	}
}
