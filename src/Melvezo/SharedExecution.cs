/*
 * Runs callbacks on one background thread, each fired when its WaitHandle is signaled. Register
 * and Unregister only append to newRoutines under a lock and set newRoutineCommandEvent. The
 * thread then merges them into routines and rebuilds the WaitAny array, whose first two slots are
 * the exit and new-routine events. Cleanup sets the exit event and spins until the thread marks
 * itself terminated, aborting it once the wait time passes. When Platform.IsThreadSupported is
 * true, every public method returns early.
 */
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace Melvezo
{
	public class SharedExecution
	{
		public class Routine
		{
			public WaitHandle Handle;
			public System.Action Action;
			public bool Delete;
		}

		const float DEFAULT_WAIT_TIME = 0.2f;

		/// <summary>
		/// Slot layout of entireHandles: routine i sits at RoutineBase + i, so three routines give
		/// a five-handle array.
		/// </summary>
		enum Index
		{
			ExitCommand = 0,
			NewServiceCommand,
			RoutineBase,
		}
		
		/// <summary>
		/// Set only by ThreadCleanup; Cleanup spins on it.
		/// </summary>
		bool threadTerminated;
		Thread thread;
		AutoResetEvent exitCommandEvent;
		AutoResetEvent newRoutineCommandEvent;
		WaitHandle[] entireHandles;

		object newRoutineLock = new object();
		List<Routine> newRoutines = new List<Routine>();

		List<Routine> routines = new List<Routine>();

		public bool IsInitialized
		{
			get { return thread != null; }
		}

		public bool Initialize()
		{
			if (Platform.IsThreadSupported)
				return false;

			lock (newRoutineLock)
			{
				if (IsInitialized)
					return false;

				exitCommandEvent = new AutoResetEvent(false);
				newRoutineCommandEvent = new AutoResetEvent(false);
				threadTerminated = false;

				thread = new Thread(MainWrap);
				thread.Name = "SharedExecution";
				thread.Start();

				return true;
			}
		}

		public void Cleanup(float waitTime = DEFAULT_WAIT_TIME)
		{
			if (Platform.IsThreadSupported)
				return;

			lock (newRoutineLock)
			{
				if (IsInitialized == false)
					return;

				if (newRoutines.Count > 0)
				{
					Debug.LogWarning("SharedExecution.ThreadCleanup(): Remained newRoutines.Count: " + newRoutines.Count);
					newRoutines.Clear();
				}
				
				exitCommandEvent.Set();

				// A waitTime of zero or less falls back to 0.2 seconds. The lock stays held while
				// spinning, so Register and Unregister wait until the thread ends or is aborted.
				var time = TimeTracker.Create(waitTime <= 0.0f ? DEFAULT_WAIT_TIME : waitTime, ClockType.DateTime);
				while (threadTerminated == false)
				{
					if (time.IsIntervalOver)
					{
						Debug.LogError("SharedExecution.Cleanup(): Thread not exited. Abort.");
						thread.Abort();
						ThreadCleanup();
						break;
					}

					Thread.Sleep(0);
				}
			}
		}

		public void Register(WaitHandle handle, System.Action action)
		{
			if (Platform.IsThreadSupported)
			{
				Debug.LogError("SharedExecution.Register(): WebGL doesn't support Thread");
				return;
			}

			if (handle == null || action == null)
			{
				Debug.LogError("SharedExecution.Register(): Invalid Parameters");
				return;
			}

			var r = new Routine();
			r.Handle = handle;
			r.Action = action;

			lock (newRoutineLock)
			{
				if (IsInitialized == false)
				{
					Debug.LogError("SharedExecution.Register(): Accessing after cleaning up.");
					return;
				}

				newRoutines.Add(r);
				newRoutineCommandEvent.Set();
			}
		}

		public bool Unregister(WaitHandle handle, System.Action action)
		{
			if (Platform.IsThreadSupported)
			{
				Debug.LogError("SharedExecution.Unregister(): WebGL doesn't support Thread");
				return false;
			}

			if (handle == null || action == null)
			{
				Debug.LogError("SharedExecution.Register(): Invalid Parameters");
				return false;
			}

			var r = new Routine();
			r.Handle = handle;
			r.Action = action;
			r.Delete = true;

			lock (newRoutineLock)
			{
				if (IsInitialized == false)
				{
					Debug.LogError("SharedExecution.Register(): Accessing after cleaning up.");
					return false;
				}

				// An Unregister whose handle matches a registration still waiting to merge just
				// cancels it. Otherwise a delete record is queued for the thread.
				for (int i = 0; i < newRoutines.Count; ++i)
				{
					var v = newRoutines[i];
					if (v.Handle == r.Handle)
					{
						newRoutines.RemoveAt(i);
						return true;
					}
				}

				newRoutines.Add(r);
				newRoutineCommandEvent.Set();
			}

			return true;
		}

		void MainWrap()
		{
			try
			{
				Main();
			}
			catch (System.Exception e)
			{
				Debug.LogException(e);
			}
		}

		void Main()
		{
			PrepareHandles();

			while (true)
			{
				// WaitAny reports the lowest signaled index, so exit wins over new routines, which
				// win over routine handles.
				int index = WaitHandle.WaitAny(entireHandles);

				if (index == (int)Index.ExitCommand)
					break;

				if (index == (int)Index.NewServiceCommand)
				{
					MergeServiceCalls();
					PrepareHandles();
				}
				else
				{
					// For example, index 3 maps to routines[1].
					int routineIndex = index - (int)Index.RoutineBase;
					var s = routines[routineIndex];

					try
					{
						s.Action();
					}
					catch (System.Exception e)
					{
						Debug.LogException(e);
						// A routine whose action throws is removed, and the array is rebuilt so
						// indices stay aligned.
						routines.RemoveAt(routineIndex);
						PrepareHandles();
					}
				}
			}

			ThreadCleanup();
		}

		void PrepareHandles()
		{
			// Rebuilt after every change to routines, because WaitAny positions must line up with
			// list positions.
			entireHandles = new WaitHandle[(int)Index.RoutineBase + routines.Count];
			entireHandles[(int)Index.ExitCommand] = exitCommandEvent;
			entireHandles[(int)Index.NewServiceCommand] = newRoutineCommandEvent;

			for (int i = 0; i < routines.Count; ++i)
				entireHandles[(int)Index.RoutineBase + i] = routines[i].Handle;
		}

		void MergeServiceCalls()
		{
			lock (newRoutineLock)
			{
				for (int i = 0; i < newRoutines.Count; ++i)
				{
					var v = newRoutines[i];

					if (v.Delete)
					{
						bool success = false;

						// The first routine with the same handle is removed; the action isn't
						// compared.
						for (int j = 0; j < routines.Count; ++j)
						{
							var r = routines[j];

							if (r.Handle == v.Handle)
							{
								routines.RemoveAt(j);
								success = true;
								break;
							}
						}

						if (success == false)
							Debug.LogError("SharedExecution.MergeServiceCalls(): Failed to unregister");
					}
					else
					{
						routines.Add(v);
					}
				}

				newRoutines.Clear();
			}
		}

		void ThreadCleanup()
		{
			if (exitCommandEvent != null)
			{
				exitCommandEvent.Close();
				exitCommandEvent = null;
			}

			if (newRoutineCommandEvent != null)
			{
				newRoutineCommandEvent.Close();
				newRoutineCommandEvent = null;
			}
			
			if (routines.Count > 0)
			{
				Debug.LogWarning("SharedExecution.ThreadCleanup(): Remained routines.Count: " + routines.Count);
				routines.Clear();
			}

			// A null thread makes IsInitialized false, and the flag releases Cleanup's spin.
			thread = null;
			threadTerminated = true;
		}
	}
}
