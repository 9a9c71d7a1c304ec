/*
 * Runs a stage's exit door through three states, Closed, Opening and Opened, advancing the FSM on
 * each Update. While closed, it checks whether the runner, or a guard registered on the exit tile,
 * is within 10 pixels of the door; when that result flips, it restarts a chore that fades the
 * light sprite toward black or white. Open() starts a timed animation with particles and sound
 * that ends in Opened. On entering Opened it broadcasts DoorOpened, then waits for the runner to
 * stop exactly on the exit tile and broadcasts RunnerArrived once. Setup places the sprite and a
 * stage-number label; cleanup releases the tile.
 */
using System.Collections;
using UnityEngine;
using Melvezo;
using DarkTonic.MasterAudio;
using LodeRunner.Model;

namespace LodeRunner {
	public class Exit : ResettableEntity<MapData.DeployInfo>, IActiveMapEntity {
		public class DoorOpened : MessageBase {}
		public class RunnerArrived : MessageBase {
			public PointI Pos;
		}

		public enum State {
			Closed,
			Opening,
			Opened,
		}
		
		public PointI Pos;
		public State CurrentState { get { return fsm.CurrentState; } }
		FSM<State> fsm = new FSM<State>();

		[Injection] LightEnv lightEnv = null;
		[Injection] Runner runner = null;
		[Injection] OccupancyMap occupancyMap = null;

		[PrefabPool("Exit", "2DRoot/StageOrigin")] Transform tr = null;
		[PrefabPool("Exit")] tk2dSprite bodySprite = null;
		[PrefabPool("Exit", ChildPath = "Light")] tk2dSprite lightSprite = null;
		[PrefabPool("ExitLabel", "2DRoot/TextPanel")] UILabel label = null;

		/// <summary>
		/// Latch so RunnerArrived is dispatched at most once while opened.
		/// </summary>
		bool runnerArrived = false;
		/// <summary>
		/// Occlusion result from the previous Closed update; the dimming chore also reads it every
		/// frame to pick its fade direction.
		/// </summary>
		bool isOccluded = false;
		Chore lightDimmingChore = null;
		
		protected override bool OnSetup(MapData.DeployInfo info) {
			Pos = info.Pos;
			// Registers the exit on its tile in the occupancy map; OnCleanup removes it again.
			occupancyMap.Occupy(this, Pos);

			ArrangeLabel();
			Tk2DAssistant.SetReceiver(tr.gameObject, this);
			tr.localPosition = Coordinates.TileToWorld(Pos, z:-1);
			tr.gameObject.SetActive(true);

			// Restores the light sprite's id, scale and white color from the prefab original,
			// undoing any changes the Opening animation made to it.
			MakeInitialiState();
			// The chore is only run later, by Closed(Updating), each time the occlusion flips.
			lightDimmingChore = Chore.Create(LightDimmingChore);
			fsm.Setup(this, State.Closed);
			return true;
		}

		protected override void OnCleanup() {
			fsm.Cleanup();
			Smart.Cleanup(ref lightDimmingChore);
			occupancyMap.Unoccupy(this);
		}
		
		public override void Update() {
			fsm.Update();
		}
		
		public void Open() {
			// Only a closed door starts opening; calls while Opening or Opened are ignored.
			if (fsm.CurrentState == State.Closed)
				fsm.SwitchTo(State.Opening);
		}

		[Handler]
		void Handler(I17N.LanguageChanged msg) {
			RefreshExitLabelText();
		}
		
		#region State.Closed
		[FSM] void Closed(BeginState e) {
			bodySprite.SetSprite("T01_L2_Exit_OFF");
			bodySprite.color = lightEnv.DarkColor;
			bodySprite.SetOrderFromZ(-10);
		}

		[FSM] void Closed(Updating e) {
			bool oldIsOccluded = isOccluded;
			isOccluded = CheckOcclusion();
			// XOR is true only on a change, e.g. the runner steps onto the door (false to true);
			// the chore is reset and rerun so the fade starts from the light's current brightness
			// toward the new target.
			if (oldIsOccluded ^ isOccluded) {
				lightDimmingChore.Reset();
				lightDimmingChore.Execute();
			}
		}

		bool CheckOcclusion() {
			if (IsOccluded(runner.Pos))
				return true;
			// Only a guard registered on the exit's own tile is considered.
			Guard guard = occupancyMap.GetEntityAt<Guard>(Pos);
			if (guard != null && IsOccluded(guard.Pos))
				return true;
			return false;
		}

		bool IsOccluded(Vector2 mapPos) {
			Vector2 relativePos = mapPos - Pos.ToVector2();
			// Squared pixel distance under 100 means the entity is closer than 10 pixels to the
			// door.
			return (Coordinates.MapToPixel(relativePos).sqrMagnitude < 100.0f);
		}
		#endregion

		#region State.Opening
		[FSM] void Opening(BeginState e) {
		}
		
		[FSM] IEnumerator Opening(Updating e) {
			// First phase, 0.15 s: the light fades from white to black with CubicIn, e.g. at rate
			// 0.5 CubicIn gives 0.125, so brightness is 0.875.
			TimeTracker tracker = TimeTracker.Create(0.15f, ClockType.DateTime);
			while (!tracker.IsIntervalOver) {
				yield return WaitFor.Update();
				lightSprite.color = Color.white * (1.0f - Easing.CubicIn(tracker.IntervalRate01));
			}

			Vector3 fxPos = Coordinates.MapToWorld(Pos.ToVector2() + Coordinates.TILE_BOTTOM_OFFSET, z:-3);
			var fx = PlaygroundEx.Play("FX_OpenDoor", fxPos);
			// Scales the particles against Time.timeScale, e.g. 0.5 gives 2; a zero timeScale
			// falls back to 1 to avoid dividing by zero.
			fx.particleTimescale = (Time.timeScale > 0.0f ? 1.0f / Time.timeScale : 1.0f);

			lightSprite.color = Color.black;
			lightSprite.SetSprite("Light_Door_Open");

			// The sprite's current scale is captured before it is shrunk to 0.4, so the grow tween
			// ends back at it.
			Vector3 targetScale = lightSprite.transform.localScale;
			Vector3 targetScaleFrom = new Vector3(0.4f, 0.4f, 1.0f);
			lightSprite.transform.localScale = targetScaleFrom;
			MasterAudio.PlaySound("DoorOpen");

			yield return WaitFor.Seconds(0.06f);
			
			bodySprite.SetSprite("T01_L2_Exit_ON");

			// Second phase, 0.2 s: the light grows from 0.4 to its captured scale with CubicOut
			// while brightening from black to white.
			tracker = TimeTracker.Create(0.2f, ClockType.DateTime);
			while (!tracker.IsIntervalOver){
				yield return WaitFor.Update();
				lightSprite.transform.localScale = targetScaleFrom + (targetScale-targetScaleFrom) * Easing.CubicOut(tracker.IntervalRate01);
				lightSprite.color = Color.white * Easing.CubicIn(tracker.IntervalRate01);
			}
			fsm.SwitchTo(State.Opened);
		}
		#endregion

		#region State.Opened
		[FSM] void Opened(BeginState e) {
			new DoorOpened().Dispatch();
		}

		[FSM] void Opened(Updating e) {
			if (!runnerArrived && runner.TilePos == Pos) {
				// Matching TilePos alone would fire while the runner is mid-step; requiring an
				// exact tile position fires only once it is aligned on the exit.
				if(Coordinates.IsAtExactTile(runner.Pos)) {
					new RunnerArrived{ Pos=Pos }.Dispatch();
					runnerArrived = true;
					Vector3 fxPos = Coordinates.MapToWorld(runner.Pos + Coordinates.TILE_BOTTOM_OFFSET, z:-3);
					var fx = PlaygroundEx.Play("FX_PlayerExited", fxPos);
					fx.SetSharedMaterialPropertyRecursive("_Color", lightEnv.DarkColor);
				}
			}
		}
		#endregion

		void MakeInitialiState() {
			GameObject original = PrefabPool.GetOriginal(tr);
			tk2dSprite lightOriginSprite = original.FindChild<tk2dSprite>("Light");
			lightSprite.SetSprite(lightOriginSprite.spriteId);
			lightSprite.transform.localScale = lightOriginSprite.transform.localScale;
			lightSprite.color = Color.white;
		}
		
		void ArrangeLabel() {
			GameObject original = PrefabPool.GetOriginal(label);
			RefreshExitLabelText();
			// Tints from the prefab original's color rather than the label's current one, so
			// repeated setups don't compound the dark tint.
			label.color = lightEnv.DarkColor * original.GetComponent<UILabel>().color;
			Vector3 labelPos = Coordinates.MapToPixel(Pos.ToVector2() + Coordinates.TILE_TOP_OFFSET + new Vector2(0, -0.02f));
			labelPos.z = -1;
			label.transform.localPosition = labelPos;
			label.SetActive(true);
			// The parent text panel must be active too, or the label stays hidden.
			label.transform.parent.SetActive(true);
		}

		/// <summary>
		/// Moves brightness linearly from its start value by the tracker's IntervalRate, down
		/// toward 0 when occluded and up toward 1 otherwise, stopping early at the bound; e.g.
		/// start 0.6, occluded, rate 0.3 gives 0.3.
		/// </summary>
		IEnumerator LightDimmingChore() {
			float startValue = lightSprite.color.r;
			TimeTracker tracker = TimeTracker.Create(StageOptions.SwitchLightAnimTime, ClockType.UnityFrameTime);
			while (!tracker.IsIntervalOver) {
				float ratio = tracker.IntervalRate;
				if (isOccluded) {
					float value = Mathf.Max(0, startValue-ratio);
					lightSprite.color = new Color(value, value, value);
					if (value <= 0)
					    break;
				} else {
					float value = Mathf.Min(1, startValue+ratio);
					lightSprite.color = new Color(value, value, value);
					if (value >= 1)
					    break;
				}
				yield return null;
			}
		}

		void RefreshExitLabelText() {
			Stage stage = EntitySystem.GetInstance<Stage>();
			string stageText = string.Empty;
			// Daily, random and test-play stages show no number; others show the number mod 1000,
			// e.g. 2015 shows "15".
			if (!DB.IsDailyStage(stage.Number) && !DB.IsRandomStage(stage.Number) && !DB.IsTestPlayStage(stage.Number)) {
				stageText = (stage.Number % 1000).ToString();
			}
			
			// Stage number on the first line, localized text on the second; the LanguageChanged
			// handler calls this again to relocalize.
			label.text = string.Format("{0}\n{1}", stageText, I17N.GetText("bt0031"));
		}
	}
}
