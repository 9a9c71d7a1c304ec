/*
 * Shows a localized guide text when the runner stands on the switch tile below the plate. A
 * two-state FSM dispatches Watched once on entering Touched, and re-arms only after the runner
 * leaves the switch. Setup fails when the text id has no translation.
 */
using UnityEngine;
using Melvezo;
using DarkTonic.MasterAudio;
using LodeRunner.Model;

namespace LodeRunner {
	public class GuidePlate : ResettableEntity<PointI, TileExtraInfo>, IActiveMapEntity {
		public class Watched : MessageBase { public string Text; }
		enum State { NotTouched, Touched }

		[Injection] TileMap map = null;
		[Injection] Runner runner = null;

		PointI pos;
		PointI switchPos;
		FSM<State> fsm = new FSM<State>();
		/// <summary>
		/// One message instance is reused for every dispatch.
		/// </summary>
		Watched watchedMsg = new Watched();
		string text;

		protected override bool OnSetup(PointI pos_, TileExtraInfo extra) {
			pos = pos_;
			switchPos = pos.NextBottom;
			text = I17N.GetText(extra.TextId);
			// An unknown TextId fails setup.
			if (text == null) {
				Debug.LogError("GuidePlate.Setup(): No such TextId: " + extra.TextId);
				return false;
			}
			fsm.Setup(this, State.NotTouched);
			return true;
		}

		protected override void OnCleanup() {
			fsm.Cleanup();
		}

		public override void Update() {
			fsm.Update();
		}

		[FSM] void NotTouched(Updating e) {
			if (Coordinates.IsOnSwitch(runner.Pos, switchPos)) {
				watchedMsg.Text = text;
				watchedMsg.Dispatch();
				fsm.SwitchTo(State.Touched);
			}
		}
		
		[FSM] void Touched(Updating e) {
			if (!Coordinates.IsOnSwitch(runner.Pos, switchPos)) {
				fsm.SwitchTo(State.NotTouched);
			}
		}
	}
}
