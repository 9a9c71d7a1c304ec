/*
 * A lock-guarded double buffer of pooled entries. Any thread may enqueue a dispatch, request or
 * reply. The owner calls BeginDequeue to swap buffers, processes the returned list, and must then
 * call EndDequeue to reset and pool those entries. An optional AutoResetEvent is set at most once
 * between waits, so a waiting thread wakes when something arrives.
 */
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace Melvezo
{
	// 다른Cord(스레드)에서 enqueue가능해야 하므로 thread-safe.
	// 스레드에서도 사용되지만 queue 자체는 기본적을 main스레드에서만 사용됨.

	public class MessageBridgeQueue
	{
		public class Entry
		{
			public MessageBridge.Link Link;
			public MessageCore Message;
			public object Filter;
			public object ReplyAs;
			public DispatchDirection Direction;

			public void Reset()
			{
				Link = null;
				Message = null;
				Filter = null;
				ReplyAs = null;
				Direction = DispatchDirection.None;
			}
		}

		AutoResetEvent messageQueued;
		bool isEventSignaled;

		object lockObj = new object();

		List<Entry> pool = new List<Entry>();
        List<Entry> entries = new List<Entry>();
		/// <summary>
		/// The list handed out by BeginDequeue is read outside the lock, so only the dequeuing side
		/// uses it until EndDequeue.
		/// </summary>
		List<Entry> lastFrameEntries = new List<Entry>();

		public int Count
		{
			get
			{
				lock (lockObj)
				{
					return entries.Count;
				}
			}
		}

		public void EnqueueDispatch(MessageBridge.Link link, MessageBase msg, object filter = null)
		{
			lock (lockObj)
			{
				var e = Spawn();
				e.Link = link;
				e.Message = msg;
				e.Filter = filter;
				e.Direction = DispatchDirection.Both;

				entries.Add(e);
				Signal();
			}
		}

		public void EnqueueRequest(MessageBridge.Link link, RequestBase req, object replyAs, object filter = null)
		{
			lock (lockObj)
			{
				var e = Spawn();
				e.Link = link;
				e.Message = req;
				e.Filter = filter;
				e.ReplyAs = replyAs;
				e.Direction = DispatchDirection.Request;

				entries.Add(e);
				Signal();
			}
		}

		public void EnqueueReply(MessageBridge.Link link, RequestBase req)
		{
			lock (lockObj)
			{
				var e = Spawn();
				e.Link = link;
				e.Message = req;
				e.Direction = DispatchDirection.Reply;

				entries.Add(e);
				Signal();
			}
		}

		public List<Entry> BeginDequeue()
		{
			lock (lockObj)
			{
				// After the swap, entries is the list EndDequeue emptied last time, so new
				// enqueues land in an empty list.
				Util.Swap(ref entries, ref lastFrameEntries);
			}
			return lastFrameEntries;
		}

		public void EndDequeue()
		{
			if (lastFrameEntries.Count > 0)
			{
				for (int i = 0; i < lastFrameEntries.Count; ++i)
					lastFrameEntries[i].Reset();

				lock (lockObj)
				{
					pool.AddRange(lastFrameEntries);
				}

				lastFrameEntries.Clear();
			}
		}

		public void Clear()
		{
			lock (lockObj)
			{
				pool.Clear();
				entries.Clear();
				lastFrameEntries.Clear();
			}
		}

		public void SetQueueEvent(AutoResetEvent evt)
		{
			lock (lockObj)
			{
				messageQueued = evt;
				isEventSignaled = false;
			}
		}

		public void WaitQueueEvent(int millisecondsTimeout)
		{
			if (messageQueued == null)
				return;

			messageQueued.WaitOne(millisecondsTimeout);

			lock (lockObj)
			{
				isEventSignaled = false;
			}
		}

		Entry Spawn()
		{
			// Always called under lockObj; it reuses the most recently pooled entry.
			return (pool.Count == 0) ? new Entry() : pool.RemoveLast();
		}

		void Signal()
		{
			if (messageQueued == null)
				return;

			// Only the first enqueue after a wait calls Set; WaitQueueEvent clears the flag once
			// the wait ends.
			if (isEventSignaled == false)
			{
				messageQueued.Set();
				isEventSignaled = true;
			}
		}
	}
}
