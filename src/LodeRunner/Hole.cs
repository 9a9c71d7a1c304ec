/*
 * Runs a dug hole's whole life as one coroutine started at setup: melt animation, wait, refill
 * animation, then despawn to the pool. The block grid is set to Hole at the start and back to
 * Brick when refilling begins. Constructed, Filling and Filled are broadcast with the position
 * through static message objects shared by every hole. Refilling waits for the remain period, then
 * until no guard is escaping, falling in or otherwise reported at the tile, and the stage isn't
 * paused.
 */
using System.Collections;
using UnityEngine;
using Melvezo;
using DarkTonic.MasterAudio;
using TimeTracker = Melvezo.TimeTracker;
using ParticlePlayground;
using LodeRunner.Model;

namespace LodeRunner {
	public class Hole : ResettableEntity<List2D<BlockType>, ProgressMaskedSprite, PointI> {
		public class Constructed : MessageBase { public PointI Pos; }
		public class Filling : MessageBase { public PointI Pos; }
		public class Filled : MessageBase { public PointI Pos; }
		public enum StateType { Constructing, Constructed, Filling };
		public PointI Pos;
		public StateType State;

		[Injection] LightEnv lightEnv = null;
		[Injection] Runner runner = null;
		[Injection] OccupancyMap occupancyMap = null;
		[Injection] Moderator moderator = null;
		[Injection] Stage stage = null;

		List2D<BlockType> blocks;
		ProgressMaskedSprite meltingSprite;
		Chore progressChore;

		/// <summary>
		/// Shared by all holes; Pos is overwritten just before each dispatch.
		/// </summary>
		static Constructed constructedMsg = new Constructed();
		static Filling fillingMsg = new Filling();
		static Filled filledMsg = new Filled();
		
		protected override bool OnSetup(List2D<BlockType> blocks_, ProgressMaskedSprite meltingSprite_, PointI pos) {
			blocks = blocks_;
			meltingSprite = meltingSprite_;
			meltingSprite.color = lightEnv.DarkColor;
			Pos = pos;

			// Execute starts the lifecycle coroutine at once.
			progressChore = Chore.Execute(ProgressChore);
			occupancyMap.Occupy(this, Pos);
			return true;
		}

		protected override void OnCleanup() {
			occupancyMap.Unoccupy(this);
			Smart.Cleanup(ref progressChore);
			Smart.Cleanup(ref meltingSprite);
			blocks = null;
		}

		IEnumerator ProgressChore() {
			State = StateType.Constructing;
			blocks[Pos] = BlockType.Hole;
			PlayMeltingEffect();

			float meltingBeginTime = Time.time;
			while (true) {
				// Normalized time, e.g. a 0.5 s period at 0.25 s gives 0.5; the loop exits only
				// after t passes 1, so the clamped progress has reached full first.
				float t = (Time.time - meltingBeginTime) / StageOptions.HoleMeltingPeriod;
				meltingSprite.SetProgress(Mathf.Clamp01(t));
				if (t > 1.0f)
					break;
				yield return null;
			}

			State = StateType.Constructed;
			constructedMsg.Pos = Pos;
			constructedMsg.Dispatch();

			yield return WaitFor.GameSeconds(StageOptions.HoleRemainPeriod);
			while (true) {
				bool readyToFill = true;

				Guard guard = occupancyMap.GetEntityAt<Guard>(Pos);
				if (guard != null && guard.IsHoleEscaping()) {
					readyToFill = false;
				}

				// The moderator reports a guard at the tile; refill still waits if no guard is
				// registered there yet, or if the registered guard is falling.
				if (moderator.IsOccupiedByGuard(Pos)) {
					if (guard == null) {
						readyToFill = false;
					} else if (guard.IsFalling()) {
						readyToFill = false;
					}
				}

				if (stage.IsPaused) {
					readyToFill = false;
				}

				if (readyToFill)
					break;
				yield return null;
			}

			fillingMsg.Pos = Pos;
			fillingMsg.Dispatch();

			PlayRegenEffect();
			State = StateType.Filling;
			// The grid turns solid as soon as refilling starts, before the animation ends.
			blocks[Pos] = BlockType.Brick;
			float mendingBeginTime = Time.time;
			while (true) {
				float t = (Time.time - mendingBeginTime) / StageOptions.HoleMendingPeriod;
				// Progress runs back from 1 to 0.
				meltingSprite.SetProgress(1.0f - Mathf.Clamp01(t));
				if (t > 1.0f)
					break;
				yield return null;
			}

			filledMsg.Pos = Pos;
			filledMsg.Dispatch();
			// Clears its own handle before despawning, so OnCleanup, if the despawn reaches it,
			// doesn't clean up the chore still running this code.
			progressChore = null;
			EntityPool<Hole>.Despawn(this);
		}

		void PlayMeltingEffect() {
			Vector3 fxPos = Coordinates.MapToWorld(Pos.ToVector2() + Coordinates.TILE_BOTTOM_OFFSET, z:-1);
			var fx = PlaygroundEx.Play("FX_MeltTile", fxPos);
			fx.SetSharedMaterialPropertyRecursive("_Color", lightEnv.DarkColor);
		}
		
		void PlayRegenEffect() {
			Vector3 fxPos = Coordinates.MapToWorld(Pos.ToVector2() + Coordinates.TILE_BOTTOM_OFFSET, z:-1);
			var fx = PlaygroundEx.Play("FX_RebuildTile", fxPos);
			fx.SetSharedMaterialPropertyRecursive("_Color", lightEnv.DarkColor);

			MasterAudio.PlaySound3DAtVector3("RegenBlock", Coordinates.TileToWorld(Pos), 1.0f);
		}
	}
}
