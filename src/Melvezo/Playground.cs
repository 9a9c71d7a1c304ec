/*
 * Pools Particle Playground effects by preset name. Play takes the most recently pooled instance,
 * or creates one with a PlaygroundAssistant attached, then activates its whole hierarchy and
 * dispatches a Played message keyed by the name. When an effect finishes, its assistant calls
 * back. Effects already under PlaygroundC.referenceTransform go straight back to their pool.
 * Others are queued and then reparented and pooled one frame later by a single coroutine running
 * on PlaygroundC.reference. Extension methods recolour materials across a hierarchy and copy a
 * root's source transforms to its child emitters.
 */
using System.Collections;
using System.Collections.Generic;
using ParticlePlayground;
using UnityEngine;

namespace Melvezo {
	public static class PlaygroundParticleCExtMethod {
		public static void SetSharedMaterialProperty(this PlaygroundParticlesC comp, string propertyName, Color color) {
			Material mat = comp.particleSystemRenderer.sharedMaterial.CreateManagedCopy();
			mat.SetColor(propertyName, color);
			comp.particleSystemRenderer.sharedMaterial = mat;
		}

		/// <summary>
		/// Recolours comp and every descendant that has a PlaygroundParticlesC, using the same
		/// copy-then-assign steps as the single version.
		/// </summary>
		public static void SetSharedMaterialPropertyRecursive(this PlaygroundParticlesC comp, string propertyName, Color color) {
			PlaygroundEx.SetSharedMaterialColorRecursive(comp.transform, propertyName, color);
		}

		/// <summary>
		/// Starts at the children, so comp itself is not changed. Only descendants whose source is
		/// SOURCEC.Transform copy the root's source transforms.
		/// </summary>
		public static void FollowRootTransfom(this PlaygroundParticlesC comp) {
			var tr = comp.transform;
			for (int i = 0; i < tr.childCount; ++i) {
				FollowRootTransfom(tr.GetChild(i), comp);
			}
		}

		private static void FollowRootTransfom(Transform tr, PlaygroundParticlesC root) {
			var component = tr.GetComponent<PlaygroundParticlesC>();
			if (component != null && component.source == SOURCEC.Transform) {
				component.CopySourceTransformsFrom(root);
			}
			for (int i = 0; i < tr.childCount; ++i) {
				var child = tr.GetChild(i);
				FollowRootTransfom(child, root);
			}
		}

		public static void CopySourceTransformsFrom(this PlaygroundParticlesC lhs, PlaygroundParticlesC rhs) {
			lhs.sourceTransform = rhs.sourceTransform;
			// After Crop, the loop runs over lhs's count and indexes rhs with the same index, so
			// rhs must have at least that many entries.
			lhs.sourceTransforms.Crop(rhs.sourceTransforms.Count);
			for (int i = 0; i < lhs.sourceTransforms.Count; ++i) {
				var lhsTr = lhs.sourceTransforms[i];
				lhsTr.SetFromTransform(rhs.sourceTransforms[i].transform);
			}
		}

		public static bool SetChildActiveByName(this PlaygroundParticlesC comp, string childName, bool active) {
			var found = comp.transform.FindChildByName<PlaygroundParticlesC>(childName);
			// Returns false when no descendant with that name has a PlaygroundParticlesC, and
			// leaves everything unchanged.
			if (found == null) {
				return false;
			}
			found.SetActive(active);
			return true;
		}
	}

	public class PlaygroundEx {
		public class Played : MessageBase {
			public string Name;
			public PlaygroundParticlesC ParticlesC;
		}

		public static bool IsInitialized;
		
		/// <summary>
		/// Holds only idle instances for each preset. An effect taken by Play is out of its list
		/// until it is despawned.
		/// </summary>
		private static Dictionary<string, List<PlaygroundParticlesC>> pools = new Dictionary<string, List<PlaygroundParticlesC>>();
		/// <summary>
		/// Finished effects that are parented somewhere other than PlaygroundC.referenceTransform,
		/// waiting for the collector to reparent and pool them.
		/// </summary>
		private static List<PlaygroundAssistant> waitingList = new List<PlaygroundAssistant>();
		/// <summary>
		/// Keeps CollectWaitings to a single running coroutine.
		/// </summary>
		private static bool collectorStarted;
		private static Played playedMsg = new Played();

		public static bool Initialize() {
			if (IsInitialized == false) {
				IsInitialized = true;
			}
			return IsInitialized;
		}

		public static PlaygroundParticlesC Play(string name) {
			var comp = DoPlay(name);
			NotifyPlayed(name, comp);
			return comp;
		}

		public static PlaygroundParticlesC Play(string name, Vector3 globalPos) {
			var comp = DoPlay(name);
			comp.transform.position = globalPos;
			NotifyPlayed(name, comp);
			return comp;
		}

		public static PlaygroundParticlesC Play(string name, Vector3 globalPos, int renderOrder) {
			var comp = DoPlay(name);
			comp.transform.position = globalPos;
			// The sorting order is set on particleSystemRenderer2 only.
			comp.particleSystemRenderer2.sortingOrder = renderOrder;
			NotifyPlayed(name, comp);
			return comp;
		}

		public static PlaygroundParticlesC Play(string name, Transform parent, Vector3 localPos = default(Vector3)) {
			var comp = DoPlay(name);
			var tr = comp.transform;
			// The effect is attached to the parent first, so that localPos is taken relative to
			// that parent.
			parent.AttachChild(tr);
			tr.localPosition = localPos;
			NotifyPlayed(name, comp);
			return comp;
		}

		public static void Stop(ref PlaygroundParticlesC sleepFx) {
			// A null input does nothing. Otherwise the effect is deactivated and the caller's
			// variable is cleared through ref.
			if (sleepFx == null) {
				return;
			}
			sleepFx.SetActive(false);
			sleepFx = null;
		}

		public static void Preload(string name, int count) {
			var pool = pools.GetOrDefault(name) ?? CreatePool(name);
			// Tops the pool up to count and never shrinks it. For example, a pool of 2 with count
			// 5 gets 3 new inactive instances, each with an assistant.
			for (int i = pool.Count; i < count; ++i) {
				var obj = PlaygroundC.InstantiatePreset(name);
				obj.SetActive(false);
				AddAssistant(obj, name);
				pool.Add(obj);
			}
		}

		public static void ClampPool(string name, int count) {
			var pool = pools.GetOrDefault(name);
			if (pool == null) {
				return;
			}
			// Destroys instances from the end of the list until at most count remain.
			while (pool.Count > count) {
				DestroyParticles(pool.RemoveLast());
			}
		}

		public static void ClearPool(string name) {
			var pool = pools.GetOrDefault(name);
			if (pool == null) {
				return;
			}
			ClearPool(pool);
		}

		public static void ClearAllPool() {
			// Each list is emptied, but the name keys stay in pools.
			foreach (var pair in pools) {
				ClearPool(pair.Value);
			}
		}

		public static void ActivateRecursive(Transform tr) {
			var comp = tr.GetComponent<PlaygroundParticlesC>();
			if (comp != null) {
				comp.enabled = true;
				comp.gameObject.SetActive(true);
			}
			for (int i = 0; i < tr.childCount; ++i) {
				ActivateRecursive(tr.GetChild(i));
			}
		}

		public static void SetSharedMaterialColorRecursive(Transform tr, string propertyName, Color color) {
			var comp = tr.GetComponent<PlaygroundParticlesC>();
			if (comp != null) {
				Material mat = comp.particleSystemRenderer.sharedMaterial.CreateManagedCopy();
				mat.SetColor(propertyName, color);
				comp.particleSystemRenderer.sharedMaterial = mat;
			}
			for (int i = 0; i < tr.childCount; ++i) {
				SetSharedMaterialColorRecursive(tr.GetChild(i), propertyName, color);
			}
		}

		private static void OnPlayCompleted(PlaygroundAssistant assistant) {
			var fx = assistant.Particles;
			// Non-looping effects set to ONDONE.Destroy are never returned to a pool.
			if (!fx.loop && fx.disableOnDoneRoutine == ONDONE.Destroy) {
				return;
			}
			// An effect parented elsewhere cannot be pooled in place. It is queued, and the
			// collector moves it under referenceTransform on the next frame before pooling it.
			if (assistant.transform.parent != PlaygroundC.referenceTransform) {
				waitingList.Add(assistant);
				StartToCollect();
			}
			else {
				Despawn(assistant);
			}
		}

		private static void OnDestroying(PlaygroundAssistant assistant) {
			// Keeps destroyed instances out of the pool. The pool must exist, and it does, because
			// an assistant is only added after Preload or DoPlay has created the pool for that
			// name.
			var pool = pools.GetOrDefault(assistant.PresetName);
			pool.Remove(assistant.Particles);
		}

		//====================

		private static List<PlaygroundParticlesC> CreatePool(string name) {
			var pool = new List<PlaygroundParticlesC>();
			pools[name] = pool;
			return pool;
		}

		private static void ClearPool(List<PlaygroundParticlesC> pool) {
			for (int i = 0; i < pool.Count; ++i) {
				DestroyParticles(pool[i]);
			}
			pool.Clear();
		}

		private static PlaygroundParticlesC DoPlay(string name) {
			PlaygroundParticlesC comp;
			var pool = pools.GetOrDefault(name) ?? CreatePool(name);
			if (pool.Count == 0) {
				comp = PlaygroundC.InstantiatePreset(name);
				AddAssistant(comp, name);
			}
			else {
				// Takes the last element, so the most recently despawned instance is reused first.
				comp = pool.RemoveLast();
			}
			// Pooled instances may have been deactivated, so the effect and every descendant
			// emitter are re-enabled.
			ActivateRecursive(comp.transform);
			
			return comp;
		}

		private static void DestroyParticles(PlaygroundParticlesC e) {
			var playGroundAssistant = e.GetComponent<PlaygroundAssistant>();
			if (playGroundAssistant != null) {
				// The handlers are detached before destroying, so OnDestroying will not remove the
				// instance from a pool that the caller has already popped or is about to clear.
				playGroundAssistant.OnPlayCompleted -= OnPlayCompleted;
				playGroundAssistant.OnDestroying -= OnDestroying;
			}
			Object.Destroy(e.gameObject, 0.0f);
		}

		private static void AddAssistant(PlaygroundParticlesC fx, string name) {
			var assistant = fx.GetOrAddComponent<PlaygroundAssistant>();
			assistant.PresetName = name;
			// Every instance created here is marked as coming from the pool.
			assistant.FromPool = true;
			assistant.OnPlayCompleted += OnPlayCompleted;
			assistant.OnDestroying += OnDestroying;
		}

		private static void NotifyPlayed(string name, PlaygroundParticlesC comp) {
			playedMsg.Name = name;
			playedMsg.ParticlesC = comp;
			playedMsg.Dispatch(playedMsg.Name);
			// The static message drops its reference after dispatch, so it does not keep a played
			// effect reachable.
			playedMsg.ParticlesC = null;
		}

		private static void Despawn(PlaygroundAssistant assistant) {
			var pool = pools.GetOrDefault(assistant.PresetName);
			// The instance is added back without being deactivated or moved.
			pool.Add(assistant.Particles);
		}

		private static void StartToCollect() {
			if (collectorStarted) {
				return;
			}
			PlaygroundC.reference.StartCoroutine(CollectWaitings());
			// The flag is set only once the coroutine has been started on PlaygroundC.reference.
			collectorStarted = true;
		}

	    private static IEnumerator CollectWaitings() {
	        // Runs forever. Each frame it reparents and pools every queued assistant, skipping any
	        // that Unity has destroyed, then empties the queue.
	        while (true) {
	            yield return null;
	            for (int i = 0; i < waitingList.Count; ++i) {
	                var assistant = waitingList[i];
	                if (!assistant) {
	                    continue;
	                }
	                assistant.transform.parent = PlaygroundC.referenceTransform;
	                Despawn(assistant);
	            }
	            waitingList.Clear();
	        }
	    }
	}
}
