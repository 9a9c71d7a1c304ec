using System.Collections.Generic;

namespace Melvezo {
	/// <summary>
	/// Keeps the last Capacity lines appended; older ones are dropped.
	/// </summary>
	public class Lines<T> {
		public readonly int Capacity;

		T[] buffer;
		int head;	// index of the oldest line
		int count;

		public Lines(int capacity_) {
			Capacity = capacity_ > 0 ? capacity_ : 1;
			buffer = new T[Capacity];
		}

		public int Count { get { return count; } }

		public void Append(T line) {
			if (count < Capacity) {
				buffer[(head + count) % Capacity] = line;
				++count;
			} else {
				buffer[head] = line;
				head = (head + 1) % Capacity;
			}
		}

		/// <summary>
		/// 0 is the newest line, Count - 1 the oldest kept.
		/// </summary>
		public T GetLatestLine(int index) {
			if (index < 0 || index >= count)
				throw new System.ArgumentOutOfRangeException("index");
			return buffer[(head + count - 1 - index) % Capacity];
		}

		public void Clear() {
			for (int i = 0; i < buffer.Length; ++i)
				buffer[i] = default(T);
			head = 0;
			count = 0;
		}
	}
}
