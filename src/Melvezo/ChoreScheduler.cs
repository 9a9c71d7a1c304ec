/*
 * Drives cooperative chores through a frame loop made of a FixedUpdate, Update and OnDisplaying
 * phase. Each step of a chore ends in a yield type that tells the scheduler where to park the
 * chore: a frame queue, a sleep queue ordered by wake time, or a list of waiters keyed by signal.
 * Update first moves woken sleepers and signalled chores into the current update queue, then runs
 * that queue. EndFrame and OnDisplaying swap the double-buffered frame queues, so a chore that
 * yields to a phase runs in that phase of the next frame. Signals marked SyncRequired go through
 * maps guarded by lockObj, because they can be triggered from other threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Debug = UnityEngine.Debug;
using Stopwatch = System.Diagnostics.Stopwatch;


namespace Melvezo
{
	// Scheduling lnd Executing Chores
	public class ChoreScheduler
	{
		// Hack
		internal ChoreInstruction WaitForSecondsInstruction = new ChoreInstruction { Type = ChoreInstructionType.WaitForSeconds };

		// Update queues
		FrameQueue fixedUpdateQueue = new FrameQueue();
		FrameQueue updateQueue = new FrameQueue();
		FrameQueue displayingQueue = new FrameQueue();

		// Sleep queues
		PriorityQueue<float, Chore> timeQueue = new PriorityQueue<float, Chore>();
		/// <summary>
		/// Time sleeps yielded while CurrentPhase is FixedUpdate are parked here and join timeQueue
		/// only at the end of the next AwakeTimeSleepings, so they cannot wake in that same pass.
		/// </summary>
		List<Chore> nextFrameTimeSleepings = new List<Chore>();
		PriorityQueue<float, Chore> gameTimeQueue = new PriorityQueue<float, Chore>();
		List<Chore> nextFrameGameTimeSleepings = new List<Chore>();

		// Signal maps : value is passive object(choreList) that belongs scheduler.
		Dictionary<ChoreSignal, List<Chore>> signalMap = new Dictionary<ChoreSignal, List<Chore>>();
		object lockObj = new object();
		Dictionary<ChoreSignal, List<Chore>> syncSignalMap = new Dictionary<ChoreSignal, List<Chore>>();
		/// <summary>
		/// Triggering threads append here under lockObj; AwakeSynced swaps it with
		/// syncedChoresBuffer so it can iterate without holding the lock.
		/// </summary>
		List<Chore> syncedChores = new List<Chore>();				// Chores that are woke by signal.
		List<Chore> syncedChoresBuffer = new List<Chore>();

		public enum Phase
		{
			FixedUpdate,
			Update,
			OnDisplaying,
		}

		public Phase CurrentPhase;

		public bool IsInitialized
		{
			get;
			private set;
		}

		/// <summary>
		/// Returns chore updatables count.
		/// </summary>
		public int Count
		{
			get
			{
				// Covers every container except syncedChoresBuffer, which is empty outside
				// AwakeSynced; the sync part is counted under lockObj.
				return fixedUpdateQueue.Count
					 + updateQueue.Count
					 + displayingQueue.Count
					 + timeQueue.Count
					 + nextFrameTimeSleepings.Count
					 + gameTimeQueue.Count
					 + nextFrameGameTimeSleepings.Count
					 + GetSignalMapChoreCount()
					 + GetSyncSignalMapChoreCount()
					 ;
			}
		}

		// ----------------------------------------------------------- //

		// Initializer //

		public void Initialize()
		{
			if (IsInitialized)
				return;

			IsInitialized = true;
		}

		public void Cleanup()
		{
			if (!IsInitialized)
				return;

			// The buffer lists are cleared as well as the queues, so a chore parked anywhere is
			// dropped and never resumes; the pooled signal lists are not handed back to the pool.
			fixedUpdateQueue.Clear();
			updateQueue.Clear();
			displayingQueue.Clear();
			timeQueue.Clear();
			nextFrameTimeSleepings.Clear();
			gameTimeQueue.Clear();
			nextFrameGameTimeSleepings.Clear();
			signalMap.Clear();

			lock (lockObj)
			{
				syncSignalMap.Clear();
				syncedChores.Clear();
			}

			IsInitialized = false;
		}

		// ----------------------------------------------------------- //

		// Service //

		/// <summary>
		/// Executes the chores scheduled before FixedUpdate phase.
		/// </summary>
		public void FixedUpdate()
		{
			ExecuteQueue(fixedUpdateQueue.Current);
		}

		/// <summary>
		/// Enters the Update phase.
		/// </summary>
		public void PreUpdate()
		{
			CurrentPhase = Phase.Update;
		}

		/// <summary>
		/// Executes the chores scheduled before Update phase.
		/// </summary>
		public void Update()
		{
			// Order matters: woken chores are added to updateQueue.Current, so ExecuteQueue below
			// runs them in this same Update.
			AwakeSynced();

			AwakeTimeSleepings();

			AwakeGameTimeSleepings();

			ExecuteQueue(updateQueue.Current);
		}

		/// <summary>
		/// Switches Next with Current.
		/// </summary>
		public void EndFrame()
		{
			// displayingQueue is not swapped here because OnDisplaying swaps it itself after
			// running it.
			fixedUpdateQueue.Swap();
			updateQueue.Swap();
			CurrentPhase = Phase.FixedUpdate;
		}

		/// <summary>
		/// Executes the chores scheduled in current frame or before OnDisplaying phase.
		/// </summary>
		public void OnDisplaying()
		{
			CurrentPhase = Phase.OnDisplaying;
			ExecuteQueue(displayingQueue.Current);
			displayingQueue.Swap();
			// CurrentPhase stays FixedUpdate until the next PreUpdate, so chores that yield time
			// sleeps outside Update go to the next-frame lists.
			CurrentPhase = Phase.FixedUpdate;
		}

		/// <summary>
		/// Executes all scheduled chores for serial game loop.
		/// </summary>
		public void Service()
		{
			FixedUpdate();
			PreUpdate();
			Update();
			EndFrame();
			OnDisplaying();
		}

		// ----------------------------------------------------------- //

		// As Host //

		//-------------------------------------------------

		/// <summary>
		/// Schedules the chore so that executes actually it when it is wakeup time.
		/// </summary>
		/// <param name="chore"></param>
		public void Schedule(Chore chore)
		{
			// The first step runs at once; where the chore waits afterwards depends on the yield
			// type it returns.
			ExecuteChore(chore);
		}

		/// <summary>
		/// Cancels processing the chore.
		/// </summary>
		/// <param name="chore"></param>
		/// <returns></returns>
		public bool CancelSchedule(Chore chore)
		{
			// Short-circuits at the first container that held the chore; a chore that is executing
			// right now is not found, because ExecuteQueue has already nulled its slot.
			return fixedUpdateQueue.Remove(chore)
				|| updateQueue.Remove(chore)
				|| displayingQueue.Remove(chore)
				|| nextFrameTimeSleepings.Remove(chore)
				|| timeQueue.Remove(chore)
				|| nextFrameGameTimeSleepings.Remove(chore)
				|| gameTimeQueue.Remove(chore)
				|| RemoveFromSignalMap(chore)
				|| RemoveFromSyncSignalMap(chore)
				;
		}

		/// <summary>
		/// When a host want to process the chore by itself, can execute with this method.
		/// In custom executing period, do start, execute Chore.CustomUpdatable.
		/// </summary>
		/// <param name="chore"></param>
		public void CustomExecute(Chore chore)
		{
			// For custom-hosted chores the scheduler never queues frame yields; it only sets
			// CustomUpdatable so the host knows to step the chore again. Time sleeps are enqueued
			// directly, whatever the phase.
			var actionType = chore.StepExecute();
			switch (actionType)
			{
				case Chore.YieldType.Done:
					chore.CustomUpdatable = false;
					break;
				case Chore.YieldType.Update:
				case Chore.YieldType.FixedUpdate:
				case Chore.YieldType.OnDisplaying:
					chore.CustomUpdatable = true;
					break;
				case Chore.YieldType.Time:
					chore.CustomUpdatable = false;
					timeQueue.Enqueue(chore.AwakeTime, chore);
					break;
				case Chore.YieldType.GameTime:
					chore.CustomUpdatable = false;
					gameTimeQueue.Enqueue(chore.AwakeTime, chore);
					break;
				case Chore.YieldType.Signal:
					chore.CustomUpdatable = false;
					if (chore.Signal.SyncRequired)
						WaitSignalSync(chore);
					else
						WaitSignal(chore);
					break;
				default:
					chore.CustomUpdatable = false;
					Debug.LogError("ChoreScheduler.ExecuteCustomHostChore(): Invalid YieldType: " + actionType);
					break;
			}
		}

		// ----------------------------------------------------------- //

		// As Guest //

		/// <summary>
		/// Executes the chores waiting for the signal.
		/// </summary>
		/// <param name="signal"></param>
		public void Trigger(ChoreSignal signal)
		{
			// Sync signals only move their waiters to syncedChores under the lock; those chores
			// resume at the next Update's AwakeSynced, not on the triggering thread.
			if (signal.SyncRequired)
			{
				lock (lockObj)
				{
					var chores = syncSignalMap.GetOrDefault(signal);
					if (chores != null)
					{
						// The list is detached from the map before it is handled, so a chore that
						// waits on the same signal again gets a fresh list instead of the one
						// being emptied.
						syncSignalMap.Remove(signal);

						syncedChores.AddRange(chores);
						chores.Clear();
						GameSystem.SyncPool.Desapwn(chores);
					}
				}
			}
			else
			{
				var chores = signalMap.GetOrDefault(signal);
				if (chores != null)
				{
					signalMap.Remove(signal);

					// Non-sync waiters resume synchronously inside Trigger, each running its next
					// step right away.
					for (int i = 0; i < chores.Count; ++i)
					{
						var chore = chores[i];

						if (chore.CustomHosting)
							chore.CustomUpdatable = true;
						else
							ExecuteChore(chore);
					}
					chores.Clear();
					GameSystem.Pool.Despawn(chores);
				}
			}
		}

		// ----------------------------------------------------------- //

		// Inner helpers //

		private void ExecuteQueue(List<Chore> queue)
		{
			// Count is read on every pass, so chores appended to this same list during the loop,
			// such as an OnDisplaying yield going to displayingQueue.Current, also run in this
			// pass.
			for (int i = 0; i < queue.Count; ++i)
			{
				var chore = queue[i];

				// Nulling the slot before stepping means CancelSchedule can no longer find the
				// running chore in this list.
				queue[i] = null;

				ExecuteChore(chore);
			}
			queue.Clear();
		}

		private void ExecuteChore(Chore chore)
		{
			var actionType = chore.StepExecute();
			switch (actionType)
			{
				case Chore.YieldType.Done:
					//Do not need
					break;
				case Chore.YieldType.FixedUpdate:
					fixedUpdateQueue.Next.Add(chore);
					break;
				case Chore.YieldType.Update:
					updateQueue.Next.Add(chore);
					break;
				case Chore.YieldType.OnDisplaying:
					// Outside the OnDisplaying phase the chore joins the Current list and runs
					// this frame; during OnDisplaying it goes to Next, which the swap after
					// ExecuteQueue makes Current for the next frame.
					if (CurrentPhase == Phase.OnDisplaying)
						displayingQueue.Next.Add(chore);
					else
						displayingQueue.Current.Add(chore);
					break;
				case Chore.YieldType.Time:
					if (CurrentPhase == Phase.FixedUpdate)
						nextFrameTimeSleepings.Add(chore);
					else
						timeQueue.Enqueue(chore.AwakeTime, chore);
					break;
				case Chore.YieldType.GameTime:
					if (CurrentPhase == Phase.FixedUpdate)
						nextFrameGameTimeSleepings.Add(chore);
					else
						gameTimeQueue.Enqueue(chore.AwakeTime, chore);
					break;
				case Chore.YieldType.Signal:
					if (chore.Signal.SyncRequired)
						WaitSignalSync(chore);
					else
						WaitSignal(chore);
					break;
				default:
					Debug.LogError("ChoreScheduler.ExecuteChore(): Invalid YieldType: " + actionType);
					break;
			}
		}

		private void AwakeSynced()
		{
			lock (lockObj)
			{
				// Only the swap happens under the lock, so other threads can keep appending to the
				// new syncedChores while the buffer is drained.
				Util.Swap(ref syncedChores, ref syncedChoresBuffer);
			}

			for (int i = 0; i < syncedChoresBuffer.Count; ++i)
			{
				var chore = syncedChoresBuffer[i];
				if (chore.CustomHosting)
					chore.CustomUpdatable = true;
				else
					updateQueue.Current.Add(chore);
			}
			syncedChoresBuffer.Clear();
		}

		private void AwakeTimeSleepings()
		{
			float time = TimeEx.Time;
			// The early break relies on PeekValue giving the earliest AwakeTime. For example, at
			// time 5.0 with wake times 3, 4.5 and 6, the first two chores wake and the loop stops
			// at 6.
			while (timeQueue.Count > 0)
			{
				var chore = timeQueue.PeekValue();
				if (time >= chore.AwakeTime)
				{
					timeQueue.Dequeue();
					if (chore.CustomHosting)
						chore.CustomUpdatable = true;
					else
						updateQueue.Current.Add(chore);
				}
				else
					break;
			}

			for (int i = 0; i < nextFrameTimeSleepings.Count; ++i)
			{
				var chore = nextFrameTimeSleepings[i];
				timeQueue.Enqueue(chore.AwakeTime, chore);
			}
			nextFrameTimeSleepings.Clear();
		}

		private void AwakeGameTimeSleepings()
		{
			// Unity's game time is read only when something is waiting; with an empty queue the
			// loop below does not run, so the 0 is never compared.
			float time = gameTimeQueue.Count > 0 ? UnityEngine.Time.time : 0;
			while (gameTimeQueue.Count > 0)
			{
				var chore = gameTimeQueue.PeekValue();
				if (time >= chore.AwakeTime)
				{
					gameTimeQueue.Dequeue();
					if (chore.CustomHosting)
						chore.CustomUpdatable = true;
					else
						updateQueue.Current.Add(chore);
				}
				else
					break;
			}

			for (int i = 0; i < nextFrameGameTimeSleepings.Count; ++i)
			{
				var chore = nextFrameGameTimeSleepings[i];
				gameTimeQueue.Enqueue(chore.AwakeTime, chore);
			}
			nextFrameGameTimeSleepings.Clear();
		}

		private int GetSignalMapChoreCount()
		{
			return signalMap.Sum((pair) => pair.Value.Count);
		}

		private int GetSyncSignalMapChoreCount()
		{
			lock (lockObj)
			{
				return syncSignalMap.Sum((pair) => pair.Value.Count) + syncedChores.Count;
			}
		}

		private void WaitSignal(Chore chore)
		{
			var chores = signalMap.GetOrDefault(chore.Signal);
			if (chores == null)
			{
				// One pooled list per signal; Trigger clears it and returns it with Despawn.
				chores = GameSystem.Pool.Spawn<List<Chore>>();
				signalMap.Add(chore.Signal, chores);
			}
			chores.Add(chore);
		}

		private void WaitSignalSync(Chore chore)
		{
			lock (lockObj)
			{
				// A signal that was triggered before this chore started waiting puts the chore
				// straight into syncedChores, so a trigger that has already happened is not lost.
				if (chore.Signal.IsTriggered)
				{
					syncedChores.Add(chore);
				}
				else
				{
					var chores = syncSignalMap.GetOrDefault(chore.Signal);
					if (chores == null)
					{
						chores = GameSystem.SyncPool.Spawn<List<Chore>>();
						syncSignalMap.Add(chore.Signal, chores);
					}
					chores.Add(chore);
				}
			}
		}

		private bool RemoveFromSignalMap(Chore chore)
		{
			var signal = chore.Signal;
			if (signal == null)
				return false;

			var chores = signalMap.GetOrDefault(signal);
			if (chores == null)
				return false;

			bool ret = chores.Remove(chore);

			// When the last waiter leaves a signal that is not sharable, the signal is cancelled.
			// Cancel reaches Trigger, which removes and despawns the now-empty list.
			if (chores.Count == 0 && !signal.IsSharable)
				signal.Cancel();

			return ret;
		}

		private bool RemoveFromSyncSignalMap(Chore chore)
		{
			bool ret;
			ChoreSignal cancelSignal = null;

			var signal = chore.Signal;
			lock (lockObj)
			{
				if (signal == null)
					return syncedChores.Remove(chore);

				var chores = syncSignalMap.GetOrDefault(signal);
				if (chores == null)
					return syncedChores.Remove(chore);

				ret = chores.Remove(chore);

				if (chores.Count == 0 && !signal.IsSharable)
					cancelSignal = signal;
			}

			// Cancel runs after the lock is released; it calls Trigger, which takes lockObj again.
			if (cancelSignal != null)
				cancelSignal.Cancel();

			return ret;
		}

		// Internal class //

		/// <summary>
		/// This queue is used to cancel chores work immediately while running update phase.
		/// Update chores add to Current queue.
		/// Fixedupdate chores add to Next queue.
		/// </summary>
		private class FrameQueue
		{
			public List<Chore> Current = new List<Chore>();
			public List<Chore> Next = new List<Chore>();

			public int Count { get { return Current.Count + Next.Count; } }

			public bool Remove(Chore chore)
			{
				return Current.Remove(chore) || Next.Remove(chore);
			}

			public void Swap()
			{
				var oldCurrent = Current;
				Current = Next;
				Next = oldCurrent;
			}

			public void Clear()
			{
				Current.Clear();
				Next.Clear();
			}
		}
	}
}
