using System;

namespace Melvezo {
	/// <summary>
	/// Numeric helpers: proportional mapping, clamping, linear/exponential conversion.
	/// </summary>
	public static class Number {
		/// <summary>
		/// Maps value from the range a0..a1 onto b0..b1 linearly (not clamped). When a0 == a1
		/// the result is b1.
		/// </summary>
		public static float Proportion(float a0, float value, float a1, float b0, float b1) {
			if (a1 == a0)
				return b1;
			return b0 + (value - a0) * (b1 - b0) / (a1 - a0);
		}

		/// <summary>
		/// a : b = c : x, gives x = b * c / a.
		/// </summary>
		public static float Proportion(float a, float b, float c) {
			return b * c / a;
		}

		public static int Clamp(int min, int value, int max) {
			return value < min ? min : (value > max ? max : value);
		}

		public static float Clamp(float min, float value, float max) {
			return value < min ? min : (value > max ? max : value);
		}

		/// <summary>
		/// linear 0..1 to min..max on an exponential scale: min * (max / min) ^ linear.
		/// </summary>
		public static float LinearToExponential(float min, float max, float linear) {
			return min * (float)Math.Pow(max / min, linear);
		}

		/// <summary>
		/// Inverse of LinearToExponential: value in min..max to 0..1.
		/// </summary>
		public static float ExponentialToLinear(float min, float max, float value) {
			return (float)(Math.Log(value / min) / Math.Log(max / min));
		}
	}
}
