/*
 * Direction attributes for message classes: ToClient marks a class as server-to-client only, and
 * BiDir marks it for both directions.
 */
using System;

namespace SSE
{
	[System.AttributeUsage(AttributeTargets.Class)]
	public class ToClient : Melvezo.SSEMessageAttribute
	{
		public ToClient() : base(Melvezo.MessageDirection.ToClient)
		{
		}
	}

	[System.AttributeUsage(AttributeTargets.Class)]
	public class BiDir : Melvezo.SSEMessageAttribute
	{
		public BiDir() : base(Melvezo.MessageDirection.Both)
		{
		}
	}
}
