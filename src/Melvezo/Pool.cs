using System;
using System.Collections.Generic;

namespace Melvezo {
	//--------------------------------------------------------------------------------------------
	/// <summary>
	/// 타입별 객체 풀. Spawn은 반납된 객체가 있으면 재사용하고 없으면 새로 만듭니다.
	/// Not thread-safe; SyncPool is the locked version.
	/// </summary>
	public class Pool {
		public T Spawn<T>() where T : class, new() {
			var stack = typeToObjects.GetOrDefault(typeof(T));
			if(stack != null && stack.Count > 0) {
				return stack.Pop() as T;
			}
			return new T();
		}

		/// <summary>
		/// The object goes back under its runtime type; a null is ignored.
		/// </summary>
		public void Despawn(object obj) {
			if(obj == null) {
				return;
			}
			var type = obj.GetType();
			var stack = typeToObjects.GetOrDefault(type);
			if(stack == null) {
				stack = new Stack<object>();
				typeToObjects.Add(type, stack);
			}
			stack.Push(obj);
		}

		public void Clear() {
			typeToObjects.Clear();
		}

		private Dictionary<Type, Stack<object>> typeToObjects = new Dictionary<Type, Stack<object>>();
	}

	//--------------------------------------------------------------------------------------------
	/// <summary>
	/// 한 가지 타입 전용 풀.
	/// </summary>
	public class Pool<T> where T : class, new() {
		public T Spawn() {
			if(objects.Count > 0) {
				return objects.Pop();
			}
			return new T();
		}

		public void Desapwn(T obj) {
			if(obj == null) {
				return;
			}
			objects.Push(obj);
		}

		public void Clear() {
			objects.Clear();
		}

		private Stack<T> objects = new Stack<T>();
	}

	//--------------------------------------------------------------------------------------------
	/// <summary>
	/// 여러 스레드에서 쓰는 타입별 객체 풀. Every call takes the same lock.
	/// </summary>
	public class SyncPool {
		public T Spawn<T>() where T : class, new() {
			lock(lockObj) {
				return pool.Spawn<T>();
			}
		}

		public void Desapwn(object obj) {
			lock(lockObj) {
				pool.Despawn(obj);
			}
		}

		public void Clear() {
			lock(lockObj) {
				pool.Clear();
			}
		}

		private Pool pool = new Pool();
		private object lockObj = new object();
	}
}
