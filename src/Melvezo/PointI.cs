/*
 * Integer grid point with neighbour lookups, Manhattan distance and value equality. Equality and
 * hashing both use only x and y, so a PointI works as a dictionary or hash set key.
 */
using System;
using UnityEngine;

namespace Melvezo {
	/// <summary>
	/// Integer grid point. Y grows downward: NextBottom is y + 1, NextTop is y - 1.
	/// </summary>
	[Serializable]
	public struct PointI : IEquatable<PointI> {
		public int x;
		public int y;

		public static readonly PointI Zero = new PointI(0, 0);
		public static readonly PointI One = new PointI(1, 1);

		public PointI(int x_, int y_) {
			x = x_;
			y = y_;
		}

		/// <summary>
		/// The eight neighbours around a point: for (3, 3), NextLT is (2, 2), NextRT is (4, 2),
		/// NextLB is (2, 4) and NextRB is (4, 4).
		/// </summary>
		public PointI NextLeft { get { return new PointI(x - 1, y); } }
		public PointI NextRight { get { return new PointI(x + 1, y); } }
		public PointI NextTop { get { return new PointI(x, y - 1); } }
		public PointI NextBottom { get { return new PointI(x, y + 1); } }
		public PointI NextLT { get { return new PointI(x - 1, y - 1); } }
		public PointI NextRT { get { return new PointI(x + 1, y - 1); } }
		public PointI NextLB { get { return new PointI(x - 1, y + 1); } }
		public PointI NextRB { get { return new PointI(x + 1, y + 1); } }

		/// <summary>
		/// Manhattan distance: |dx| + |dy|.
		/// </summary>
		public int TaxiDistance(PointI other) {
			// For example, from (1, 2) to (4, 0) the distance is 3 + 2 = 5.
			return Math.Abs(x - other.x) + Math.Abs(y - other.y);
		}

		public Vector2 ToVector2() {
			return new Vector2(x, y);
		}

		public static PointI operator +(PointI a, PointI b) {
			return new PointI(a.x + b.x, a.y + b.y);
		}

		public static PointI operator -(PointI a, PointI b) {
			return new PointI(a.x - b.x, a.y - b.y);
		}

		/// <summary>
		/// Integer division truncates toward zero in each component, so (-3, 5) / 2 is (-1, 2).
		/// </summary>
		public static PointI operator /(PointI a, int s) {
			return new PointI(a.x / s, a.y / s);
		}

		public static bool operator ==(PointI a, PointI b) {
			return a.x == b.x && a.y == b.y;
		}

		public static bool operator !=(PointI a, PointI b) {
			return a.x != b.x || a.y != b.y;
		}

		public bool Equals(PointI other) {
			return x == other.x && y == other.y;
		}

		public override bool Equals(object obj) {
			return obj is PointI && Equals((PointI)obj);
		}

		public override int GetHashCode() {
			// Multiplying x by 397 keeps swapped points apart: (1, 2) hashes to 397 ^ 2 = 399,
			// while (2, 1) hashes to 794 ^ 1 = 795.
			return (x * 397) ^ y;
		}

		public override string ToString() {
			return "(" + x + ", " + y + ")";
		}
	}
}
