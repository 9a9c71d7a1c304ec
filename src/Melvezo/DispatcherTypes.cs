using System;

namespace Melvezo {
	//--------------------------------------------------------------------------------------------
	/// <summary>
	/// 핸들러 우선순위. 낮은 값이 먼저 호출됩니다 (HandlerDesc clamps to 0..10000).
	/// </summary>
	public enum HandlerPriority {
		Early = 1000,
		Default = 3000,
		Late = 5000,
	}

	//--------------------------------------------------------------------------------------------
	/// <summary>
	/// 핸들러가 받는 디스패치 방향. Tested as a bit mask against the direction of a dispatch, so
	/// Both receives plain dispatches, requests and replies. Must fit in 3 bits (HandlerDesc).
	/// </summary>
	[Flags]
	public enum DispatchDirection {
		None = 0,
		Request = 1,
		Reply = 2,
		Both = Request | Reply,
	}

	//--------------------------------------------------------------------------------------------
	/// <summary>
	/// Chore 핸들러(IEnumerator를 반환하는 핸들러)의 실행 방식. Must fit in 3 bits (HandlerDesc).
	/// Single: 실행 중이면 새 메시지를 무시. SingleReboot: 실행 중인 chore를 취소하고 다시 시작.
	/// Multiple: 메시지마다 새 chore. Managed: 핸들러 해제 시 실행 중인 chore를 취소.
	/// Thread: Action 핸들러를 DispatcherThreadPool의 작업 스레드에서 실행.
	/// </summary>
	public enum ChoreScheme {
		MultipleManaged = 0,
		Multiple,
		Single,
		SingleManaged,
		SingleReboot,
		SingleRebootManaged,
		Thread,
	}

	//--------------------------------------------------------------------------------------------
	/// <summary>
	/// [Handler]/[Part]/프로토콜 필터에 쓰는 표지 값. This: 핸들러를 가진 객체 자신이 필터,
	/// Override: 등록할 때 주어지는 필터로 대체.
	/// </summary>
	public enum Filter {
		This = 1,
		Override = 2,
	}

	//--------------------------------------------------------------------------------------------
	/// <summary>
	/// 메시지 타입 하나의 핸들러 묶음 (HandlerGroup&lt;T&gt;).
	/// </summary>
	public interface IHandlerGroup {
		Type Type { get; }
		int Count { get; }

		bool Handle(MessageCore msg, DispatchDirection direction);
		bool Register(object handler, object filter, HandlerDesc desc);
		bool IsRegistered(object handler, object filter, HandlerDesc desc);
		bool IsChoreHandler(object handler, object filter, HandlerDesc desc);
		bool Unregister(object handler, object filter, HandlerDesc desc);
		bool UnregisterAllByFilter(object filter);

		void Dump();
		void Dump(object filter);
	}
}
