/*
 * Subclasses get a Filter field plus Dispatcher and Queue, taken from Cord.Current when
 * CordAwareDispatch is true, else from GameSystem.
 */
using System.Collections.Generic;

namespace Melvezo
{
	public class MessageCore
	{
		public object Filter = null;

		protected static Dispatcher Dispatcher
		{
			// The option is read on each access, so changing it affects later calls.
			get { return FrameworkOption.CordAwareDispatch == true ? Cord.Current.GetDispatcher() : GameSystem.Dispatcher; }
		}

		protected static MessageBridgeQueue Queue
		{
			get { return FrameworkOption.CordAwareDispatch == true ? Cord.Current.GetQueue() : GameSystem.Queue; }
		}
	}
}
