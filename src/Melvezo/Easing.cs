/*
 * Easing curves computed as plain float math. Each curve has a normalized f(t) and an overload
 * that passes it to Scale. Scale divides the time by the duration and maps the result onto start b
 * plus change c. Inputs outside 0..1 are not clamped, except where a curve guards its own ends.
 */
using System;

namespace Melvezo {
	/// <summary>
	/// Easing curves. Each has a normalized form f(t), t in 0..1 giving 0..1, and the
	/// (t, b, c, d) form: time t of duration d (1 when omitted), start value b, change c, giving
	/// b + c * f(t / d).
	/// </summary>
	public static class Easing {
		const float PI = (float)Math.PI;

		static float Scale(Func<float, float> f, float t, float b, float c, float d) {
			// A zero or negative duration counts as finished and gives the end value b + c, so
			// there is no division by zero.
			if (d <= 0f)
				return b + c;
			return b + c * f(t / d);
		}

		public static float Linear(float t) {
			return t;
		}
		public static float Linear(float t, float b, float c, float d = 1f) {
			return Scale(Linear, t, b, c, d);
		}

		public static float CubicIn(float t) {
			return t * t * t;
		}
		public static float CubicIn(float t, float b, float c, float d = 1f) {
			return Scale(CubicIn, t, b, c, d);
		}

		public static float CubicOut(float t) {
			t -= 1f;
			return t * t * t + 1f;
		}
		public static float CubicOut(float t, float b, float c, float d = 1f) {
			return Scale(CubicOut, t, b, c, d);
		}

		public static float CubicInOut(float t) {
			if (t < 0.5f)
				return 4f * t * t * t;
			// Maps t in 0.5..1 to -1..0, so the second half is a cubic-out curve halved and lifted
			// by 1. At t = 0.75, t becomes -0.5, and 0.5 * -0.125 + 1 = 0.9375.
			t = 2f * t - 2f;
			return 0.5f * t * t * t + 1f;
		}
		public static float CubicInOut(float t, float b, float c, float d = 1f) {
			return Scale(CubicInOut, t, b, c, d);
		}

		public static float QuintIn(float t) {
			return t * t * t * t * t;
		}
		public static float QuintIn(float t, float b, float c, float d = 1f) {
			return Scale(QuintIn, t, b, c, d);
		}

		public static float QuintOut(float t) {
			t -= 1f;
			return t * t * t * t * t + 1f;
		}
		public static float QuintOut(float t, float b, float c, float d = 1f) {
			return Scale(QuintOut, t, b, c, d);
		}

		public static float ExpoIn(float t) {
			// 2^(10(t-1)) is still 1/1024 at t = 0, so t <= 0 is pinned to exactly 0.
			return t <= 0f ? 0f : (float)Math.Pow(2.0, 10.0 * (t - 1.0));
		}
		public static float ExpoIn(float t, float b, float c, float d = 1f) {
			return Scale(ExpoIn, t, b, c, d);
		}

		public static float ExpoOut(float t) {
			return t >= 1f ? 1f : 1f - (float)Math.Pow(2.0, -10.0 * t);
		}
		public static float ExpoOut(float t, float b, float c, float d = 1f) {
			return Scale(ExpoOut, t, b, c, d);
		}

		public static float CircIn(float t) {
			return 1f - (float)Math.Sqrt(Math.Max(0f, 1f - t * t));
		}
		public static float CircIn(float t, float b, float c, float d = 1f) {
			return Scale(CircIn, t, b, c, d);
		}

		public static float CircOut(float t) {
			t -= 1f;
			return (float)Math.Sqrt(Math.Max(0f, 1f - t * t));
		}
		public static float CircOut(float t, float b, float c, float d = 1f) {
			return Scale(CircOut, t, b, c, d);
		}

		public static float CircInOut(float t) {
			if (t < 0.5f)
				return 0.5f * CircIn(2f * t);
			return 0.5f * CircOut(2f * t - 1f) + 0.5f;
		}
		public static float CircInOut(float t, float b, float c, float d = 1f) {
			return Scale(CircInOut, t, b, c, d);
		}

		/// <summary>
		/// Overshoot constant: BackIn dips below 0 before rising. At t = 0.5 it gives 0.25 *
		/// (1.35079 - 1.70158) ≈ -0.0877.
		/// </summary>
		const float BACK = 1.70158f;

		public static float BackIn(float t) {
			return t * t * ((BACK + 1f) * t - BACK);
		}
		public static float BackIn(float t, float b, float c, float d = 1f) {
			return Scale(BackIn, t, b, c, d);
		}

		public static float BackOut(float t) {
			t -= 1f;
			return t * t * ((BACK + 1f) * t + BACK) + 1f;
		}
		public static float BackOut(float t, float b, float c, float d = 1f) {
			return Scale(BackOut, t, b, c, d);
		}

		public static float ElasticOut(float t) {
			if (t <= 0f)
				return 0f;
			if (t >= 1f)
				return 1f;
			// p is the period in normalized time. Shifting by p / 4 makes the sine -1 at t = 0, so
			// the formula starts at 0 and matches the guard above.
			const float p = 0.3f;
			return (float)Math.Pow(2.0, -10.0 * t) * (float)Math.Sin((t - p / 4f) * (2f * PI) / p) + 1f;
		}
		public static float ElasticOut(float t, float b, float c, float d = 1f) {
			return Scale(ElasticOut, t, b, c, d);
		}
	}
}
