/*
 * Each test boots the game, or a stage through BootStage, and runs it frame by frame with
 * Harness.Step, StepUntil and WaitUntil, or with Seconds where UI timing follows the wall clock.
 * It then checks Storage, the AppStateModule state, the StageDomain and UI labels looked up by
 * their full "UIRoot/..." path. Storage and the game's modules are static, so a test edits Storage
 * fields directly to set up unlocks, gold or reached stages before the click that reads them. A
 * Probe registered after boot records the ShowCall and StageDomain.Initialized messages sent from
 * then on, so tests can observe a screen being opened or a stage being set up again without that
 * screen reacting.
 */
using System.Collections;
using System.Collections.Generic;
using LodeRunner;
using LodeRunner.Model;
using Melvezo;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

/// <summary>
/// Screen, input and dev-tool jobs of the whole game (Harness.BootGame), driven by the messages their
/// buttons and keys send: UIAssistant.Clicked/StateChanged with the button's filter, InputModule.KeyDowned.
/// </summary>
public class AppTests {
	/// <summary>
	/// Used only by ArrowKeyMovesTheRunner, to log the runner's start and end positions.
	/// </summary>
	readonly ITestOutputHelper output;
	public AppTests(ITestOutputHelper output) { this.output = output; }

	// Catches what a later handler dispatches, as the screen it opens would receive it.
	class Probe : Module {
		/// <summary>
		/// One entry per ShowCall, in dispatch order, so tests index it as Shown[0], Shown[1] and
		/// so on; only StageType and Instant are copied into each new entry.
		/// </summary>
		public readonly List<StageSelectionPanelController.ShowCall> Shown = new List<StageSelectionPanelController.ShowCall>();
		public int Initialized;
		[Handler] void OnShow(StageSelectionPanelController.ShowCall msg) { Shown.Add(new StageSelectionPanelController.ShowCall { StageType = msg.StageType, Instant = msg.Instant }); }
		/// <summary>
		/// Counts stage setups after the probe was registered; tests wait for a value above 0 to
		/// detect a restart, a retry or the next stage.
		/// </summary>
		[Handler] void OnInit(StageDomain.Initialized msg) { Initialized++; }
	}

	/// <summary>
	/// The filter is the widget path below UIRoot (for example "TitlePanel/TitleMenuButton1"),
	/// without the "UIRoot/" prefix that GameObjectEx.Find needs.
	/// </summary>
	static void Click(string filter) { GameSystem.Dispatch(new UIAssistant.Clicked(), filter); }
	static void Toggle(string filter, bool state) { GameSystem.Dispatch(new UIAssistant.StateChanged { State = state }, filter); }
	/// <summary>
	/// Sends the KeyDowned message directly with the key as its filter, so Input's key state is
	/// never touched.
	/// </summary>
	static void Key(KeyCode key) { GameSystem.Dispatch(new InputModule.KeyDowned(), key); }
	static StageDomain Domain { get { return GameSystem.FindModule<DomainModule<StageDomain>>().Domain; } }
	static AppStateModule.State State { get { return AppStateModule.GetState(); } }
	static string NoticeText { get { return GameObjectEx.Find<UILabel>("UIRoot/NotificationPanel/NoticeWidget/MessageLabel").text; } }
	static UILabel DebugMessage { get { return GameObjectEx.Find<UILabel>("UIRoot/DebugPanel/ErrorMessageLabel"); } }

	/// <summary>
	/// Registered after boot, so the probe counts only messages sent after this call.
	/// </summary>
	static Probe AddProbe() {
		var probe = new Probe();
		GameSystem.RegisterModule(probe);
		return probe;
	}

	// UI tweens, dialogs and screen transitions run on the wall clock (TimeEx.Time), so these
	// steps let real time pass with the frames.
	static void Seconds(float seconds) {
		// Runs ceil(seconds / Harness.Frame) steps with a 16 ms sleep before each; were a frame
		// 0.02 s, Seconds(1) would give 50 steps and about 0.8 s of real sleep.
		for (int i = 0; i < Mathf.CeilToInt(seconds / Harness.Frame); i++) {
			System.Threading.Thread.Sleep(16);
			PlayerLoop.Step(Harness.Frame);
		}
	}

	static void BootStage(int stage) {
		Harness.BootGame();
		AppStateModule.StartStage(stage);
		// Waits at most 30 for the Stage state, then takes two more steps.
		Harness.StepUntil(() => State == AppStateModule.State.Stage, 30);
		Harness.Step(2);
	}

	[Fact]
	public void TitleRunsItsDemoStageWithTheAutoRunner() {
		Harness.BootGame();
		// Booting alone loads stage 9001 on the title, and its runner moves within 180 steps with
		// no input.
		Assert.Equal(9001, Domain.Stage.Number);
		var runner = EntitySystem.GetInstance<Runner>();
		Vector2 start = runner.Pos;
		Harness.Step(180);
		Assert.NotEqual(start, runner.Pos);
	}

	[Fact]
	public void TitleMenuOpensStageListsAndLockedMenusGiveANotice() {
		Harness.BootGame();
		var probe = AddProbe();

		// Opening the normal list sends its ShowCall at once, since it is asserted without
		// stepping.
		Click("TitlePanel/TitleMenuButton1");
		Assert.Equal(StageSelectionPanelController.StageType.Normal, probe.Shown[0].StageType);

		// Nothing unlocked: the championship button gives notice id1636 instead of a list.
		Click("TitlePanel/TitleMenuButton2");
		Harness.Step(2);
		// Still one entry, so the locked button sent no ShowCall.
		Assert.Single(probe.Shown);
		Assert.Equal(I17N.GetText("id1636"), NoticeText);
		// The notice is closed and given a second to leave before the next clicks.
		NotificationUIModule.Cancel();
		Seconds(1);

		// Menus are unlocked by name in Storage; the next two clicks then add Shown[1] for
		// Championship and Shown[2] for UserStageSlot.
		Storage.UnlockMenus.Add("Champion");
		Storage.UnlockMenus.Add("Editor");
		Click("TitlePanel/TitleMenuButton2");
		Click("TitlePanel/TitleMenuButton5");
		Assert.Equal(StageSelectionPanelController.StageType.Championship, probe.Shown[1].StageType);
		Assert.Equal(StageSelectionPanelController.StageType.UserStageSlot, probe.Shown[2].StageType);
	}

	[Fact]
	public void EntranceCardPlayStartsTheStage() {
		Harness.BootGame();
		// A single unlocked character skips the card.
		new StageEntrancePanelController.OpenCall { StageOrder = 2 }.Dispatch();
		Harness.WaitUntil(() => State == AppStateModule.State.Stage);
		Assert.Equal(2, AppStateModule.GetLastPlayStage());
	}

	[Fact]
	public void EntranceCardShowsTheStageAndPlayStartsIt() {
		Harness.BootGame();
		// A second unlocked character makes the card appear, so the state stays Title until Play
		// is clicked.
		Storage.UnlockCharacters.Add(DB.CharacterTable[1].Id);
		new StageEntrancePanelController.OpenCall { StageOrder = 3 }.Dispatch();
		Seconds(0.5f);
		Assert.True(GameObjectEx.Find("UIRoot/StageEntrancePanel").activeSelf);
		Assert.Equal(I17N.GetStageTitleText(3), GameObjectEx.Find<UILabel>("UIRoot/StageEntrancePanel/StagePreparationWidget/TitleLabel").text);
		Assert.Equal(AppStateModule.State.Title, State);

		Click("StageEntrancePanel/PlayButton");
		Harness.WaitUntil(() => State == AppStateModule.State.Stage);
		Assert.Equal(3, Domain.Stage.Number);
	}

	[Fact]
	public void ChampionshipPlayChargesTheFeeOrGivesANotice() {
		Harness.BootGame();
		new StageEntrancePanelController.OpenCall { StageOrder = 1001 }.Dispatch();
		Seconds(0.5f);
		Click("StageEntrancePanel/PlayButton");
		Harness.Step(2);
		// Stage 1001 with no gold gives notice id1647 instead of starting.
		Assert.Equal(I17N.GetText("id1647"), NoticeText);
		NotificationUIModule.Cancel();
		Seconds(1);

		// With the fee plus 5, playing leaves exactly 5, so one play costs ChampionStagePlayCost.
		Storage.AccGoldCollected = StageOptions.ChampionStagePlayCost + 5;
		Click("StageEntrancePanel/PlayButton");
		Harness.WaitUntil(() => State == AppStateModule.State.Stage);
		Assert.Equal(5, Storage.AccGoldCollected);
		Assert.Equal(1001, Domain.Stage.Number);
	}

	[Fact]
	public void OptionTogglesAndLanguageAreStoredAndApplied() {
		Harness.BootGame();
		// Each toggle's state is stored inverted where the setting is a mute (SoundToggle off sets
		// SoundMute), and as is for the others (DPadMoveToggle on sets DpadFix).
		Toggle("OptionPanel/SoundToggle", false);
		Toggle("OptionPanel/MusicToggle", false);
		Toggle("OptionPanel/DPadMoveToggle", true);
		Toggle("OptionPanel/ControlGuideToggle", false);
		Toggle("OptionPanel/IndicatorToggle", false);
		Assert.True(Storage.SoundMute);
		Assert.True(Storage.BGMMute);
		Assert.True(DarkTonic.MasterAudio.MasterAudio.PlaylistsMuted);
		Assert.True(Storage.DpadFix);
		Assert.False(Storage.UseControlGuide);
		Assert.False(Storage.UseIndicator);
		// Switching music back on unmutes the playlists straight away.
		Toggle("OptionPanel/MusicToggle", true);
		Assert.False(DarkTonic.MasterAudio.MasterAudio.PlaylistsMuted);

		// The language code comes from the button's name suffix; Storage and I17N change after two
		// steps.
		Click("OptionSubPanel/LanguageButton_ja");
		Harness.Step(2);
		Assert.Equal("JA", Storage.LangCode);
		Assert.Equal(LodeRunner.Common.LangCode.JA, I17N.Code);
	}

	[Fact]
	public void PauseResumeAndExitToTitle() {
		BootStage(1);
		var touch = (ControlModeModule)GameSystem.FindModule("TouchControlModule");
		var dpad = (ControlModeModule)GameSystem.FindModule("DPadControlModule");

		// While paused, touch control is active and d-pad control is not; resuming brings d-pad
		// control back.
		Click("StagePanel/PausePlayButton");
		Seconds(0.5f);
		Assert.True(touch.Active);
		Assert.False(dpad.Active);
		Assert.True(GameObjectEx.Find("UIRoot/StagePanel/SettingButton").activeSelf);

		Click("StagePanel/PausePlayButton");
		Harness.Step(2);
		Assert.True(dpad.Active);

		Click("StagePanel/ExitButton");
		Harness.WaitUntil(() => State == AppStateModule.State.Title);
	}

	[Fact]
	public void OptionRestartSetsUpTheSameStageAndQuitLeaves() {
		BootStage(2);
		var probe = AddProbe();
		// A restart sets up the same stage again, so Initialized rises while the stage number
		// stays 2.
		Click("OptionPanel/RestartButton");
		Harness.WaitUntil(() => probe.Initialized > 0);
		Assert.Equal(2, Domain.Stage.Number);

		Click("OptionPanel/QuitButton");
		Harness.WaitUntil(() => State == AppStateModule.State.Title);
	}

	[Fact]
	public void DevHotkeysInAStage() {
		BootStage(1);
		// Both flags are static, so they are saved here and toggled back at the end of the test.
		bool guardTarget = AIOptions.ShowGuardTarget, ai = AIOptions.EnableAI;
		// F2 through the InputModule as a typed key; the others as its message.
		Input.SetKey(KeyCode.F2, true);
		Harness.Step(2);
		Input.SetKey(KeyCode.F2, false);
		Harness.Step(2);
		Assert.Equal(!ai, AIOptions.EnableAI);
		// F1 flips ShowGuardTarget without a step, so the handler acts during Dispatch.
		Key(KeyCode.F1);
		Assert.Equal(!guardTarget, AIOptions.ShowGuardTarget);
		// Pressing F2 and F1 again sets both options back to their saved values.
		Key(KeyCode.F2);
		Key(KeyCode.F1);

		var probe = AddProbe();
		Key(KeyCode.F3);
		Harness.Step(2);
		Assert.Equal(1, probe.Initialized);

		// F4 sets the collected gold to the map's gold count.
		Key(KeyCode.F4);
		Assert.Equal(Domain.Map.GoldCount, Domain.Stage.CollectedGold);
		Key(KeyCode.F7);
		Assert.NotNull(DB.FindStage(1));
	}

	[Fact]
	public void DebugPanelCheatsEditStorage() {
		BootStage(1);
		Click("DebugPanel/UnlockAllMenuButton");
		// Unlocking all menus gives exactly these four names in this order.
		Assert.Equal(new[] { "Champion", "Creation", "Classic", "Editor" }, Storage.UnlockMenus);
		Click("DebugPanel/UnlockAllCharacterButton");
		Assert.True(Storage.UnlockCharacters.Count > 1);
		int gold = Storage.AccGoldCollected;
		Click("DebugPanel/AddGoldButton");
		Assert.Equal(gold + 5000, Storage.AccGoldCollected);
		Click("DebugPanel/AllStageClearButton");
		// Clearing all stages sets the reached stage to one past the last normal stage; resetting
		// sets normal to 1 and championship to 1001.
		Assert.Equal(DB.LastNormalStageNumber + 1, Storage.NormalStageReached);
		Click("DebugPanel/ResetStageReachedButton");
		Assert.Equal(1, Storage.NormalStageReached);
		Assert.Equal(1001, Storage.ChampionshipStageReached);
	}

	[Fact]
	public void DebugPanelGoToStageKeepsToReachedStagesWithoutDebugMenu() {
		BootStage(1);
		// Stage 3 is beyond the reached stage 1, so this submit leaves stage 1 running.
		GameSystem.Dispatch(new UIAssistant.InputSubmited { Value = "3" }, "DebugPanel/StageNumberInput");
		Assert.Equal(1, Domain.Stage.Number);

		Storage.NormalStageReached = 3;
		GameSystem.Dispatch(new UIAssistant.InputSubmited { Value = "3" }, "DebugPanel/StageNumberInput");
		Harness.Step(2);
		Assert.Equal(3, Domain.Stage.Number);
		Click("DebugPanel/PrevStageButton");
		Harness.Step(2);
		Assert.Equal(2, Domain.Stage.Number);
	}

	[Fact]
	public void DialogAnswersYesAndNo() {
		Harness.BootGame();
		var answers = new List<bool>();
		// Ask waits on the dialog until it is answered, then records Req.Result; Chore.Execute
		// starts it, and Seconds(1) lets the dialog show before the click.
		IEnumerator Ask() {
			var dialog = NotificationUIModule.ShowDialog("?");
			yield return dialog;
			answers.Add(dialog.Req.Result);
		}
		Chore.Execute(Ask);
		Seconds(1);
		Click("NotificationPanel/MessageBoxWidget/OkButton");
		Seconds(1);
		Chore.Execute(Ask);
		Seconds(1);
		Click("NotificationPanel/MessageBoxWidget/CancelButton");
		Seconds(1);
		// OK answers true and Cancel answers false.
		Assert.Equal(new[] { true, false }, answers);
	}

	[Fact]
	public void ArrowKeyMovesTheRunner() {
		BootStage(1);
		var runner = EntitySystem.GetInstance<Runner>();
		Vector2 start = runner.Pos;
		// The arrow is held for half a second of real time, then the runner must be further right
		// than where it started.
		Input.SetKey(KeyCode.RightArrow, true);
		Seconds(0.5f);
		Input.SetKey(KeyCode.RightArrow, false);
		Harness.Step(2);
		output.WriteLine(start + " -> " + runner.Pos);
		Assert.True(runner.Pos.x > start.x);
	}

	[Fact]
	public void FailedChampionshipRetriesWithGoldAndTheAdPathGivesANotice() {
		BootStage(1001);
		var probe = AddProbe();
		// A failed finish of championship stage 1001 opens the retry buttons, which the 2.2 s wait
		// lets appear.
		new Stage.Finished { Cleared = false, StageNumber = 1001 }.Dispatch();
		Seconds(2.2f);

		// No ad ever loads: the ad button ends in notice id1803 and the widget waits again.
		Click("StagePanel/RestartButton_Ad");
		Harness.WaitUntil(() => NoticeText == I17N.GetText("id1803"));
		NotificationUIModule.Cancel();
		Seconds(0.5f);

		// A gold retry with no gold gives notice id1647, and Initialized stays 0.
		Click("StagePanel/RestartButton_Gold");
		Harness.WaitUntil(() => NoticeText == I17N.GetText("id1647"));
		NotificationUIModule.Cancel();
		Seconds(0.5f);
		Assert.Equal(0, probe.Initialized);

		// With the retry cost plus 1, retrying leaves 1 gold and sets up stage 1001 again.
		Storage.AccGoldCollected = StageOptions.ChampionStageRetryCost + 1;
		Click("StagePanel/RestartButton_Gold");
		Harness.WaitUntil(() => probe.Initialized > 0, 4);
		Assert.Equal(1, Storage.AccGoldCollected);
		Assert.Equal(1001, Domain.Stage.Number);
	}

	[Fact]
	public void ForceClearShowsTheScoreAndNextStageGoesOn() {
		BootStage(1);
		var probe = AddProbe();
		Domain.Stage.Resume();
		Click("DebugPanel/StageClearButton");
		// The score is read right after the forced clear; the eight gold labels each hold one
		// digit, so a score of 1234 must read "00001234".
		int score = Domain.ScoreCalculator.Score;
		var labels = UIHelper.GetWidgetArray<UILabel>("UIRoot/StagePanel/GameClearWidget/Info/Score/GoldLabel", 8);
		Harness.WaitUntil(() => string.Concat(System.Array.ConvertAll(labels, l => l.text)) == score.ToString("00000000"), 6);

		Harness.WaitUntil(() => GameObjectEx.Find("UIRoot/StagePanel/GameClearWidget/NextStageButton").activeSelf, 6);
		Seconds(0.3f);
		Click("StagePanel/NextStageButton");
		Harness.WaitUntil(() => probe.Initialized > 0, 6);
		Assert.Equal(2, Domain.Stage.Number);
	}

	[Fact]
	public void ZAndXKeysDigLeftAndRight() {
		BootStage(9101);
		// The "MeltingTile" prefab asset carries a ProgressMaskedSprite; placeholders carry none.
		Resources.Load<GameObject>("MeltingTile").AddComponent<ProgressMaskedSprite>();
		var map = EntitySystem.GetInstance<TileMap>();
		var runner = EntitySystem.GetInstance<Runner>();
		Harness.Step(15);
		// The runner stands at (1, 5) on a brick floor.
		foreach (var (key, hole) in new[] { (KeyCode.Z, new PointI(0, 6)), (KeyCode.X, new PointI(2, 6)) }) {
			Input.SetKey(key, true);
			Harness.StepUntil(() => map.GetBlock(hole) == BlockType.Hole, 60);
			Input.SetKey(key, false);
			Harness.StepUntil(() => runner.IsIdle(), 120);
		}
		Assert.Equal(new Vector2(1, 5), runner.Pos);
	}

	// A touch on the screen widget at a map position, as NGUI reports it: the event position, then press and release.
	static void Tap(Vector2 mapPos) {
		// The map position is turned into world space and then into a screen point through the 2D
		// camera, so the screen widget reads the tap from UICamera.lastEventPosition.
		UICamera.lastEventPosition = GameObjectEx.Find<Camera>("2DRoot/Camera").WorldToScreenPoint(Coordinates.MapToWorld(mapPos));
		GameSystem.Dispatch(new UIAssistant.Pressed(), "ScreenPanel/ScreenWidget");
		GameSystem.Dispatch(new UIAssistant.Released(), "ScreenPanel/ScreenWidget");
		Harness.Step(2);
	}

	[Fact]
	public void TappingATileTwiceInTouchModeWalksTheRunnerThere() {
		BootStage(9101);
		var runner = EntitySystem.GetInstance<Runner>();
		// Pausing hands control to touch mode; the first tap shows the route, the second confirms it.
		Click("StagePanel/PausePlayButton");
		Harness.Step(2);
		Tap(new Vector2(3.5f, 5.5f));
		Tap(new Vector2(3.5f, 5.5f));
		// Both taps at (3.5, 5.5) should bring the runner to (3, 5) within 600.
		Harness.StepUntil(() => runner.Pos == new Vector2(3, 5), 600);
	}

	[Fact]
	public void ClearWidgetExitButtonLeavesAndTheLastChampionshipCelebratesItsUnlocks() {
		void ClearAndWaitForTheNextButton(int stage) {
			BootStage(stage);
			Click("DebugPanel/StageClearButton");
			Harness.WaitUntil(() => GameObjectEx.Find("UIRoot/StagePanel/GameClearWidget/NextStageButton").activeSelf, 6);
			Seconds(0.3f);
		}
		// Each celebration waits for a tap on the screen cover once it has popped in.
		void TapCoverUntil(System.Func<bool> condition) { Harness.WaitUntil(() => { Click("StagePanel/ScreenCover"); return condition(); }, 4); }

		ClearAndWaitForTheNextButton(1);
		Click("StagePanel/GameClearWidget/ExitButton");
		Harness.WaitUntil(() => State == AppStateModule.State.Title, 4);

		// 1001, the last championship stage, unlocks the classic menu; its next button always exits.
		ClearAndWaitForTheNextButton(1001);
		Click("StagePanel/NextStageButton");
		Harness.WaitUntil(() => GameObjectEx.Find<UILabel>("UIRoot/StagePanel/CelebrationWidget/CelebrationText").text == I17N.GetText("id1628"));
		var allClear = GameObjectEx.Find<UILabel>("UIRoot/StagePanel/CelebrationWidget/AllClearWidget/TextLabel");
		TapCoverUntil(() => allClear.text == I17N.GetText("id1655") + " " + I17N.GetText("id1657"));
		TapCoverUntil(() => State == AppStateModule.State.Title);
		// Finishing the celebration records the "Championship_AllClear" tutorial in Storage.
		Assert.Contains("Championship_AllClear", Storage.GuidedTutorials);
	}
}
