using System;

namespace Melvezo {
	/// <summary>
	/// A connection that carries packets. ChannelMaster keeps the registered ones by Id and calls
	/// Update on those with UpdateRequired; Received is raised from Update for each packet.
	/// </summary>
	public interface IChannel {
		string Id { get; }
		bool IsConnected { get; }
		bool UpdateRequired { get; }

		void Update();
		bool Send(Packet packet);
		void Close(bool gracefully = true);

		Action<Packet> Received { get; set; }
	}
}
