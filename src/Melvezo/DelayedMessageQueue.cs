/*
 * Holds messages, requests and replies until a target time on TimeEx.RealtimeSinceStartup, then
 * hands them to a Dispatcher. Each Enqueue method fills a pooled DispatchArguments record and
 * inserts it into a PriorityQueue keyed by that time; the plain variants add a delay to the
 * current time, the At variants take an absolute time. DispatchAll sends records from the front of
 * the queue, stopping at the first that is not yet due, and returns each sent record to the pool.
 * Cancel removes every queued record that carries a given message.
 */
using System;
using System.Collections.Generic;

namespace Melvezo
{
	public class DelayedMessageQueue {
		public DelayedMessageQueue() {
			matchPredicate = MessageMatch;
		}


		/// <summary>
		/// One deferred call; Direction selects the Dispatcher method DispatchAll uses, and for
		/// requests a non-null ReplyHandler selects RequestWithHandler over Request with ReplyAs.
		/// </summary>
		private class DispatchArguments {
			public float TargetTime;
			public MessageCore Message;
			public object Filter;
			public object ReplyHandler;
			public object ReplyAs;
			public DispatchDirection Direction;

			public DispatchArguments() {
			}
			

			/// <summary>
			/// Drops references before the record goes back to the pool so a pooled record holds no
			/// message; TargetTime is left as is because every Enqueue overwrites it.
			/// </summary>
			public void Reset() {
				Message = null;
				Filter = null;
				ReplyHandler = null;
				ReplyAs = null;
				Direction = DispatchDirection.None;
			}
		}


		/// <summary>
		/// Created once in the constructor so Cancel allocates no delegate; MessageMatch reads
		/// matchTarget, which Cancel sets only while its removal loop runs.
		/// </summary>
		private Predicate<KeyValuePair<float, DispatchArguments>> matchPredicate;
		private MessageCore matchTarget;
		private PriorityQueue<float, DispatchArguments> queue = new PriorityQueue<float, DispatchArguments>();


		public void EnqueueDispatch(float delay, MessageBase msg, object filter = null) {
			var item = GameSystem.Pool.Spawn<DispatchArguments>();
			// Example: at 10.0 seconds with delay 2.5 the record becomes due at 12.5.
			item.TargetTime = TimeEx.RealtimeSinceStartup + delay;
			item.Message = msg;
			item.Filter = filter;
			item.Direction = DispatchDirection.Both;

			queue.Enqueue(item.TargetTime, item);
		}


		public void EnqueueRequestWithHandler(float delay, RequestBase req, object replyHandler, object filter = null) {
			var item = GameSystem.Pool.Spawn<DispatchArguments>();
			item.TargetTime = TimeEx.RealtimeSinceStartup + delay;
			item.Message = req;
			item.Filter = filter;
			item.ReplyHandler = replyHandler;
			item.Direction = DispatchDirection.Request;

			queue.Enqueue(item.TargetTime, item);
		}


		public void EnqueueRequest(float delay, RequestBase req, object replyAs, object filter = null) {
			var item = GameSystem.Pool.Spawn<DispatchArguments>();
			item.TargetTime = TimeEx.RealtimeSinceStartup + delay;
			item.Message = req;
			item.ReplyAs = replyAs;
			item.Filter = filter;
			item.Direction = DispatchDirection.Request;

			queue.Enqueue(item.TargetTime, item);
		}


		public void EnqueueReply(float delay, RequestBase req) {
			var item = GameSystem.Pool.Spawn<DispatchArguments>();
			item.TargetTime = TimeEx.RealtimeSinceStartup + delay;
			item.Message = req;
			item.Direction = DispatchDirection.Reply;

			queue.Enqueue(item.TargetTime, item);
		}


		public void EnqueueDispatchAt(float targetTime, MessageBase msg, object filter = null) {
			var item = GameSystem.Pool.Spawn<DispatchArguments>();
			item.TargetTime = targetTime;
			item.Message = msg;
			item.Filter = filter;
			item.Direction = DispatchDirection.Both;

			queue.Enqueue(item.TargetTime, item);
		}


		public void EnqueueRequestWithHandlerAt(float targetTime, RequestBase req, object replyHandler, object filter = null) {
			var item = GameSystem.Pool.Spawn<DispatchArguments>();
			item.TargetTime = targetTime;
			item.Message = req;
			item.Filter = filter;
			item.ReplyHandler = replyHandler;
			item.Direction = DispatchDirection.Request;

			queue.Enqueue(item.TargetTime, item);
		}


		public void EnqueueRequestAt(float targetTime, RequestBase req, object replyAs, object filter = null) {
			var item = GameSystem.Pool.Spawn<DispatchArguments>();
			item.TargetTime = targetTime;
			item.Message = req;
			item.Filter = filter;
			item.ReplyAs = replyAs;
			item.Direction = DispatchDirection.Request;

			queue.Enqueue(item.TargetTime, item);
		}


		public void EnqueueReplyAt(float targetTime, RequestBase req) {
			var item = GameSystem.Pool.Spawn<DispatchArguments>();
			item.TargetTime = targetTime;
			item.Message = req;
			item.Direction = DispatchDirection.Reply;

			queue.Enqueue(item.TargetTime, item);
		}


		public void Cancel(MessageCore msg) {
			matchTarget = msg;
			// Each Remove call takes out one match, so looping until it returns false drops every
			// record holding the same message.
			while (queue.Remove(matchPredicate)) { }
			matchTarget = null;
		}


		public void DispatchAll(Dispatcher dispatcher) {
			// Time is read once, so every record in this pass is compared against the same
			// instant.
			float now = TimeEx.RealtimeSinceStartup;
			while (queue.Count > 0) {
				var item = queue.PeekValue();
				// Example: with now 12.5, records due at 12.0 and 12.5 are sent and one due at
				// 13.0 ends the loop, staying queued for a later call.
				if (now >= item.TargetTime) {
					switch (item.Direction) {
						case DispatchDirection.Request:
						if (item.ReplyHandler != null) {
							dispatcher.RequestWithHandler(item.Message as RequestBase, item.ReplyHandler, item.Filter);
						}
						else {
							dispatcher.Request(item.Message as RequestBase, item.ReplyAs, item.Filter);
						}
						break;

						case DispatchDirection.Reply:
						dispatcher.Reply(item.Message as RequestBase);
						break;

						case DispatchDirection.Both:
						dispatcher.Dispatch(item.Message as MessageBase, item.Filter);
						break;
					}
					queue.Dequeue();
					item.Reset();
					GameSystem.Pool.Despawn(item);
				}
				else {
					break;
				}
			}
		}


		public void Clear() {
			queue.Clear();
		}


		/// <summary>
		/// Compares the queued message with matchTarget using ==.
		/// </summary>
		private bool MessageMatch(KeyValuePair<float, DispatchArguments> item) {
			return item.Value.Message == matchTarget;
		}
	}
}
