/*
 * Wraps an Action<T> for synchronous dispatch; Handle calls it with the message cast to T, null
 * for other types, and returns false because an Action gives no result.
 */
using Melvezo;
using System;

namespace Melvezo {
	public class DispatchHandler<T> : DispatchHandlerBase where T : MessageCore {
		private Action<T> handler;


		public DispatchHandler() {
		}

		
		public override bool Handle(object msg) {
			handler(msg as T);
			return false;
		}


		public override string Dump() {
			return handler.Method.DumpString() + " / " + Desc.Priority;
		}


		protected override bool SetHandler(object handler_) {
			handler = handler_ as Action<T>;
			return handler != null;
		}


		protected override bool CompareHandler(object handler_) {
			return handler.Equals(handler_);
		}
	}
}
