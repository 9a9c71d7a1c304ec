using System;

namespace Melvezo {
	//--------------------------------------------------------------------------------------------
	/// <summary>
	/// 엔티티의 기본 인터페이스. EntitySystem does not keep a list for it.
	/// </summary>
	public interface IEntityBase {
		bool IsInitialized { get; }
		void Cleanup();
	}

	/// <summary>
	/// 매 프레임 갱신되는 엔티티 (EntitySystem.UpdateInterface).
	/// </summary>
	public interface IEntityUpdate {
		void Update();
	}

	/// <summary>
	/// Setup으로 다시 초기화할 수 있는 엔티티들의 공통 표지.
	/// </summary>
	public interface IResettableEntityBase : IEntityBase {
	}

	public interface IResettableEntity : IResettableEntityBase {
		void Setup();
	}

	public interface IResettableEntity<T1> : IResettableEntityBase {
		void Setup(T1 arg1);
	}

	public interface IResettableEntity<T1, T2> : IResettableEntityBase {
		void Setup(T1 arg1, T2 arg2);
	}

	public interface IResettableEntity<T1, T2, T3> : IResettableEntityBase {
		void Setup(T1 arg1, T2 arg2, T3 arg3);
	}

	/// <summary>
	/// Initialize로 한 번 초기화되고 Cleanup 후에는 버려지는 엔티티들의 공통 표지.
	/// </summary>
	public interface IDisposableEntityBase : IEntityBase {
	}

	public interface IDisposableEntity : IDisposableEntityBase {
		void Initialize();
	}

	public interface IDisposableEntity<T1> : IDisposableEntityBase {
		void Initialize(T1 arg1);
	}

	//--------------------------------------------------------------------------------------------
	/// <summary>
	/// 엔티티 기반 클래스.
	/// Setup 흐름: BeginSetup (이전 상태 정리, 주입) => 각자의 초기화 => EndSetup (등록, 초기화 완료).
	/// A failed setup calls RevokeSetup instead of EndSetup. Cleanup undoes a completed setup and
	/// does nothing on an entity that is not initialized.
	/// </summary>
	public abstract class EntityBase : IEntityBase {
		protected EntityBase() {
		}

		public bool IsInitialized { get; protected set; }

		/// <summary>
		/// Called every frame by EntitySystem.Update&lt;T&gt; or by a Pulser while initialized.
		/// </summary>
		public virtual void Update() {
		}

		/// <summary>
		/// OnCleanup runs while the entity is still registered and injected.
		/// </summary>
		public virtual void Cleanup() {
			if(!IsInitialized) {
				return;
			}

			OnCleanup();
			EntitySystem.Unregister(this);
			EntitySystem.Uninject(this);
			IsInitialized = false;
		}

		protected virtual void OnCleanup() {
		}

		//---------------------------------------------------------------------------------------
		protected virtual void BeginSetup() {
			Cleanup();
			EntitySystem.Inject(this);
		}

		protected virtual void EndSetup() {
			EntitySystem.Register(this);
			IsInitialized = true;
		}

		/// <summary>
		/// BeginSetup 이후 실패했을 때 EndSetup 대신 호출합니다. The entity is left uninjected and
		/// uninitialized.
		/// </summary>
		protected virtual void RevokeSetup() {
			OnCleanup();
			EntitySystem.Uninject(this);
		}

		/// <summary>
		/// Initialize는 Setup과 같은 흐름입니다 (한 번만 초기화되는 엔티티용).
		/// </summary>
		protected void BeginInitialize() {
			BeginSetup();
		}

		protected void EndInitialize() {
			EndSetup();
		}
	}

	//--------------------------------------------------------------------------------------------
	/// <summary>
	/// EntitySystem이 이 타입을 다루는 방식. Read from the type itself only, not from base classes.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class EntitySheetAttribute : Attribute {
		public bool UseInjection = true;
		public bool UseDispatcher = true;
	}

	/// <summary>
	/// EntitySystem 목록 설정. ListingAsTypes: 자신의 타입 외에 이 타입들의 목록에도 올립니다.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class EntityListingAttribute : Attribute {
		public bool UseListing = true;
		public Type[] ListingAsTypes = new Type[0];

		public EntityListingAttribute() {
		}

		public EntityListingAttribute(params Type[] listingAsTypes) {
			ListingAsTypes = listingAsTypes ?? new Type[0];
		}
	}

	public static class EntityBaseExtMethod {
		public static void SafeCleanup(this EntityBase entity) {
			if(entity != null) {
				entity.Cleanup();
			}
		}
	}
}
