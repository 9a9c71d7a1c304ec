namespace Melvezo {
	/// <summary>
	/// FSM.Setup에서 시작 상태로 한 번 전달됩니다 (BeginState 이전).
	/// </summary>
	public class Initializing : Singleton<Initializing> { }

	/// <summary>
	/// 상태에 들어갈 때 새 상태로 전달됩니다.
	/// </summary>
	public class BeginState : Singleton<BeginState> { }

	/// <summary>
	/// FSM.Update마다 현재 상태로 전달됩니다. A handler returning IEnumerator runs as the state's
	/// coroutine instead.
	/// </summary>
	public class Updating : Singleton<Updating> { }

	/// <summary>
	/// 상태를 떠날 때 이전 상태로 전달됩니다.
	/// </summary>
	public class EndState : Singleton<EndState> { }
}
