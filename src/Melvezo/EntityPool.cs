using System.Collections.Generic;
using UnityEngine;

namespace Melvezo {
	/// <summary>
	/// ResettableEntity를 재사용하는 풀. Spawn takes a pooled instance (or a new one) and runs its
	/// Setup; Despawn cleans it up and keeps it for the next Spawn. Setup that fails still gives
	/// the instance back, uninitialized.
	/// </summary>
	public static class EntityPool<T> where T : EntityBase, new() {
		public static T Spawn() {
			var e = Take();
			var resettable = e as IResettableEntity;
			if(resettable == null) {
				Debug.LogError("EntityPool.Spawn(): Not IResettableEntity: " + typeof(T).FullName);
				return e;
			}
			resettable.Setup();
			return e;
		}

		public static T Spawn<T1>(T1 arg1) {
			var e = Take();
			var resettable = e as IResettableEntity<T1>;
			if(resettable == null) {
				Debug.LogError("EntityPool.Spawn(): Not IResettableEntity<T1>: " + typeof(T).FullName);
				return e;
			}
			resettable.Setup(arg1);
			return e;
		}

		public static T Spawn<T1, T2>(T1 arg1, T2 arg2) {
			var e = Take();
			var resettable = e as IResettableEntity<T1, T2>;
			if(resettable == null) {
				Debug.LogError("EntityPool.Spawn(): Not IResettableEntity<T1, T2>: " + typeof(T).FullName);
				return e;
			}
			resettable.Setup(arg1, arg2);
			return e;
		}

		public static T Spawn<T1, T2, T3>(T1 arg1, T2 arg2, T3 arg3) {
			var e = Take();
			var resettable = e as IResettableEntity<T1, T2, T3>;
			if(resettable == null) {
				Debug.LogError("EntityPool.Spawn(): Not IResettableEntity<T1, T2, T3>: " + typeof(T).FullName);
				return e;
			}
			resettable.Setup(arg1, arg2, arg3);
			return e;
		}

		/// <summary>
		/// A null or already pooled entity is ignored.
		/// </summary>
		public static void Despawn(T e) {
			if(e == null || pooled.Contains(e)) {
				return;
			}
			e.Cleanup();
			pooled.Add(e);
			objects.Push(e);
		}

		public static void Clear() {
			objects.Clear();
			pooled.Clear();
		}

		private static T Take() {
			if(objects.Count > 0) {
				var e = objects.Pop();
				pooled.Remove(e);
				return e;
			}
			return new T();
		}

		private static Stack<T> objects = new Stack<T>();
		private static HashSet<T> pooled = new HashSet<T>();
	}
}
