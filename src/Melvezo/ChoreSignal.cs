/*
 * Defines the signals a chore can wait on. Each subclass hooks some outside event and calls
 * Trigger, which sets IsTriggered and hands the signal to the scheduler so its waiting chores
 * resume. Cancel also triggers the signal, with IsCanceled set, so waiters resume instead of
 * hanging. A Trigger that arrives after a cancel is ignored. Subclasses set IsSharable or
 * SyncRequired to choose whether the scheduler cancels them once no waiters are left, and whether
 * waiters are resumed through the locked path.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;


namespace Melvezo
{
	public abstract class ChoreSignal
	{
		protected ChoreSignal()
		{
		}

		public bool IsTriggered { get; private set; }
		public bool IsCanceled { get; private set; }
		public bool SyncRequired { get; protected set; }
		public bool IsSharable { get; protected set; }

		public static List<ChoreSignal> Container()
		{
			return new List<ChoreSignal>();
		}

		public static List<ChoreSignalReply<T>> ReplyContainer<T>() where T : RequestBase
		{
			return new List<ChoreSignalReply<T>>();
		}

		/// <summary>
		/// Cancel also wakes waiters, so a chore resumed by this signal should check IsCanceled
		/// before using its payload.
		/// </summary>
		public virtual void Cancel()
		{
			IsTriggered = true;
			IsCanceled = true;
			GameSystem.ChoreScheduler.Trigger(this);
		}

		/// <summary>
		/// Clears both flags so the same signal object can be waited on again.
		/// </summary>
		public void Reset()
		{
			IsTriggered = false;
			IsCanceled = false;
		}

		protected void Trigger()
		{
			// After Cancel, later events from the hooked source do not resume anything.
			if (IsCanceled)
				return;

			IsTriggered = true;
			GameSystem.ChoreScheduler.Trigger(this);
		}
	}

	// Signal on message
	public class ChoreSignalMessage<T> : ChoreSignal
	{
		public T Message;

		object filter;
		HandlerDesc desc;
		Dispatcher dispatcher;

		public ChoreSignalMessage() : this(null, HandlerPriority.Default) { }
		public ChoreSignalMessage(object filter) : this(filter, HandlerPriority.Default) { }
		public ChoreSignalMessage(object filter, HandlerPriority priority) : this(filter, (int)priority) { }
		public ChoreSignalMessage(object filter_, int priority_)
		{
			filter = filter_;
			// The handler is registered once at construction, on the dispatcher current at that
			// moment, and Cancel unregisters it from the same dispatcher.
			desc = HandlerDesc.From(priority_, ChoreScheme.MultipleManaged, DispatchDirection.Both, true);
			dispatcher = Cord.GetCurrentDispatcher();
			dispatcher.RegisterHandler<T>(Handler, filter, desc);
		}

		public override void Cancel()
		{
			dispatcher.UnregisterHandler<T>(Handler, filter, desc);
			base.Cancel();
		}

		private void Handler(T msg)
		{
			Message = msg;
			Trigger();
		}
	}

	public class ChoreSignalMessages<T1, T2> : ChoreSignal
	{
		public T1 Message1;
		public T2 Message2;

		object filter1;
		object filter2;
		Dispatcher dispatcher;

		public ChoreSignalMessages() : this(null, null) { }
		public ChoreSignalMessages(object filter1_, object filter2_)
		{
			filter1 = filter1_;
			filter2 = filter2_;
			dispatcher = Cord.GetCurrentDispatcher();
			dispatcher.RegisterHandler<T1>(Handler1, filter1, HandlerPriority.Default, DispatchDirection.Both, true);
			dispatcher.RegisterHandler<T2>(Handler2, filter2, HandlerPriority.Default, DispatchDirection.Both, true);
		}

		public override void Cancel()
		{
			dispatcher.UnregisterHandler<T1>(Handler1, filter1, HandlerPriority.Default, DispatchDirection.Both);
			dispatcher.UnregisterHandler<T2>(Handler2, filter2, HandlerPriority.Default, DispatchDirection.Both);
			base.Cancel();
		}

		/// <summary>
		/// The first of the two messages to arrive wins: the other handler is unregistered, so only
		/// one of Message1 and Message2 is set.
		/// </summary>
		private void Handler1(T1 msg)
		{
			dispatcher.UnregisterHandler<T2>(Handler2, filter2, HandlerPriority.Default, DispatchDirection.Both);
			Message1 = msg;
			Trigger();
		}

		private void Handler2(T2 msg)
		{
			dispatcher.UnregisterHandler<T1>(Handler1, filter1, HandlerPriority.Default, DispatchDirection.Both);
			Message2 = msg;
			Trigger();
		}
	}

	public class ChoreSignalMessages<T1, T2, T3> : ChoreSignal
	{
		public T1 Message1;
		public T2 Message2;
		public T3 Message3;

		object filter1;
		object filter2;
		object filter3;
		Dispatcher dispatcher;

		public ChoreSignalMessages() : this(null, null, null) { }
		public ChoreSignalMessages(object filter1_, object filter2_, object filter3_)
		{
			filter1 = filter1_;
			filter2 = filter2_;
			filter3 = filter3_;
			dispatcher = Cord.GetCurrentDispatcher();
			dispatcher.RegisterHandler<T1>(Handler1, filter1, HandlerPriority.Default, DispatchDirection.Both, true);
			dispatcher.RegisterHandler<T2>(Handler2, filter2, HandlerPriority.Default, DispatchDirection.Both, true);
			dispatcher.RegisterHandler<T3>(Handler3, filter3, HandlerPriority.Default, DispatchDirection.Both, true);
		}

		public override void Cancel()
		{
			dispatcher.UnregisterHandler<T1>(Handler1, filter1, HandlerPriority.Default, DispatchDirection.Both);
			dispatcher.UnregisterHandler<T2>(Handler2, filter2, HandlerPriority.Default, DispatchDirection.Both);
			dispatcher.UnregisterHandler<T3>(Handler3, filter3, HandlerPriority.Default, DispatchDirection.Both);
			base.Cancel();
		}

		/// <summary>
		/// The same first-arrival rule for three kinds: whichever handler runs unregisters the
		/// other two.
		/// </summary>
		private void Handler1(T1 msg)
		{
			dispatcher.UnregisterHandler<T2>(Handler2, filter2, HandlerPriority.Default, DispatchDirection.Both);
			dispatcher.UnregisterHandler<T3>(Handler3, filter3, HandlerPriority.Default, DispatchDirection.Both);
			Message1 = msg;
			Trigger();
		}

		private void Handler2(T2 msg)
		{
			dispatcher.UnregisterHandler<T1>(Handler1, filter1, HandlerPriority.Default, DispatchDirection.Both);
			dispatcher.UnregisterHandler<T3>(Handler3, filter3, HandlerPriority.Default, DispatchDirection.Both);
			Message2 = msg;
			Trigger();
		}

		private void Handler3(T3 msg)
		{
			dispatcher.UnregisterHandler<T1>(Handler1, filter1, HandlerPriority.Default, DispatchDirection.Both);
			dispatcher.UnregisterHandler<T2>(Handler2, filter2, HandlerPriority.Default, DispatchDirection.Both);
			Message3 = msg;
			Trigger();
		}
	}

	public class ChoreSignalMessages : ChoreSignal
	{
		struct Entry
		{
			public Type Type;
			public object Filter;
			public HandlerDesc Desc;
		}

		public MessageBase Message;

		Dispatcher dispatcher;
		List<Entry> entries = new List<Entry>();	//To avoid reflecting type, save it

		public ChoreSignalMessages()
		{
			dispatcher = Cord.GetCurrentDispatcher();
		}

		/// <summary>
		/// Each call adds another message kind that can trigger this signal; call it before
		/// waiting.
		/// </summary>
		public void Kind<T>(object filter = null, HandlerPriority priority = HandlerPriority.Default)
		{
			Kind<T>(filter, (int)priority);
		}

		public void Kind<T>(object filter, int priority)
		{
			var entry = new Entry();
			entry.Type = typeof(T);
			entry.Filter = filter;
			entry.Desc = HandlerDesc.From(priority, ChoreScheme.MultipleManaged, DispatchDirection.Both, true);
			entries.Add(entry);
			dispatcher.Register(entry.Type, new Action<MessageBase>(Handler), filter, entry.Desc);
		}

		public override void Cancel()
		{
			UnregisterAll(null);
			base.Cancel();
		}

		private void Handler(MessageBase msg)
		{
			// Entries of the arrived message's exact runtime type are skipped and the rest are
			// unregistered; the entry list is then emptied, so later Cancel calls unregister
			// nothing.
			UnregisterAll(msg.GetType());
			Message = msg;
			Trigger();
		}

		private void UnregisterAll(Type exceptType)
		{
			for (int i = 0; i < entries.Count; ++i)
			{
				var entry = entries[i];
				if (entry.Type == exceptType)
					continue;

				bool ret = dispatcher.Unregister(entry.Type, new Action<MessageBase>(Handler), entry.Filter, entry.Desc);
				if (!ret)
					Debug.LogError("ChoreSignalMessages.UnregisterAll(): Fail to unregister: " + entry.Type.Name);
			}
			entries.Clear();
		}
	}

	// Signal on message replied
	public class ChoreSignalReply<T> : ChoreSignal where T : RequestBase
	{
		public T Req;
		public bool IsNotHandled;

		public ChoreSignalReply(T req_, object filter)
		{
			Req = req_;
			var dispatcher = Cord.GetCurrentDispatcher();
			// When the dispatcher does not accept the request, the signal is cancelled on the spot
			// and IsNotHandled is set. base.Cancel is called so that no reply handler is cancelled
			// for a request that was never registered.
			if (!dispatcher.Request<T>(Req, ReplyHandler, filter))
			{
				base.Cancel();

				// Mark out error state
				IsNotHandled = true;
			}
		}

		public override void Cancel()
		{
			var dispatcher = Cord.GetCurrentDispatcher();
			dispatcher.CancelReplyHandler<T>(Req, ReplyHandler);
			base.Cancel();
		}

		private void ReplyHandler(T msg)
		{
			Trigger();
		}
	}

	// Signal on other async callback
	public class ChoreSignalAsyncCallback : ChoreSignal
	{
		public ChoreSignalAsyncCallback()
		{
			IsSharable = true;
			// Asynchronous-pattern callbacks can come in off the main thread, so SyncRequired
			// sends waiters through the scheduler's locked path.
			SyncRequired = true;
		}
		public IAsyncResult Result { get; private set; }

		/// <summary>
		/// The signal can be passed straight to any API that takes an AsyncCallback.
		/// </summary>
		public static implicit operator AsyncCallback(ChoreSignalAsyncCallback chore)
		{
			return chore.Callback;
		}

		private void Callback(IAsyncResult ar)
		{
			Result = ar;
			Trigger();
		}
	}

	public class ChoreSignalCallback : ChoreSignal
	{
		public ChoreSignalCallback()
		{
			IsSharable = true;
		}

		public void Callback()
		{
			Trigger();
		}
	}

	public class ChoreSignalCallback<T1> : ChoreSignal
	{
		public T1 Arg1;

		public ChoreSignalCallback()
		{
			IsSharable = true;
		}

		public void Callback(T1 arg1)
		{
			Arg1 = arg1;
			Trigger();
		}
	}

	public class ChoreSignalCallback<T1, T2> : ChoreSignal
	{
		public T1 Arg1;
		public T2 Arg2;

		public ChoreSignalCallback()
		{
			IsSharable = true;
		}

		public void Callback(T1 arg1, T2 arg2)
		{
			Arg1 = arg1;
			Arg2 = arg2;
			Trigger();
		}
	}

	public class ChoreSignalCallback<T1, T2, T3> : ChoreSignal
	{
		public T1 Arg1;
		public T2 Arg2;
		public T3 Arg3;

		public ChoreSignalCallback()
		{
			IsSharable = true;
		}

		public void Callback(T1 arg1, T2 arg2, T3 arg3)
		{
			Arg1 = arg1;
			Arg2 = arg2;
			Arg3 = arg3;
			Trigger();
		}
	}

	public class ChoreSignalChoreFinished : ChoreSignal
	{
		private Chore chore;
		public ChoreSignalChoreFinished(Chore chore_)
		{
			IsSharable = true;
			chore = chore_;

			// A chore that has already finished triggers the signal in the constructor, so
			// IsTriggered is true before anything waits on it.
			if (chore.IsDone)
			{
				Trigger();
				return;
			}

			// The chore is started if it is not running, so waiting on its finish cannot stall.
			if (!chore.IsExecuting)
				chore.Execute();

			chore.OnFinished += Callback;
		}

		public override void Cancel()
		{
			chore.OnFinished -= Callback;
			base.Cancel();
		}

		private void Callback(Chore chore_)
		{
			// The handler unsubscribes itself so the chore holds no reference to the signal after
			// it finishes.
			chore.OnFinished -= Callback;
			Trigger();
		}
	}

	public class ChoreSignalCoroutine : ChoreSignal
	{
		public ChoreSignalCoroutine(Coroutine coroutine)
		{
			IsSharable = true;
			GameSystem.CoroutineProcessor.StartCoroutine(WrapperCoroutine(coroutine));
		}

		private IEnumerator WrapperCoroutine(Coroutine coroutine)
		{
			// The signal fires only after the given Unity coroutine completes.
			yield return coroutine;
			Trigger();
		}
	}
}
