using UnityEngine;

namespace Melvezo {
	public static class CameraExtMethod {
		/// <summary>
		/// Viewport position of a world point, not limited to 0..1: a point outside the view lies
		/// past the edges (below 0 or above 1).
		/// </summary>
		public static Vector3 WorldToExtendedViewportPoint(this Camera camera, Vector3 worldPos) {
			return camera.WorldToViewportPoint(worldPos);
		}
	}
}
