/*
 * Coroutine wait objects: each MoveNext returns true while still waiting, and Current always
 * returns null. The time, WWW and AsyncOperation waits poll a clock or an isDone flag. The message
 * waits register handlers with the dispatcher returned by Cord.GetCurrentDispatcher as soon as
 * they are constructed, and set a finished flag when a matching message arrives. The multi-message
 * waits end on the first arrival and unregister the remaining handlers. The signal waits poll
 * IsTriggered over a list of ChoreSignal.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;

namespace Melvezo
{
	public class WaitForEnumerator : System.Collections.IEnumerator
	{
		/// <summary>
		/// Subclasses set this to true to end the wait; until then, the base MoveNext keeps
		/// returning true.
		/// </summary>
		protected bool Finished = false;

		public WaitForEnumerator() {}

		public virtual bool MoveNext()
		{
			return Finished == false;
		}

		public void Reset() {}

		public object Current
		{
			get { return null; }
		}
	}

	// time: 작성과 동시에 시간 측정 시작
	public class WaitForTime : System.Collections.IEnumerator
	{
		float expireTime;

		/// <summary>
		/// The deadline is fixed at construction, not at the first MoveNext. For example, an
		/// instance created at 10.0 with a delay of 1.5 stops waiting once the clock reaches 11.5.
		/// </summary>
		public WaitForTime(float delay)
		{ expireTime = TimeEx.RealtimeSinceStartup + delay; }

		public bool MoveNext()
		{ return Time.realtimeSinceStartup < expireTime; }

		public void Reset()
		{}

		public object Current
		{
			get { return null; }
		}
	}

	public class WaitForWWW : System.Collections.IEnumerator
	{
		WWW www;

		public WaitForWWW(UnityEngine.WWW www_)
		{ www = www_; }

		public bool MoveNext()
		{
			return !www.isDone;
		}

		public void Reset()
		{}

		public object Current
		{
			get { return null; }
		}
	}

	public class WaitForMessage<T> : WaitForEnumerator
	{
		public T Msg;

		////

		public WaitForMessage()
			: this(null, HandlerPriority.Default) {}

		public WaitForMessage(object name)
			: this(name, HandlerPriority.Default) {}

		public WaitForMessage(object name, HandlerPriority priority)
			: this(name, (int)priority) {}

		/// <summary>
		/// The handler is registered in the constructor, so a message dispatched before the
		/// coroutine first polls still completes the wait. The name argument is passed as the
		/// registration filter.
		/// </summary>
		public WaitForMessage(object name, int priority)
		{
			var dispatcher = Cord.GetCurrentDispatcher();
			
			dispatcher.Register
			(
				typeof(T),
				new System.Action<T>(Handler),
				name,
				HandlerDesc.From(priority, ChoreScheme.MultipleManaged, DispatchDirection.Both, true)
			);
		}
		
		/// <summary>
		/// Msg is stored before Finished is set, so it is already filled when MoveNext reports the
		/// end.
		/// </summary>
		void Handler(T msg) {
			this.Msg = msg; this.Finished = true;
		}
	}

	public class WaitForMessages<T1, T2> : WaitForEnumerator
	{
		public T1 Msg1;
		public T2 Msg2;

		object name1;
		object name2;
		
		Dispatcher dispatcher;
		
		////

		public WaitForMessages()
			: this(null, null) {}

		public WaitForMessages(object name1_, object name2_)
		{
			this.name1 = name1_;
			this.name2 = name2_;

			dispatcher = Cord.GetCurrentDispatcher();
			
			dispatcher.RegisterHandler<T1>(Handler1, name1, HandlerPriority.Default);
			dispatcher.RegisterHandler<T2>(Handler2, name2, HandlerPriority.Default);
		}
		
		/// <summary>
		/// The first message to arrive ends the wait and unregisters the other type's handler, so
		/// only that message's field is filled and the other keeps its default.
		/// </summary>
		void Handler1(T1 msg) {
			Msg1 = msg; Finished = true;
			
			dispatcher.UnregisterHandler<T2>(Handler2, name2, HandlerPriority.Default);
		}
		
		void Handler2(T2 msg) {
			Msg2 = msg; Finished = true;

			dispatcher.UnregisterHandler<T1>(Handler1, name1, HandlerPriority.Default);
		}
	}

	public class WaitForMessages<T1, T2, T3> : WaitForEnumerator
	{
		public T1 Msg1;
		public T2 Msg2;
		public T3 Msg3;

		object name1;
		object name2;
		object name3;
		
		Dispatcher dispatcher;
		
		////

		public WaitForMessages()
			: this(null, null, null) {}

		public WaitForMessages(object name1_, object name2_, object name3_)
		{
			this.name1 = name1_;
			this.name2 = name2_;
			this.name3 = name3_;

			dispatcher = Cord.GetCurrentDispatcher();
			
			dispatcher.RegisterHandler<T1>(Handler1, name1, HandlerPriority.Default);
			dispatcher.RegisterHandler<T2>(Handler2, name2, HandlerPriority.Default);
			dispatcher.RegisterHandler<T3>(Handler3, name3, HandlerPriority.Default);
		}
		
		/// <summary>
		/// Whichever type arrives first fills its own field and unregisters the other two handlers.
		/// The two remaining fields keep their defaults.
		/// </summary>
		void Handler1(T1 msg) {
			Msg1 = msg; Finished = true;
			
			dispatcher.UnregisterHandler<T2>(Handler2, name2, HandlerPriority.Default);
			dispatcher.UnregisterHandler<T3>(Handler3, name3, HandlerPriority.Default);
		}
		
		void Handler2(T2 msg) {
			Msg2 = msg; Finished = true;
			
			dispatcher.UnregisterHandler<T1>(Handler1, name1, HandlerPriority.Default);
			dispatcher.UnregisterHandler<T3>(Handler3, name3, HandlerPriority.Default);
		}
		
		void Handler3(T3 msg) {
			Msg3 = msg; Finished = true;
			
			dispatcher.UnregisterHandler<T1>(Handler1, name1, HandlerPriority.Default);
			dispatcher.UnregisterHandler<T2>(Handler2, name2, HandlerPriority.Default);
		}
	}

	/// <summary>
	/// Built step by step: call Kind&lt;T&gt; once per message type and optionally Expire. The wait
	/// ends on the first matching message, or when the deadline passes.
	/// </summary>
	public class WaitForMessages : System.Collections.IEnumerator
	{
		struct Entry
		{
			public System.Type	Type;
			public object		Filter;
			public HandlerDesc	Desc;
		}
		
		public MessageCore			Message;
		
		bool finished = false;

		/// <summary>
		/// Each entry keeps the type, filter and descriptor it was registered with, so
		/// UnregisterAll can unregister with the same arguments.
		/// </summary>
		List<Entry> entries = new List<Entry>();
		
		float expireTime = 0;
		
		public bool IsExpired { get; private set; }
		
		public void Kind<T>(object filter=null, HandlerPriority priority=HandlerPriority.Default)
		{ Kind<T>(filter, (int)priority); }
		/// <summary>
		/// Each call registers at once with the current dispatcher. Every kind shares the one
		/// Handler, which receives the message as MessageCore.
		/// </summary>
		public void Kind<T>(object filter, int priority)
		{
			Entry entry = new Entry();
			
			entry.Type = typeof(T);
			entry.Filter = filter;
			entry.Desc = HandlerDesc.From(priority, ChoreScheme.MultipleManaged, DispatchDirection.Both, true);
			
			entries.Add(entry);
			
			
			Dispatcher dispatcher = Cord.GetCurrentDispatcher();
			
			dispatcher.Register
			(
				entry.Type,
				new System.Action<MessageCore>(Handler),
				filter,
				entry.Desc
			);
		}

		/// <summary>
		/// A period of 0 turns expiry off. For example, Expire(2) called at 5.0 sets a deadline of
		/// 7.0.
		/// </summary>
		public void Expire(float period)
		{
			expireTime = TimeEx.RealtimeSinceStartup + period;
			if (period == 0.0f)
				expireTime = 0.0f;
		}
		
		////
		
		public bool MoveNext()
		{
			
			// The expireTime > 0 check means a zero value, whether the default or set by
			// Expire(0), never expires. On expiry, UnregisterAll(null) removes every entry,
			// because no entry has a null Type.
			if (expireTime > 0 && TimeEx.Time >= expireTime)
			{
				finished = true;
				IsExpired = true;
				UnregisterAll(null);
			}
			
			return !finished;
		}
		
		public void Reset() {}
		
		public object Current
		{
			get { return null; }
		}
		
		////

		void Handler(MessageCore msg)
		{
			Message = msg;
			finished = true;
			
			// Entries whose Type equals the arrived message's runtime type are skipped here. The
			// list is cleared afterwards either way.
			UnregisterAll(msg.GetType());
		}
		
		void UnregisterAll(System.Type exceptType)
		{
			Dispatcher dispatcher = Cord.GetCurrentDispatcher();
			
			for (int i = 0 ; i < entries.Count ; ++i)
			{
				var entry = entries[i];
				
				if (entry.Type == exceptType)
					continue;
				
				dispatcher.Unregister
				(
					entry.Type,
					new System.Action<MessageCore>(Handler),
					entry.Filter,
					entry.Desc
				);
			}
			
			// After clearing, a later UnregisterAll call finds nothing left to unregister.
			entries.Clear();
		}
	}

	// 유니티 엔진에서 비동기 연산을 수행한 것을 대기하는 WaitForAsyncOperation 형식
	public class WaitForAsyncOperation : System.Collections.IEnumerator
	{
		AsyncOperation operation;
		
		public WaitForAsyncOperation(UnityEngine.AsyncOperation operation_)
		{ operation = operation_; }
		
		public bool MoveNext()
		{
			return !operation.isDone;
		}
		
		public void Reset() {}
		
		public object Current
		{
			get { return null; }
		}
	}
	
	// 초이스 시그널을 모두 대기하는 WaitForAll 형식
	public class WaitForAll<TSignal> : Melvezo.WaitForEnumerator where TSignal : ChoreSignal
	{
		public List<TSignal> Signals;
		
		public WaitForAll(List<TSignal> signals)
		{
			this.Signals = signals;
		}
		
		public WaitForAll(params TSignal[] signals)
		{
			this.Signals = signals.ToList();
		}
		
		/// <summary>
		/// Returns true at the first untriggered signal, so one pending signal keeps the wait
		/// going. An empty list returns false at once.
		/// </summary>
		public override bool MoveNext()
		{
			for (int i = 0 ; i < Signals.Count ; ++i)
			{
				if (Signals[i].IsTriggered == false)
					return true;
			}
			
			return false;
		}
	}
	
	// 초이스 시그널을 하나라도 대기하는 WaitForAny 형식
	public class WaitForAny<TSignal> : Melvezo.WaitForEnumerator where TSignal : ChoreSignal
	{
		public List<TSignal>    Signals;
		public TSignal          TriggeredSignal;

		public WaitForAny(List<TSignal> signals)
		{
			Signals = signals;
		}
		
		public WaitForAny(params TSignal[] signals)
		{
			Signals = signals.ToList();
		}

		/// <summary>
		/// Signals are checked in list order, so when several have fired, the one with the lowest
		/// index is recorded. An empty list never ends the wait.
		/// </summary>
		public override bool MoveNext()
		{
			for (int i = 0; i < Signals.Count; ++i)
			{
				if (Signals[i].IsTriggered)
				{
					TriggeredSignal = Signals[i];
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// The as cast gives null when nothing has triggered yet or the triggered signal is not of
		/// type T.
		/// </summary>
		public T GetTriggered<T>() where T : ChoreSignal
		{ return TriggeredSignal as T; }

		public ChoreSignalReply<T> GetTriggeredReply<T>() where T : RequestBase
		{ return TriggeredSignal as ChoreSignalReply<T>; }
	}

}
