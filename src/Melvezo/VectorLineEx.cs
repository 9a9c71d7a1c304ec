using System.Collections.Generic;
using UnityEngine;
using Vectrosity;

namespace Melvezo {
	/// <summary>
	/// Makes Vectrosity lines for 3D (world space) drawing.
	/// </summary>
	public static class VectorLineEx {
		/// <summary>
		/// A line of pointCount points, all at the origin until set.
		/// </summary>
		public static VectorLine AllocateLine3D(int pointCount, float width, LineType lineType, Joins joins) {
			return new VectorLine("Line3D", new List<Vector3>(new Vector3[pointCount]), null, width, lineType, joins);
		}

		/// <summary>
		/// A closed circle of the given segment count around center.
		/// </summary>
		public static VectorLine AllocateCircle3D(int segments, Vector3 center, float radius, Color32 color, float width) {
			var line = new VectorLine("Circle3D", new List<Vector3>(new Vector3[segments + 1]), null, width, LineType.Continuous);
			line.color = color;
			line.MakeCircle(center, radius);
			return line;
		}
	}
}
