using System;
using ParticlePlayground;
using UnityEngine;

namespace Melvezo {
	/// <summary>
	/// PlaygroundEx 풀에서 만든 이펙트에 붙어 재생 종료와 파괴를 알립니다.
	/// An effect counts as completed when its object goes inactive: Particle Playground
	/// inactivates a finished effect, and PlaygroundEx.Stop inactivates it too.
	/// </summary>
	public class PlaygroundAssistant : MonoBehaviour {
		public string PresetName;
		public bool FromPool;

		public event Action<PlaygroundAssistant> OnPlayCompleted;
		public event Action<PlaygroundAssistant> OnDestroying;

		public PlaygroundParticlesC Particles {
			get {
				if(particles == null) {
					particles = GetComponent<PlaygroundParticlesC>();
				}
				return particles;
			}
		}

		void OnDisable() {
			if(OnPlayCompleted != null) {
				OnPlayCompleted(this);
			}
		}

		void OnDestroy() {
			if(OnDestroying != null) {
				OnDestroying(this);
			}
		}

		private PlaygroundParticlesC particles;
	}
}
