/*
 * Tags each managed thread with a type and name kept in a named thread-local data slot. Initialize
 * sets the tag once per thread. Later calls return false, and they also log an error if they ask
 * for a different type or name. The static getters read the current thread's tag, falling back to
 * Unassigned or an empty name when none is set.
 */
using System;
using System.Threading;
using UnityEngine;
using ManagedThread = System.Threading.Thread;

namespace Melvezo
{
	public class ThreadInfo
	{
		const string DATASLOT_NAME = "ThreadInfo";
		static LocalDataStoreSlot slot = ManagedThread.GetNamedDataSlot(DATASLOT_NAME);

		public ThreadType ThreadType = ThreadType.Unknown;
		public string Name;

		public static ThreadInfo Current
		{
			get
			{
				return ManagedThread.GetData(slot) as ThreadInfo;
			}
		}

		public static bool Initialize(ThreadType type, string name = null)
		{
			var info = ManagedThread.GetData(slot) as ThreadInfo;
			if (info != null)
			{
				if (info.ThreadType != type || info.Name != name)
					Debug.LogError("ThreadInfo.Initialize(): Can't change thread type.");
                
				return false;
			}

			info = new ThreadInfo();
			info.ThreadType = type;
			info.Name = name;

			ManagedThread.SetData(slot, info);
			return true;
		}

		public static ThreadType GetThreadType()
		{
			var current = Current;
			return (current == null) ? ThreadType.Unassigned : current.ThreadType;
		}

		public static bool IsMain()
		{
			return GetThreadType() == ThreadType.Main;
		}

		public static string GetName()
		{
			var current = Current;
			return (current == null) ? string.Empty : current.Name;
		}

		public static int GetId()
		{
			return ManagedThread.CurrentThread.ManagedThreadId;
		}
	}
}
