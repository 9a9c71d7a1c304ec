using System.Collections.Generic;

namespace Melvezo {
	/// <summary>
	/// A request's routing token across a channel: tokens with the same Value are equal, so one
	/// received from the remote matches the one sent.
	/// </summary>
	public class TokenFilter {
		public int Value { get; internal set; }

		public TokenFilter(int value) {
			Value = value;
		}

		public override bool Equals(object obj) {
			var other = obj as TokenFilter;
			return other != null && other.Value == Value;
		}

		public override int GetHashCode() {
			return Value;
		}

		public override string ToString() {
			return "Token(" + Value + ")";
		}
	}

	/// <summary>
	/// Hands out TokenFilters: SpawnNew numbers them upward from the seed, SpawnExplicit gives one
	/// with a given value; despawned ones are reused.
	/// </summary>
	public class TokenFilterBag {
		int next;
		readonly List<TokenFilter> free = new List<TokenFilter>();

		public TokenFilterBag() {
		}

		public TokenFilterBag(int seed) {
			next = seed;
		}

		public void SetSeed(int seed) {
			next = seed;
		}

		public TokenFilter SpawnNew() {
			return SpawnExplicit(next++);
		}

		public TokenFilter SpawnExplicit(int value) {
			if (free.Count == 0)
				return new TokenFilter(value);
			var token = free[free.Count - 1];
			free.RemoveAt(free.Count - 1);
			token.Value = value;
			return token;
		}

		public void Despawn(TokenFilter token) {
			if (token != null)
				free.Add(token);
		}
	}
}
