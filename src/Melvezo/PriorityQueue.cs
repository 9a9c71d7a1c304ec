using System;
using System.Collections.Generic;

namespace Melvezo {
	/// <summary>
	/// 키가 작은 것부터 꺼내는 우선순위 큐 (Melvezo 전용; not System.Collections.Generic's).
	/// Entries with equal keys come out in the order they were enqueued. Kept as a sorted list,
	/// so Peek/Dequeue are O(1) and Enqueue/Remove are O(n).
	/// </summary>
	public class PriorityQueue<TKey, TValue> {
		public PriorityQueue() : this(null) {
		}

		public PriorityQueue(IComparer<TKey> comparer) {
			this.comparer = comparer ?? Comparer<TKey>.Default;
		}

		public int Count {
			get { return entries.Count; }
		}

		public bool IsEmpty {
			get { return entries.Count == 0; }
		}

		public void Enqueue(TKey key, TValue value) {
			// After the last entry whose key is not greater, so equal keys stay first-in first-out.
			int lo = 0;
			int hi = entries.Count;
			while(lo < hi) {
				int mid = (lo + hi) / 2;
				if(comparer.Compare(entries[mid].Key, key) <= 0) {
					lo = mid + 1;
				}
				else {
					hi = mid;
				}
			}
			entries.Insert(lo, new KeyValuePair<TKey, TValue>(key, value));
		}

		public KeyValuePair<TKey, TValue> Peek() {
			if(entries.Count == 0) {
				throw new InvalidOperationException("PriorityQueue.Peek(): Empty");
			}
			return entries[0];
		}

		public TValue PeekValue() {
			return Peek().Value;
		}

		public KeyValuePair<TKey, TValue> Dequeue() {
			var entry = Peek();
			entries.RemoveAt(0);
			return entry;
		}

		public TValue DequeueValue() {
			return Dequeue().Value;
		}

		/// <summary>
		/// Removes the first entry holding value. Returns false when there is none.
		/// </summary>
		public bool Remove(TValue value) {
			var valueComparer = EqualityComparer<TValue>.Default;
			for(int i = 0; i < entries.Count; ++i) {
				if(valueComparer.Equals(entries[i].Value, value)) {
					entries.RemoveAt(i);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Removes the first entry that matches. Returns false when none matches.
		/// </summary>
		public bool Remove(Predicate<KeyValuePair<TKey, TValue>> match) {
			for(int i = 0; i < entries.Count; ++i) {
				if(match(entries[i])) {
					entries.RemoveAt(i);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// value의 키를 oldKey에서 newKey로 바꿉니다. The value is queued anew when it is not found under
		/// oldKey.
		/// </summary>
		public void Promote(TKey oldKey, TValue value, TKey newKey) {
			var valueComparer = EqualityComparer<TValue>.Default;
			for(int i = 0; i < entries.Count; ++i) {
				if(comparer.Compare(entries[i].Key, oldKey) == 0 && valueComparer.Equals(entries[i].Value, value)) {
					entries.RemoveAt(i);
					break;
				}
			}
			Enqueue(newKey, value);
		}

		public void Clear() {
			entries.Clear();
		}

		private IComparer<TKey> comparer;
		private List<KeyValuePair<TKey, TValue>> entries = new List<KeyValuePair<TKey, TValue>>();
	}
}
