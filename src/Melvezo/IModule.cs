namespace Melvezo {
	/// <summary>
	/// ModuleManager가 매 프레임 호출하는 모듈 인터페이스.
	/// </summary>
	public interface IModule {
		void Update();
		void FixedUpdate();
		void LastUpdate();
		void OnRegistered();
		void OnUnregistering();
	}

	/// <summary>
	/// LateUpdate가 필요한 모듈. 낮은 LateUpdatePriority가 먼저 호출됩니다.
	/// </summary>
	public interface ILateUpdate {
		int LateUpdatePriority { get; }
		void LateUpdate();
	}
}
