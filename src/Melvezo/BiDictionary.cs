/*
 * Keeps two dictionaries in step so that each first value maps to exactly one second value and
 * back. Add and RemoveFirst change both sides together. JSON holds only the forward map, and the
 * OnDeserialized callback rebuilds the reverse map after reading.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Melvezo {
	/// <summary>
	/// One-to-one map usable from either side. In JSON only the first-to-second map is written
	/// ({"first":"second",...}); the reverse is rebuilt after reading.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class BiDictionary<TFirst, TSecond> : IEnumerable<KeyValuePair<TFirst, TSecond>> {
		[JsonProperty("Map")]
		Dictionary<TFirst, TSecond> firstToSecond = new Dictionary<TFirst, TSecond>();
		/// <summary>
		/// It has no JsonProperty, so with OptIn it is never written to JSON.
		/// </summary>
		Dictionary<TSecond, TFirst> secondToFirst = new Dictionary<TSecond, TFirst>();

		/// <summary>
		/// Edits made through this dictionary are not mirrored in secondToFirst.
		/// </summary>
		public Dictionary<TFirst, TSecond> FirstToSecond { get { return firstToSecond; } }

		/// <summary>
		/// Throws if either value is already mapped.
		/// </summary>
		public void Add(TFirst first, TSecond second) {
			// Both sides are checked before either one is changed, so a failed Add leaves the maps
			// in step.
			if (firstToSecond.ContainsKey(first) || secondToFirst.ContainsKey(second))
				throw new System.ArgumentException("BiDictionary.Add(): duplicated: " + first + " / " + second);
			firstToSecond.Add(first, second);
			secondToFirst.Add(second, first);
		}

		public TSecond GetOrDefaultByFirst(TFirst first) {
			TSecond second;
			// A missing key gives default(TSecond), e.g. 0 for int, which looks the same as a
			// stored 0.
			return firstToSecond.TryGetValue(first, out second) ? second : default(TSecond);
		}

		public TFirst GetOrDefaultBySecond(TSecond second) {
			TFirst first;
			return secondToFirst.TryGetValue(second, out first) ? first : default(TFirst);
		}

		public TSecond ToSecondOrDefault(TFirst first) {
			return GetOrDefaultByFirst(first);
		}

		public TFirst ToFirstOrDefault(TSecond second) {
			return GetOrDefaultBySecond(second);
		}

		public bool TryGetValueSecond(TSecond second, out TFirst first) {
			return secondToFirst.TryGetValue(second, out first);
		}

		public bool RemoveFirst(TFirst first) {
			TSecond second;
			if (!firstToSecond.TryGetValue(first, out second))
				return false;
			// The paired second is removed as well, keeping the reverse map in step.
			firstToSecond.Remove(first);
			secondToFirst.Remove(second);
			return true;
		}

		public void Clear() {
			firstToSecond.Clear();
			secondToFirst.Clear();
		}

		/// <summary>
		/// This returns the struct enumerator, so a foreach over the type itself does not box.
		/// </summary>
		public Dictionary<TFirst, TSecond>.Enumerator GetEnumerator() {
			return firstToSecond.GetEnumerator();
		}

		IEnumerator<KeyValuePair<TFirst, TSecond>> IEnumerable<KeyValuePair<TFirst, TSecond>>.GetEnumerator() {
			return firstToSecond.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return firstToSecond.GetEnumerator();
		}

		[OnDeserialized]
		void OnDeserialized(StreamingContext context) {
			// Indexer assignment is used here, so duplicate second values in the JSON leave one
			// first for that second instead of throwing as Add would.
			secondToFirst.Clear();
			foreach (var kv in firstToSecond)
				secondToFirst[kv.Value] = kv.Key;
		}
	}
}
