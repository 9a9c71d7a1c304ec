using System;

namespace Melvezo {
	/// <summary>
	/// Float rectangle by its edges (top &lt;= bottom). Setting Size keeps left/top; setting Center
	/// moves the rectangle and keeps its size.
	/// </summary>
	[Serializable]
	public struct RectF {
		public float left;
		public float top;
		public float right;
		public float bottom;

		public static readonly RectF ZeroRect = new RectF(0f, 0f, 0f, 0f);

		public RectF(float left_, float top_, float right_, float bottom_) {
			left = left_;
			top = top_;
			right = right_;
			bottom = bottom_;
		}

		public float Left { get { return left; } set { left = value; } }
		public float Top { get { return top; } set { top = value; } }
		public float Right { get { return right; } set { right = value; } }
		public float Bottom { get { return bottom; } set { bottom = value; } }

		public PointF Size {
			get { return new PointF(right - left, bottom - top); }
			set {
				right = left + value.x;
				bottom = top + value.y;
			}
		}

		public PointF Center {
			get { return new PointF((left + right) * 0.5f, (top + bottom) * 0.5f); }
			set { SetCenter(value.x, value.y); }
		}

		public void SetCenter(float x, float y) {
			float halfW = (right - left) * 0.5f;
			float halfH = (bottom - top) * 0.5f;
			left = x - halfW;
			right = x + halfW;
			top = y - halfH;
			bottom = y + halfH;
		}

		/// <summary>
		/// Moves this rectangle (size unchanged) so that it lies inside bound; where it is larger
		/// than bound, its left/top edge is aligned with bound's.
		/// </summary>
		public void Bound(RectF bound) {
			float dx = 0f;
			if (right > bound.right)
				dx = bound.right - right;
			if (left + dx < bound.left)
				dx = bound.left - left;

			float dy = 0f;
			if (bottom > bound.bottom)
				dy = bound.bottom - bottom;
			if (top + dy < bound.top)
				dy = bound.top - top;

			left += dx;
			right += dx;
			top += dy;
			bottom += dy;
		}

		public override string ToString() {
			return "(" + left + ", " + top + ", " + right + ", " + bottom + ")";
		}
	}
}
