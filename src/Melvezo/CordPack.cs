/*
 * Keeps a lock-guarded registry of running Cords by thread id and by name, and stops them all
 * together at shutdown. Cords register themselves in Run and unregister at the end of their loop
 * or in Abort. Cleanup asks every Cord to stop, waits a fixed time, and can abort those still
 * registered.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Melvezo
{
	public class CordPack
	{
		const int						DEFAULT_STOP_WAIT_MS		=	100;

		private object					lockObj				=	new object();

		private Dictionary<int, Cord>	idToCord			=	new Dictionary<int, Cord>();
		private Dictionary<string, Cord>	nameToCord		=	new Dictionary<string, Cord>();

		public bool IsInitialized { get; private set; }



		public CordPack()
		{
		}


		public bool Initialize()
		{
			if (IsInitialized)
				return	true;

			// Done once: when already initialized, Initialize returns before reaching this.
			ExecutionContextEx.SuppressFlow();
			IsInitialized				=	true;
			return	true;
		}

		public void Cleanup(int stopWaitTime = DEFAULT_STOP_WAIT_MS, bool forceAbort = false)
		{
			if (!IsInitialized)
				return;

			// will stop
			int		count;
			lock (lockObj)
			{
				count	=	idToCord.Count;
				foreach (KeyValuePair<int, Cord> pair in idToCord)
				{
					Cord		cord	=	pair.Value;
					// Only queues the stop; each Cord leaves its loop on its own thread and
					// unregisters itself.
					cord.Queue.EnqueueDispatch(null, new Cord.StopCall());
				}
			}

			// With no Cords there is nothing to wait for, and IsInitialized is left as it was.
			if (count == 0)
				return;

			// Gives Cords stopWaitTime milliseconds, 100 by default, to stop before any forced
			// abort.
			Thread.Sleep(stopWaitTime);

			// force aborting
			if (forceAbort)
			{
				lock (lockObj)
				{
					foreach (KeyValuePair<int, Cord> pair in idToCord)
					{
						Cord		cord	=	pair.Value;
						cord.Abort();
					}

					idToCord.Clear();
					nameToCord.Clear();
				}
			}
			
			IsInitialized					=	false;
		}

		public bool Register(Cord cord)
		{
			lock (lockObj)
			{
				string		name	=	cord.Name;
				if (!name.IsNullOrEmpty())
				{
					// Only non-empty names are indexed, and a second Cord with the same name is
					// refused.
					if (nameToCord.GetOrDefault(name) != null)
					{
						Debug.LogError("CordPack.Register(): Name already exist. " + name);
						return	false;
					}
				}

				// Dictionary.Add throws if the id is already present.
				idToCord.Add(cord.Id, cord);
				if (!name.IsNullOrEmpty())
					nameToCord.Add(name, cord);
			}

			return	true;
		}

		public bool Unregister(Cord cord)
		{
			lock (lockObj)
			{
				lock (lockObj)
				{
					if (!idToCord.Remove(cord.Id))
					{
						Debug.LogError("CordPack.Unregister(): No such Cord: " + cord.Id + " / " + cord.Name);
						return	false;
					}

					if (!cord.Name.IsNullOrEmpty())
						nameToCord.Remove(cord.Name);
				}
			}

			return	true;
		}

		public bool TryGet(int id, out Cord cord)
		{
			lock (lockObj)
			{
				return	idToCord.TryGetValue(id, out cord);
			}
		}

		public bool TryGet(string name, out Cord cord)
		{
			lock (lockObj)
			{
				return	nameToCord.TryGetValue(name, out cord);
			}
		}

		public string Dump()
		{
			StringBuilder		strBuilder	=	new StringBuilder();

			lock (lockObj)
			{
				strBuilder.AppendFormat("Count: {0}\n", idToCord.Count);
				foreach (KeyValuePair<int, Cord> pair in idToCord)
				{
					Cord		cord	=	pair.Value;
					strBuilder.AppendFormat("  Id: {0}, Name: {1}, Running: {2}\n",
						cord.Id, cord.Name, cord.IsRunning);
				}
			}
			return	strBuilder.ToString();
		}
	}
}
