namespace Melvezo {
	/// <summary>
	/// Number helpers as extension methods (see Number and MathfEx).
	/// </summary>
	public static class NumberExtMethod {
		/// <summary>
		/// The next index in 0..count-1, wrapping to 0 after the last (and from -1).
		/// </summary>
		public static int RotateInc(this int index, int count) {
			return (index + 1) % count;
		}

		/// <summary>
		/// Number.Proportion with this value as a0.
		/// </summary>
		public static float Proportion(this int a0, float value, float a1, float b0, float b1) {
			return Number.Proportion(a0, value, a1, b0, b1);
		}

		public static bool IsInt(this float value) {
			return MathfEx.IsInt(value);
		}

		public static float Distance(this float a, float b) {
			return MathfEx.Distance(a, b);
		}
	}
}
