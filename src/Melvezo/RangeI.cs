using System;

namespace Melvezo {
	/// <summary>
	/// Inclusive integer range [min, max]. Width is max - min, so a one-value range has width 0.
	/// </summary>
	[Serializable]
	public struct RangeI {
		public int min;
		public int max;

		public RangeI(int min_, int max_) {
			min = min_;
			max = max_;
		}

		public int Width { get { return max - min; } }

		public bool IsContained(int value) {
			return min <= value && value <= max;
		}

		public override string ToString() {
			return "[" + min + ", " + max + "]";
		}
	}
}
