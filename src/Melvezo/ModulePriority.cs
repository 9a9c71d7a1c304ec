namespace Melvezo {
	/// <summary>
	/// 모듈 등록 우선순위. ModuleManager는 낮은 값부터 Update/FixedUpdate를 호출합니다.
	/// Default is 3000, the same default the handlers and LateModule use.
	/// </summary>
	public enum ModulePriority {
		Early = 1000,
		Default = 3000,
		Late = 5000,
	}
}
