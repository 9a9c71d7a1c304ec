/*
 * Builds equality comparers that judge two objects only by a key taken from each, so a set or
 * dictionary treats objects with equal keys as the same. Create infers both type arguments from
 * the selector.
 */
using System;
using System.Collections.Generic;

namespace Melvezo {
	/// <summary>
	/// 선택한 키 하나로 두 객체를 비교하는 IEqualityComparer (예: Union의 key selector 버전).
	/// </summary>
	public static class PartEqualityComparer {
		public static IEqualityComparer<TSource> Create<TSource, TKey>(Func<TSource, TKey> selector) {
			return new PartEqualityComparer<TSource, TKey>(selector);
		}
	}

	public class PartEqualityComparer<TSource, TKey> : IEqualityComparer<TSource> {
		public PartEqualityComparer(Func<TSource, TKey> selector_) {
			selector = selector_;
		}

		public bool Equals(TSource x, TSource y) {
			// The selector runs again on every call, so it should return the same key for an
			// object each time.
			return keyComparer.Equals(selector(x), selector(y));
		}

		public int GetHashCode(TSource obj) {
			var key = selector(obj);
			// A null key hashes to 0, which agrees with Equals, where two null keys count as
			// equal.
			return key == null ? 0 : keyComparer.GetHashCode(key);
		}

		private Func<TSource, TKey> selector;
		private EqualityComparer<TKey> keyComparer = EqualityComparer<TKey>.Default;
	}
}
