/*
 * Wraps a Func<T, bool> so the dispatcher can call it untyped; Handle passes the message cast to
 * T, which is null for other types, and returns the delegate's own result.
 */
using Melvezo;
using System;

namespace Melvezo {
	public class ChainDispatchHandler<T> : DispatchHandlerBase where T : MessageCore {
		private Func<T, bool> handler;

		
		public ChainDispatchHandler() {
		}


		public override bool Handle(object msg) {
			return handler(msg as T);
		}


		public override string Dump() {
			return handler.Method.DumpString() + " / " + Desc.Priority;
		}


		protected override bool SetHandler(object handler_) {
			handler = handler_ as Func<T, bool>;
			return handler != null;
		}


		protected override bool CompareHandler(object handler_) {
			return handler.Equals(handler_);
		}
	}
}
