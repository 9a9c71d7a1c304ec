namespace Melvezo {
	/// <summary>
	/// 부팅 시 씬에 있던 MonoBehaviour 중 모듈 등록 전에 한 번 호출받을 객체.
	/// 낮은 FirstAwakePriority가 먼저 호출됩니다.
	/// </summary>
	public interface IFirstAwake {
		int FirstAwakePriority { get; }
		void FirstAwake();
	}
}
