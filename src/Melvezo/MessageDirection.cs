using System;

namespace Melvezo {
	/// <summary>
	/// 프로토콜 메시지가 오가는 방향. Tested as a bit mask, so Both matches either way.
	/// ServerToClient/ClientToServer are the same values as ToClient/ToServer.
	/// </summary>
	[Flags]
	public enum MessageDirection {
		None = 0,
		ToClient = 1,
		ToServer = 2,
		Both = ToClient | ToServer,
		ServerToClient = ToClient,
		ClientToServer = ToServer,
	}

	/// <summary>
	/// 요청 메시지 필드가 직렬화되는 방향 ([Request], [Reply], [RequestReply]).
	/// </summary>
	[Flags]
	public enum RequestDirection {
		None = 0,
		Request = 1,
		Reply = 2,
		Both = Request | Reply,
	}

	/// <summary>
	/// ChannelRequestBase.Flag의 상위 비트. The lower 28 bits hold the match id.
	/// </summary>
	[Flags]
	public enum RequestFlag : uint {
		None = 0,
		Reply = 0x10000000,
		Success = 0x20000000,
		ChannelClosed = 0x40000000,
	}
}
