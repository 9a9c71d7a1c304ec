using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using ManagedThread = System.Threading.Thread;

namespace Melvezo {
	//--------------------------------------------------------------------------------------------
	/// <summary>
	/// ChoreScheme.Thread 핸들러가 구현하며, 작업 스레드에서 메시지를 받습니다.
	/// </summary>
	public interface IDispatcherThreadHandler {
		void Handle(object msg);
	}

	//--------------------------------------------------------------------------------------------
	/// <summary>
	/// Dispatcher의 Thread 스킴 핸들러를 작업 스레드에서 실행하는 풀.
	/// Messages are handled in the order they were handed in; with more than one worker they may
	/// run at the same time.
	/// </summary>
	public class DispatcherThreadPool {
		public const int DEFAULT_THREAD_COUNT = 2;

		public bool IsInitialized { get; private set; }

		/// <summary>
		/// Returns false when already initialized.
		/// </summary>
		public bool Initialize(int threadCount = DEFAULT_THREAD_COUNT) {
			if(IsInitialized) {
				return false;
			}

			lock(lockObj) {
				stopping = false;
				works.Clear();
			}
			for(int i = 0; i < threadCount; i++) {
				var name = $"{nameof(DispatcherThreadPool)}#{i}";
				var thread = new ManagedThread(() => Work(name));
				thread.Name = name;
				// Background threads never keep the process alive after the main thread ends.
				thread.IsBackground = true;
				threads.Add(thread);
				thread.Start();
			}

			IsInitialized = true;
			return true;
		}

		/// <summary>
		/// Works still queued are dropped. Each worker is given up to timeoutMs to finish the work
		/// it is running; 0 does not wait at all.
		/// </summary>
		public void Cleanup(int timeoutMs) {
			if(!IsInitialized) {
				return;
			}

			lock(lockObj) {
				stopping = true;
				works.Clear();
				Monitor.PulseAll(lockObj);
			}
			if(timeoutMs > 0) {
				for(int i = 0; i < threads.Count; i++) {
					threads[i].Join(timeoutMs);
				}
			}
			threads.Clear();

			IsInitialized = false;
		}

		/// <summary>
		/// Queues the message for the handler. Before Initialize (or after Cleanup) the handler is
		/// called on the calling thread instead, so the message is not lost.
		/// </summary>
		public void Handle(IDispatcherThreadHandler handler, object msg) {
			if(!IsInitialized) {
				Invoke(handler, msg);
				return;
			}

			lock(lockObj) {
				works.Enqueue(new WorkItem { Handler = handler, Message = msg });
				Monitor.Pulse(lockObj);
			}
		}

		//---------------------------------------------------------------------------------------
		private void Work(string name) {
			ThreadInfo.Initialize(ThreadType.Dispatcher, name);
			while(true) {
				WorkItem item;
				lock(lockObj) {
					while(!stopping && works.Count == 0) {
						Monitor.Wait(lockObj);
					}
					if(stopping) {
						return;
					}
					item = works.Dequeue();
				}
				Invoke(item.Handler, item.Message);
			}
		}

		private static void Invoke(IDispatcherThreadHandler handler, object msg) {
			try {
				handler.Handle(msg);
			}
			catch(Exception e) {
				Debug.LogException(e);
			}
		}

		private struct WorkItem {
			public IDispatcherThreadHandler Handler;
			public object Message;
		}

		private object lockObj = new object();
		private bool stopping;
		private Queue<WorkItem> works = new Queue<WorkItem>();
		private List<ManagedThread> threads = new List<ManagedThread>();
	}
}
