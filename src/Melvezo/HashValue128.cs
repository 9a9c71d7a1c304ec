using System;

namespace Melvezo {
	/// <summary>
	/// A 128-bit hash as two 64-bit halves. From a 16-byte hash result, Lo is bytes 0-7 and Hi
	/// bytes 8-15, each little-endian.
	/// </summary>
	[Serializable]
	public struct HashValue128 : IEquatable<HashValue128> {
		public long Lo;
		public long Hi;

		public static explicit operator HashValue128(byte[] bytes) {
			if (bytes == null || bytes.Length < 16)
				throw new ArgumentException("HashValue128: 16 bytes needed");
			return new HashValue128 {
				Lo = BitConverter.ToInt64(bytes, 0),
				Hi = BitConverter.ToInt64(bytes, 8),
			};
		}

		public static bool operator ==(HashValue128 a, HashValue128 b) {
			return a.Lo == b.Lo && a.Hi == b.Hi;
		}

		public static bool operator !=(HashValue128 a, HashValue128 b) {
			return !(a == b);
		}

		public bool Equals(HashValue128 other) {
			return this == other;
		}

		public override bool Equals(object obj) {
			return obj is HashValue128 && this == (HashValue128)obj;
		}

		public override int GetHashCode() {
			return Lo.GetHashCode() ^ Hi.GetHashCode();
		}

		public override string ToString() {
			return Hi.ToString("x16") + Lo.ToString("x16");
		}
	}
}
