using System;

namespace Melvezo {
	/// <summary>
	/// Integer rectangle by its edges (y grows downward, top &lt;= bottom). The edges are inclusive
	/// cells, and Width/Height are the edge differences (right - left, bottom - top).
	/// </summary>
	[Serializable]
	public struct RectI {
		public int left;
		public int top;
		public int right;
		public int bottom;

		public static readonly RectI ZeroRect = new RectI(0, 0, 0, 0);

		public RectI(int left_, int top_, int right_, int bottom_) {
			left = left_;
			top = top_;
			right = right_;
			bottom = bottom_;
		}

		/// <summary>
		/// From the left-top corner to the right-bottom corner.
		/// </summary>
		public RectI(PointI leftTop, PointI rightBottom) {
			left = leftTop.x;
			top = leftTop.y;
			right = rightBottom.x;
			bottom = rightBottom.y;
		}

		public int Width { get { return right - left; } }
		public int Height { get { return bottom - top; } }

		public override string ToString() {
			return "(" + left + ", " + top + ", " + right + ", " + bottom + ")";
		}
	}
}
