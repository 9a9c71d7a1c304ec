using UnityEngine;

namespace Melvezo.ECS {
	/// <summary>
	/// Shakes a camera: for the duration, its local position is offset on each axis by
	/// power * sin(2 pi * frequency * t), fading out linearly, and then put back.
	/// </summary>
	public class CameraShake : MonoBehaviour {
		Camera target;
		Vector3 basePos;
		Vector3 frequency;
		Vector3 power;
		float duration;
		float elapsed;
		bool shaking;

		public void SetTargetCamera(Camera camera) {
			StopShake();
			target = camera;
		}

		/// <summary>
		/// Starts a shake; one already running is replaced.
		/// </summary>
		public void Shake(Vector3 frequency_, Vector3 power_, float duration_) {
			if (target == null)
				return;
			StopShake();
			basePos = target.transform.localPosition;
			frequency = frequency_;
			power = power_;
			duration = duration_;
			elapsed = 0f;
			shaking = duration > 0f;
		}

		void LateUpdate() {
			if (!shaking)
				return;
			elapsed += Time.deltaTime;
			if (elapsed >= duration) {
				StopShake();
				return;
			}
			float fade = 1f - elapsed / duration;
			float w = 2f * Mathf.PI * elapsed;
			var offset = new Vector3(
				power.x * Mathf.Sin(w * frequency.x),
				power.y * Mathf.Sin(w * frequency.y),
				power.z * Mathf.Sin(w * frequency.z)) * fade;
			target.transform.localPosition = basePos + offset;
		}

		void StopShake() {
			if (shaking && target != null)
				target.transform.localPosition = basePos;
			shaking = false;
		}

		void OnDisable() {
			StopShake();
		}
	}
}
