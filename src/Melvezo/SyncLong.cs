using System.Threading;

namespace Melvezo {
	/// <summary>
	/// Interlocked로 읽고 쓰는 long 값.
	/// </summary>
	public class SyncLong {
		private long value;

		public SyncLong(long value_ = 0) {
			value = value_;
		}

		public long Value {
			get { return Interlocked.Read(ref value); }
		}

		public void Set(long value_) {
			Interlocked.Exchange(ref value, value_);
		}

		/// <summary>
		/// Adds one and returns the new value.
		/// </summary>
		public long Increase() {
			return Interlocked.Increment(ref value);
		}
	}
}
