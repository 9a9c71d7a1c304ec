// Stand-in for Particle Playground (PlaygroundC manager, PlaygroundParticlesC systems, PlaygroundTransformC, SOURCEC, ONDONE): particle systems hold their settings and renderer and emit nothing; presets are instantiated from the resources.
using System.Collections.Generic;
using UnityEngine;

namespace ParticlePlayground
{
	public enum SOURCEC { State, Transform, WorldObject, SkinnedWorldObject, Script, Paint, Projection, Spline }

	public enum ONDONE { Inactivate, Destroy }

	public class PlaygroundTransformC
	{
		public Transform transform;

		/// <summary>Points this entry at the given transform.</summary>
		public void SetFromTransform(Transform t)
		{
			transform = t;
		}
	}

	public class PlaygroundParticlesC : MonoBehaviour
	{
		public SOURCEC source;
		public int sourceTransform;
		public List<PlaygroundTransformC> sourceTransforms = new List<PlaygroundTransformC>();
		public bool loop = true;
		public ONDONE disableOnDoneRoutine;
		public float particleTimescale = 1f;
		[System.NonSerialized] ParticleSystemRenderer _renderer;

		/// <summary>The system's renderer; without particle art it is blank and gets a blank material.</summary>
		public Renderer particleSystemRenderer { get { return particleSystemRenderer2; } }

		public ParticleSystemRenderer particleSystemRenderer2
		{
			get
			{
				if (_renderer == null)
				{
					_renderer = GetComponent<ParticleSystemRenderer>();
					if (_renderer == null)
						_renderer = gameObject.AddComponent<ParticleSystemRenderer>();
					if (_renderer.sharedMaterial == null)
						_renderer.sharedMaterial = new Material(Shader.Find("Particles/Additive"));
				}
				return _renderer;
			}
		}
	}

	public class PlaygroundC : MonoBehaviour
	{
		static PlaygroundC manager;

		/// <summary>The Playground manager of the scene, made when there is none.</summary>
		public static PlaygroundC reference
		{
			get
			{
				if (manager == null)
				{
					manager = FindObjectOfType<PlaygroundC>();
					if (manager == null)
						manager = new GameObject("Playground Manager").AddComponent<PlaygroundC>();
				}
				return manager;
			}
		}

		public static Transform referenceTransform { get { return reference.transform; } }

		/// <summary>Instantiates the preset "Playground Presets/<name>" under the manager; null when the resources have no such prefab.</summary>
		public static PlaygroundParticlesC InstantiatePreset(string presetName)
		{
			var prefab = Resources.Load<PlaygroundParticlesC>("Playground Presets/" + presetName);
			if (prefab == null)
				return null;
			PlaygroundParticlesC particles = Instantiate(prefab);
			particles.name = presetName;
			particles.transform.parent = referenceTransform;
			return particles;
		}
	}
}
