using System.Collections.Generic;

namespace Melvezo {
	/// <summary>
	/// A map keyed by two keys, kept as a dictionary of dictionaries (Raw): Raw[key1][key2].
	/// </summary>
	public class Dictionary<TKey1, TKey2, TValue> {
		readonly IEqualityComparer<TKey2> comparer2;

		public Dictionary<TKey1, Dictionary<TKey2, TValue>> Raw { get; private set; }

		/// <summary>
		/// A null comparer means the default one for the key type.
		/// </summary>
		public Dictionary(IEqualityComparer<TKey1> comparer1, IEqualityComparer<TKey2> comparer2_) {
			Raw = new Dictionary<TKey1, Dictionary<TKey2, TValue>>(comparer1);
			comparer2 = comparer2_;
		}

		/// <summary>
		/// Throws if the key pair is already there.
		/// </summary>
		public void Add(TKey1 key1, TKey2 key2, TValue value) {
			Dictionary<TKey2, TValue> inner;
			if (!Raw.TryGetValue(key1, out inner) || inner == null) {
				inner = new Dictionary<TKey2, TValue>(comparer2);
				Raw[key1] = inner;
			}
			inner.Add(key2, value);
		}

		public bool TryGetValue(TKey1 key1, TKey2 key2, out TValue value) {
			Dictionary<TKey2, TValue> inner;
			if (Raw.TryGetValue(key1, out inner) && inner != null)
				return inner.TryGetValue(key2, out value);
			value = default(TValue);
			return false;
		}

		public bool Contains(TKey1 key1, TKey2 key2) {
			Dictionary<TKey2, TValue> inner;
			return Raw.TryGetValue(key1, out inner) && inner != null && inner.ContainsKey(key2);
		}

		public void Clear() {
			Raw.Clear();
		}
	}
}
