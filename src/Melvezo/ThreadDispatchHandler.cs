/*
 * Wraps an Action<T> for the Thread scheme: Handle only passes this wrapper and the message to
 * GameSystem.DispatcherThreadPool and returns false, and the pool later calls the explicit
 * IDispatcherThreadHandler.Handle, which runs the delegate with the message cast to T.
 */
using Melvezo;
using System;

namespace Melvezo {
	public class ThreadDispatchHandler<T> : DispatchHandlerBase, IDispatcherThreadHandler where T : MessageCore {
		private Action<T> handler;

		
		public ThreadDispatchHandler() {
		}


		public override bool Handle(object msg) {
			GameSystem.DispatcherThreadPool.Handle(this, msg);
			return false;
		}


		public override string Dump() {
			return handler.Method.DumpString() + " / " + Desc.Priority + " / " + Desc.Scheme;
		}


		protected override bool SetHandler(object handler_) {
			handler = handler_ as Action<T>;
			return handler != null;
		}


		protected override bool CompareHandler(object handler_) {
			return handler.Equals(handler_);
		}


		void IDispatcherThreadHandler.Handle(object msg) {
			handler(msg as T);
		}
	}
}
