using System;
using System.Collections.Generic;
using LodeRunner;
using Melvezo;
using UnityEngine;
using Xunit;

/// <summary>
/// Stages set up as AppStateModule's Stage state does (StageDomain, StageDirector and the panels),
/// on small maps: Resources/Maps/Gameplay*.json, stages 9101-9104.
/// </summary>
public class GameplayTests {
	// Records, in order, the stage messages a test asserts on. It is registered after the stage, so
	// a message sent from another's handler (Stage.Finished from Runner.Buried / Runner.Exited) is
	// logged before the one that caused it.
	class Events : Module {
		public readonly List<string> Log = new List<string>();
		[Handler] void On(Hole.Constructed m) { Log.Add("constructed " + m.Pos); }
		[Handler] void On(Hole.Filled m) { Log.Add("filled " + m.Pos); }
		[Handler] void On(Runner.Buried m) { Log.Add("buried"); }
		[Handler] void On(Guard.Boomed m) { Log.Add("boomed " + m.Guard.TilePos); }
		[Handler] void On(Guard.Revived m) { Log.Add("revived"); }
		[Handler] void On(Judge.RunnerCatched m) { Log.Add("catched"); }
		[Handler] void On(Stage.AllGoldCollected m) { Log.Add("allgold"); }
		[Handler] void On(Exit.RunnerArrived m) { Log.Add("arrived"); }
		[Handler] void On(Runner.Exited m) { Log.Add("exited"); }
		[Handler] void On(Stage.Finished m) { Log.Add("finished " + (m.Cleared ? "cleared" : "failed")); }
	}

	Events events;
	Runner runner;
	RunnerController controller;

	/// <summary>
	/// Boots the game and starts the stage from the title, as the stage menu does.
	/// </summary>
	Stage Play(int number, string singleGuardMode = null) {
		Harness.BootGame();
		// The "MeltingTile" prefab asset carries a ProgressMaskedSprite (TileMap.CreateMeltingTile
		// takes it with GetComponent); blank placeholder prefabs carry none of the game's own components.
		Resources.Load<GameObject>("MeltingTile").AddComponent<ProgressMaskedSprite>();
		if (singleGuardMode != null) GameSystem.Config["SingleGuardMode"] = singleGuardMode;
		AppStateModule.StartStage(number);
		Harness.StepUntil(() => EntitySystem.GetInstance<Stage>() != null && EntitySystem.GetInstance<Stage>().Number == number, 120);
		events = new Events();
		GameSystem.RegisterModule(events);
		runner = EntitySystem.GetInstance<Runner>();
		controller = EntitySystem.GetInstance<RunnerController>();
		return EntitySystem.GetInstance<Stage>();
	}

	// Holds a direction as the D-pad does: Move every frame until the condition holds.
	void Hold(MoveDirection dir, Func<bool> until, int maxFrames = 300) {
		Harness.StepUntil(() => { if (until()) return true; controller.Move(dir); return false; }, maxFrames);
	}

	static TileMap Map { get { return EntitySystem.GetInstance<TileMap>(); } }

	[Fact]
	public void RunnerRunsClimbsHangsOnABarAndFalls() {
		var stage = Play(9101);
		Assert.True(stage.IsPaused);
		Assert.Equal(new Vector2(1, 5), runner.Pos);

		Hold(MoveDirection.Right, () => runner.Pos == new Vector2(4, 5));
		Assert.False(stage.IsPaused);
		// A ladder is climbed to its top; the bar beside the top holds the runner.
		Hold(MoveDirection.Up, () => runner.Pos == new Vector2(4, 2));
		Hold(MoveDirection.Right, () => runner.Pos == new Vector2(6, 2));
		Harness.Step(30);
		Assert.Equal(new Vector2(6, 2), runner.Pos);
		Assert.False(runner.IsFalling());

		// Down on a bar lets go: the runner falls to the floor three rows below.
		Hold(MoveDirection.Down, () => runner.IsFalling(), 5);
		Harness.StepUntil(() => !runner.IsFalling(), 120);
		Assert.Equal(new Vector2(6, 5), runner.Pos);
		Assert.Equal(StageState.Playing, stage.StageState);
	}

	[Fact]
	public void RefilledHoleBuriesTheRunner() {
		var stage = Play(9101);
		// A dig pressed at the moment of the runner's setup transform is ignored.
		Harness.Step(15);
		Assert.True(controller.Dig(false));
		var hole = new PointI(2, 6);
		Harness.StepUntil(() => Map.GetBlock(hole) == BlockType.Hole, 30);
		Harness.StepUntil(() => runner.IsIdle(), 120);
		Hold(MoveDirection.Right, () => runner.Pos == new Vector2(2, 6), 120);

		Harness.StepUntil(() => stage.StageState != StageState.Playing, 600);
		Assert.Equal(StageState.Failed, stage.StageState);
		Assert.Equal(BlockType.Brick, Map.GetBlock(hole));
		Assert.Equal(new[] { "constructed (2, 6)", "finished failed", "buried", "filled (2, 6)" }, events.Log);
	}

	[Fact]
	public void GuardFallsInAHoleIsTrappedDiesInTheRefillAndRevives() {
		var stage = Play(9102);
		var guard = EntitySystem.GetInstance<Guard>();
		var hole = new PointI(3, 4);
		// Up with no ladder only starts the clock; the guard sets off from the far end.
		controller.Move(MoveDirection.Up);
		Harness.Step(60);
		Assert.True(controller.Dig(false));

		Harness.StepUntil(() => guard.IsTrapped(), 600);
		Assert.Equal(hole, guard.TilePos);
		Assert.Equal(BlockType.Hole, Map.GetBlock(hole));
		Harness.StepUntil(() => events.Log.Contains("revived"), 900);
		Assert.Equal(new[] { "constructed (3, 4)", "boomed (3, 4)", "filled (3, 4)", "revived" }, events.Log);
		Assert.Equal(BlockType.Brick, Map.GetBlock(hole));
		Assert.NotEqual(hole, guard.TilePos);
		Assert.Equal(StageState.Playing, stage.StageState);
	}

	[Fact]
	public void EachAiKindChasesAndItsCatchFailsTheStage() {
		// SingleGuardMode keeps the k-th guard of the map, left to right.
		string[] kinds = { "Classic", "Smart", "Smarter", "Cooperative", "Blind", "Local", "Limited", "Quadruped", "Quadruped" };
		for (int k = 1; k <= kinds.Length; k++) {
			var stage = Play(9103, k.ToString());
			var guards = EntitySystem.GetList<Guard>();
			Assert.Single(guards);
			var guard = guards[0];
			Assert.Equal(kinds[k - 1], guard.Character.AI);
			float start = guard.Pos.x;
			controller.Move(MoveDirection.Up);
			// The alarm wakes the sleeping kinds too (the Dog wakes only on all gold, the Cat on a pickup).
			new StageDirector.CueAlarm { MuteSound = true }.Dispatch();

			Harness.StepUntil(() => stage.StageState != StageState.Playing, 900);
			Assert.True(guard.Pos.x < start, guard.Character.Id);
			Assert.Equal(StageState.Failed, stage.StageState);
			Assert.Equal(new[] { "catched", "finished failed" }, events.Log);
		}
	}

	[Fact]
	public void GoldScoresWithCombosOpensTheExitAndTheClearIsRecorded() {
		var stage = Play(9104);
		var score = EntitySystem.GetInstance<ScoreCalculator>();
		var exit = EntitySystem.GetInstance<Exit>();
		Hold(MoveDirection.Right, () => stage.CollectedGold == 3);
		Assert.Equal(300, score.Score);
		Assert.Equal(3, score.ComboStep);
		Assert.Equal(new[] { "allgold" }, events.Log);

		// StageDirector's exit cut-scene waits in real seconds; the stage runs at 0.01 meanwhile.
		Harness.WaitUntil(() => exit.CurrentState == Exit.State.Opened && stage.TimeScale == 1f, 10);
		Hold(MoveDirection.Right, () => events.Log.Contains("arrived"));
		// The exit animation's completion clears the stage.
		Harness.StepUntil(() => stage.StageState != StageState.Playing, 120);
		Assert.Equal(StageState.Cleared, stage.StageState);
		Assert.Equal(new[] { "allgold", "arrived", "finished cleared", "exited" }, events.Log);
		Assert.Equal(300 + LodeRunner.Model.ScoreOptions.ExitScore, score.Score);

		Harness.Step(5);
		Assert.Equal(score.Score, LodeRunner.Model.Storage.GetStageRecord("GameplayGold").BestScore);
		Assert.Equal(score.Score, LodeRunner.Model.Storage.AccGoldCollected);
	}
}
