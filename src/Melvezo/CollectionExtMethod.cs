using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Melvezo {
	/// <summary>
	/// Dictionary helpers.
	/// </summary>
	public static class DictionaryExtMethod {
		public static TValue GetOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dic, TKey key) {
			TValue value;
			return dic.TryGetValue(key, out value) ? value : default(TValue);
		}

		public static TValue GetOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dic, TKey key, TValue defaultValue) {
			TValue value;
			return dic.TryGetValue(key, out value) ? value : defaultValue;
		}

		/// <summary>
		/// The value for the key; a new one is made and added when there is none.
		/// </summary>
		public static TValue GetOrNew<TKey, TValue>(this Dictionary<TKey, TValue> dic, TKey key) where TValue : new() {
			TValue value;
			if (!dic.TryGetValue(key, out value)) {
				value = new TValue();
				dic.Add(key, value);
			}
			return value;
		}

		/// <summary>
		/// Sets the value for the key; true when the key was new.
		/// </summary>
		public static bool AddOrUpdate<TKey, TValue>(this Dictionary<TKey, TValue> dic, TKey key, TValue value) {
			bool added = !dic.ContainsKey(key);
			dic[key] = value;
			return added;
		}

		/// <summary>
		/// Moves the value of oldKey to newKey; false when oldKey is missing or newKey is taken.
		/// </summary>
		public static bool Rename<TKey, TValue>(this Dictionary<TKey, TValue> dic, TKey oldKey, TKey newKey) {
			TValue value;
			if (!dic.TryGetValue(oldKey, out value) || dic.ContainsKey(newKey))
				return false;
			dic.Remove(oldKey);
			dic.Add(newKey, value);
			return true;
		}

		/// <summary>
		/// Logs every key and value.
		/// </summary>
		public static void Dump<TKey, TValue>(this Dictionary<TKey, TValue> dic) {
			var sb = new StringBuilder();
			sb.Append("Dictionary<").Append(typeof(TKey).Name).Append(", ").Append(typeof(TValue).Name).Append(">: ").Append(dic.Count);
			foreach (var kv in dic)
				sb.Append('\n').Append(kv.Key).Append(" : ").Append(kv.Value);
			Debug.Log(sb.ToString());
		}
	}

	/// <summary>
	/// List helpers. The Switching removals move the last element into the hole (order is not
	/// kept, no shifting).
	/// </summary>
	public static class ListExtMethod {
		/// <summary>
		/// Cuts the list down to at most count entries.
		/// </summary>
		public static void Crop<T>(this List<T> list, int count) {
			if(list.Count > count) {
				list.RemoveRange(count, list.Count - count);
			}
		}

		public static bool IsEmpty<T>(this List<T> list) {
			return list.Count == 0;
		}

		public static T LastElement<T>(this List<T> list) {
			return list[list.Count - 1];
		}

		/// <summary>
		/// Removes and returns the last element.
		/// </summary>
		public static T RemoveLast<T>(this List<T> list) {
			int last = list.Count - 1;
			T item = list[last];
			list.RemoveAt(last);
			return item;
		}

		/// <summary>
		/// Adds the item unless the list already has it; true when added.
		/// </summary>
		public static bool AddIfNotExist<T>(this List<T> list, T item) {
			if (list.Contains(item))
				return false;
			list.Add(item);
			return true;
		}

		/// <summary>
		/// Appends count new instances of T.
		/// </summary>
		public static void FillNewElement<T>(this List<T> list, int count) where T : new() {
			for (int i = 0; i < count; ++i)
				list.Add(new T());
		}

		/// <summary>
		/// Appends count default values.
		/// </summary>
		public static void Fill<T>(this List<T> list, int count) {
			for (int i = 0; i < count; ++i)
				list.Add(default(T));
		}

		/// <summary>
		/// A random element.
		/// </summary>
		public static T Range<T>(this List<T> list) {
			return list[UnityEngine.Random.Range(0, list.Count)];
		}

		/// <summary>
		/// Inserts before the first element for which insertBefore is true, else appends.
		/// </summary>
		public static void InsertOrAdd<T>(this List<T> list, T item, Predicate<T> insertBefore) {
			int index = list.FindIndex(insertBefore);
			if (index < 0)
				list.Add(item);
			else
				list.Insert(index, item);
		}

		/// <summary>
		/// Inserts at index, or appends when index is negative or past the end.
		/// </summary>
		public static void InsertOrAdd<T>(this List<T> list, int index, T item) {
			if (index < 0 || index >= list.Count)
				list.Add(item);
			else
				list.Insert(index, item);
		}

		public static bool SwitchingRemove<T>(this List<T> list, T item) {
			int index = list.IndexOf(item);
			if (index < 0)
				return false;
			list.SwitchingRemoveAt(index);
			return true;
		}

		public static void SwitchingRemoveAt<T>(this List<T> list, int index) {
			int last = list.Count - 1;
			list[index] = list[last];
			list.RemoveAt(last);
		}

		public static bool SwitchingRemove(this IList list, object item) {
			int index = list.IndexOf(item);
			if (index < 0)
				return false;
			int last = list.Count - 1;
			list[index] = list[last];
			list.RemoveAt(last);
			return true;
		}
	}
}
