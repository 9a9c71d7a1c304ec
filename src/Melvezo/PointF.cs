/*
 * Float 2D point with componentwise addition and subtraction, plus scaling by a float.
 */
using System;
using UnityEngine;

namespace Melvezo {
	/// <summary>
	/// Float 2D point, convertible to and from Vector2.
	/// </summary>
	[Serializable]
	public struct PointF {
		public float x;
		public float y;

		public PointF(float x_, float y_) {
			x = x_;
			y = y_;
		}

		public static PointF operator +(PointF a, PointF b) {
			return new PointF(a.x + b.x, a.y + b.y);
		}

		public static PointF operator -(PointF a, PointF b) {
			return new PointF(a.x - b.x, a.y - b.y);
		}

		public static PointF operator *(PointF a, float s) {
			return new PointF(a.x * s, a.y * s);
		}

		/// <summary>
		/// Division follows float rules, so (2, 0) / 0 gives (Infinity, NaN).
		/// </summary>
		public static PointF operator /(PointF a, float s) {
			return new PointF(a.x / s, a.y / s);
		}

		/// <summary>
		/// Converting from a Vector2 needs a written cast. A PointF passes implicitly wherever a
		/// Vector2 is expected.
		/// </summary>
		public static explicit operator PointF(Vector2 v) {
			return new PointF(v.x, v.y);
		}

		public static implicit operator Vector2(PointF p) {
			return new Vector2(p.x, p.y);
		}

		public override string ToString() {
			return "(" + x + ", " + y + ")";
		}
	}
}
