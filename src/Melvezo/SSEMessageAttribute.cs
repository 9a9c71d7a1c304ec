using System;

namespace Melvezo {
	/// <summary>
	/// Base of the attributes that mark a server message class with the direction it may travel
	/// (SSE.ToServer, SSE.ToClient, SSE.BiDir).
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class SSEMessageAttribute : Attribute {
		public MessageDirection Direction { get; private set; }

		public SSEMessageAttribute(MessageDirection direction) {
			Direction = direction;
		}
	}
}
