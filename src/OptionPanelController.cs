/*
 * Runs the options panel that opens over the title, stage selection, stage and editor screens.
 * Each of the four settings-button handlers chooses which toggles and buttons are shown. It then
 * records the screen it came from in otherPanel and calls OpenPanel. OpenPanel hides that screen,
 * fades out the heartbeat sound, pauses control mode and freezes a playing stage. ClosePanel
 * undoes those steps and also saves storage; CloseImmediately only swaps the panels back. Toggle
 * handlers write to Storage, and restart and quit run as coroutines behind a screen transition
 * that first report an unfinished daily stage.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DarkTonic.MasterAudio;
using Melvezo;
using LodeRunner;
using LodeRunner.Protocol;
using LodeRunner.Model;
using Model = LodeRunner.Model;

public class OptionPanelController : Module {

	// UI ---
	[SceneObject("UIRoot/OptionPanel")]
	private UIPanel panel;
	[SceneObject("UIRoot/OptionPanel/OptionWidget")]
	private UIWidget widget;
	[SceneObject("UIRoot/OptionPanel/SoundToggle")]
	private UIToggle soundToggle;
	[SceneObject("UIRoot/OptionPanel/MusicToggle")]
	private UIToggle musicToggle;
	[SceneObject("UIRoot/OptionPanel/DPadMoveToggle")]
	private UIToggle dPadMoveToggle;
	[SceneObject("UIRoot/OptionPanel/InverseCursorMoveToggle")]
	private UIToggle inverseCursorMoveToggle;
	[SceneObject("UIRoot/OptionPanel/ControlGuideToggle")]
	private UIToggle controlGuideToggle;
	[SceneObject("UIRoot/OptionPanel/IndicatorToggle")]
	private UIToggle indicatorToggle;

	[SceneObject("UIRoot/OptionPanel/RestartButton")]
	private UISprite restartButton;
	[SceneObject("UIRoot/OptionPanel/RestartButton/GoldRibbon")]
	private UIWidget restartGoldRibbon;
	[SceneObject("UIRoot/OptionPanel/RestartButton/GoldRibbon/GoldLabel")]
	private UILabel restartGoldLabel;
	[SceneObject("UIRoot/OptionPanel/GoldInfoWidget")]
	private UIWidget goldInfoWidget;
	[SceneObject("UIRoot/OptionPanel/CreditButton")]
	private UISprite creditButton;
	[SceneObject("UIRoot/OptionPanel/QuitButton")]
	private UISprite quitButton;

	[SceneObject("UIRoot/OptionPanel/OptionWidget/GridAnchor_L")]
	private UIGrid gridAnchor_L = null;
	[SceneObject("UIRoot/OptionPanel/OptionWidget/GridAnchor_R")]
	private UIGrid gridAnchor_R = null;
	[SceneObject("UIRoot/OptionPanel/OptionWidget/Bottom")]
	private UIGrid gridBottom = null;
	[SceneObject("UIRoot/OptionPanel/OptionWidget/Bottom/CustomerSupportButton")]
	private UIWidget customerSupportButton = null;

	[SceneObject("UIRoot/TitlePanel")]
	private UIPanel titlePanel = null;
	[SceneObject("UIRoot/StageSelectionPanel")]
	private UIPanel stageSelectionPanel = null;
	[SceneObject("UIRoot/StagePanel")]
	private UIPanel stagePanel = null;
	[SceneObject("UIRoot/EditorPanel")]
	private UIPanel editorPanel = null;

    [SceneObject("UIRoot/OptionPanel/Bottom")]
    private UIWidget bottom = null;
    [SceneObject("UIRoot/OptionPanel/VersionLabel")]
    private UILabel versionLabel = null;
    [SceneObject("UIRoot/OptionPanel/ServerNameLabel")]
    private UILabel serverNameLabel = null;

	/// <summary>
	/// Together with grayScaleEffectColor, holds the effector's state from just before OpenPanel
	/// applied its own tint, so ClosePanel can restore that tint or switch the effect off.
	/// </summary>
	private bool grayScaleEffect;
	private Color grayScaleEffectColor;

	/// <summary>
	/// The screen whose settings button opened this panel; each opening handler sets it before
	/// OpenPanel, which fades it out and later deactivates it.
	/// </summary>
	private UIPanel otherPanel;

	// ---

	private UILabel[] goldLabels;
	/// <summary>
	/// Gold count animation handle passed by ref to UIHelper.RefreshGoldLabel and cleaned up on
	/// unregister.
	/// </summary>
	private Chore goldLabelAnimChore;

	// ---

	[Injection]
	private ToyModule toy;

	public class CloseMessage : MessageBase {}
	/// <summary>
	/// One instance, dispatched again on every ClosePanel.
	/// </summary>
	private CloseMessage closeMsg = new CloseMessage();

	// ----

	public override void OnRegistered()
	{
		// Starts hidden; it only appears through OpenPanel.
		panel.SetActive(false);

		// Sound and music toggles read as on when not muted, hence the negated mute flags.
		soundToggle.Set(!Storage.SoundMute, false);
        musicToggle.Set(!Storage.BGMMute, false);
        dPadMoveToggle.Set(Storage.DpadFix, false);
        inverseCursorMoveToggle.Set(Storage.InverseEditorCursor, false);
        controlGuideToggle.Set(Storage.UseControlGuide, false);
        indicatorToggle.Set(Storage.UseIndicator, false);

		// Collects 8 labels under GoldLabels, which RefreshGoldLabel uses to draw the gold count.
		goldLabels = UIHelper.GetWidgetArray<UILabel>("UIRoot/OptionPanel/GoldInfoWidget/GoldLabels/GoldLabel", 8);

        versionLabel.text = "V." + GameSystem.Config["Version"] + "-0.001.1";
        // The label's text is filled in later by the SSEModule.Opened handler.
        serverNameLabel.SetActive(GameSystem.IsConfigOn("DebugMenu"));
	}

	public override void OnUnregistering()
	{
		CloseImmediately();
		Smart.Cleanup(ref goldLabelAnimChore);
	}

	// ==== Message handler ====

	[Handler]
	void Handler(LoadingController.Completed msg)
	{
		// Applies the stored mute flags to the audio system once loading completes, since
		// OnRegistered only set how the toggles look.
		SetMuteSound(Storage.SoundMute);
		SetMuteBGM(Storage.BGMMute);
	}

	[Handler("StagePanel/SettingButton")]
	void Handler_StagePanel_SettingButton(UIAssistant.Clicked msg)
	{
		// Stage layout shows the play-related toggles but not the editor cursor toggle; the retry
		// cost ribbon and gold info appear only for championship stages.
		dPadMoveToggle.SetActive(true);
		inverseCursorMoveToggle.SetActive(false);
		controlGuideToggle.SetActive(true);
		indicatorToggle.SetActive(true);

		bool isChampionship = DB.IsChampionshipStage(AppStateModule.GetLastPlayStage());

		if (isChampionship == true) {
			// Shows the same cost that Handler_RestartButton deducts from AccGoldCollected.
			restartGoldLabel.text = Model.StageOptions.ChampionStageRetryCost.ToString();
			UIHelper.RefreshGoldLabel(goldLabels, ref goldLabelAnimChore, true);
		}
		goldInfoWidget.SetActive(isChampionship);
		restartGoldRibbon.SetActive(isChampionship);
		restartButton.SetActive(true);
		creditButton.SetActive(false);
		quitButton.SetActive(true);

		bottom.SetActive(false);

		otherPanel = stagePanel;
		OpenPanel();
		// Grids are repositioned after the visibility changes so the layout reflects the toggles
		// shown for this screen.
		gridAnchor_L.Reposition();
		gridAnchor_R.Reposition();
	}

	[Handler("TitlePanel/SettingButton")]
	void Handler_TitleMenu_SettingButton(UIAssistant.Clicked msg)
	{
		dPadMoveToggle.SetActive(false);
		inverseCursorMoveToggle.SetActive(false);
		controlGuideToggle.SetActive(false);
		indicatorToggle.SetActive(false);

		goldInfoWidget.SetActive(false);
		restartGoldRibbon.SetActive(false);
		restartButton.SetActive(false);
		creditButton.SetActive(true);
		quitButton.SetActive(false);

		bottom.SetActive(true);
		// Hides the support button for one market config case, and gridBottom is repositioned
		// afterwards so the remaining buttons are laid out again.
		customerSupportButton.SetActive(!GameSystem.IsConfigCase("Market", "Samsung"));
		gridBottom.Reposition();

		otherPanel = titlePanel;
		OpenPanel();
		gridAnchor_L.Reposition();
		gridAnchor_R.Reposition();
	}

	[Handler("StageSelectionPanel/SettingButton")]
	void Handler_StageSelectionPanel_SettingButton(UIAssistant.Clicked msg)
	{
		dPadMoveToggle.SetActive(false);
		inverseCursorMoveToggle.SetActive(false);
		controlGuideToggle.SetActive(false);
		indicatorToggle.SetActive(false);

		goldInfoWidget.SetActive(false);
		restartGoldRibbon.SetActive(false);
		restartButton.SetActive(false);
		creditButton.SetActive(true);
		quitButton.SetActive(false);

		bottom.SetActive(false);

		otherPanel = stageSelectionPanel;
		OpenPanel();
		gridAnchor_L.Reposition();
		gridAnchor_R.Reposition();
	}

	[Handler("EditorPanel/Hud/SettingButton")]
	void Handler_EditorPanel_SettingButton(UIAssistant.Clicked msg)
	{
		// Editor layout shows only the inverse cursor toggle and the quit button.
		dPadMoveToggle.SetActive(false);
		inverseCursorMoveToggle.SetActive(true);
		controlGuideToggle.SetActive(false);
		indicatorToggle.SetActive(false);

		goldInfoWidget.SetActive(false);
		restartGoldRibbon.SetActive(false);
		quitButton.SetActive(true);
		restartButton.SetActive(false);
		creditButton.SetActive(false);

		bottom.SetActive(false);

		otherPanel = editorPanel;
		OpenPanel();
		gridAnchor_L.Reposition();
		gridAnchor_R.Reposition();
	}

	[Handler("OptionPanel/ScreenCover")]
	void Handler_ScreenCover(UIAssistant.Clicked msg)
	{
		ClosePanel();
	}

	[Handler("OptionPanel/CloseButton")]
	void Handler_CloseButton(UIAssistant.Clicked msg)
	{
		ClosePanel();
	}

	[Handler("OptionPanel/SoundToggle")]
	void Handler_SoundToggle(UIAssistant.StateChanged msg)
	{
		// An on toggle means sound is enabled, so the mute flag is its inverse; audio is changed
		// only when the stored flag actually differs.
		bool v = !msg.State;
		if (v != Storage.SoundMute) {
			Storage.SoundMute = v;
			SetMuteSound(v);
		}
	}

	[Handler("OptionPanel/MusicToggle")]
	void Handler_MusicToggle(UIAssistant.StateChanged msg)
	{
		bool v = !msg.State;
		if (v != Storage.BGMMute) {
			Storage.BGMMute = v;
			SetMuteBGM(v);
		}
	}

	[Handler("OptionPanel/DPadMoveToggle")]
	void Handler_DPadMoveToggle(UIAssistant.StateChanged msg)
	{
		// This toggle and the three that follow only persist their flag to Storage; nothing else
		// reacts to them here.
		bool v = msg.State;
		if (v != Storage.DpadFix) {
			Storage.DpadFix = v;
		}
	}

	[Handler("OptionPanel/InverseCursorMoveToggle")]
	void Handler_InverseCursorMoveToggle(UIAssistant.StateChanged msg)
	{
		bool v = msg.State;
		if (v != Storage.InverseEditorCursor) {
			Storage.InverseEditorCursor = v;
		}
	}

	[Handler("OptionPanel/ControlGuideToggle")]
	void Handler_ControlGuideToggle(UIAssistant.StateChanged msg)
	{
		bool v = msg.State;
		if (v != Storage.UseControlGuide) {
			Storage.UseControlGuide = v;
		}
	}

	[Handler("OptionPanel/IndicatorToggle")]
	void Handler_IndicatorTogogle(UIAssistant.StateChanged msg)
	{
		bool v = msg.State;
		if (v != Storage.UseIndicator) {
			Storage.UseIndicator = v;
		}
	}

	[Handler("OptionPanel/RestartButton")]
	IEnumerator Handler_RestartButton(UIAssistant.Clicked msg)
	{
		// Input stays blocked until one of the AllowInput calls below, on the short-of-gold path
		// or after the restart is set up.
		InputBlockModule.BlockInput(0);

		bool isChampionship = DB.IsChampionshipStage(AppStateModule.GetLastPlayStage());
		if (isChampionship == true) {
            // Example: with 10 gold and a cost of 3, 7 remains, and the one-second wait lets the
            // gold label update play before the transition.
            if (Storage.AccGoldCollected >= Model.StageOptions.ChampionStageRetryCost) {
                Storage.AccGoldCollected -= Model.StageOptions.ChampionStageRetryCost;
				UIHelper.RefreshGoldLabel(goldLabels, ref goldLabelAnimChore, false);
                yield return Melvezo.WaitFor.Seconds(1f);
            }
            else {
				// Input is released before the notice, and the restart is abandoned with the panel
				// still open.
				InputBlockModule.AllowInput();
                yield return NotificationUIModule.ShowNotice( Model.I17N.GetText("id1647"));
				yield break;
            }
		}

		// Waits for the outgoing transition to finish so the stage is swapped while the screen is
		// covered.
		TransitionUIModule.Focus(TransitionDirection.Out, 1f, Vector2.zero);
		yield return Melvezo.WaitFor.Message<TransitionUIModule.Ended>();

		// Reports while the stage is still Playing, before RestartStage runs Setup again.
		ReportStageFailed();
		GrayScaleEffector.Deactive(0f, 0f);
		CloseImmediately();
		InputBlockModule.AllowInput();
		// RestartStage is reserved with zero delay rather than called inline, and it reserves
		// Setup once more.
		DPCModule.Reserve(0f, RestartStage);
	}

	[Handler("OptionPanel/QuitButton")]
	IEnumerator Handler_QuitButton(UIAssistant.Clicked msg)
	{
		TransitionUIModule.Focus(TransitionDirection.Out, 1f, Vector2.zero);
		yield return Melvezo.WaitFor.Message<TransitionUIModule.Ended>();

		ReportStageFailed();
		GrayScaleEffector.Deactive(0f, 0f);
		AppStateModule.Exit();
		CloseImmediately();
	}

	[Handler("SoundOptions.BGMMute")]
	void Handler_SoundOptions_BGMMute(Melvezo.Watcher.BoolChanged msg)
	{
		// Copies the model's watched BGMMute into Storage when it changes elsewhere, then applies
		// it to the playlists.
		Storage.BGMMute = Model.SoundOptions.BGMMute;
		SetMuteBGM(Storage.BGMMute);
	}

	[Handler("OptionPanel/GoogleLogin")]
	void Handler_GoogleLogin(UIAssistant.Clicked msg)
	{
		// The account menu opens only for guest users; for other users the click does nothing.
		if (toy.IsGuest == true)
		{
			toy.ShowAccountMenu();
		}
	}

	[Handler]
	void Handler(SSEModule.Opened msg)
	{
		if (msg.Success == false) {
			return;
		}

		// On a successful connection, takes ServerName from the first detail line for the debug
		// label.
		var kvl = new KeyValueLine(msg.Details[0]);
		serverNameLabel.text = kvl["ServerName"];
	}

	// ==== Methods ====

	private void OpenPanel()
	{
		// Fades the SlowHeartBeat group to silence over 0.2 s; ClosePanel fades it back to 1.
		MasterAudio.FadeSoundGroupToVolume("SlowHeartBeat", 0f, 0.2f);
		ControlModeModule.PauseControlMode();

		// The widget is reset to 0.75 scale before each OpenWindow.
		widget.transform.localScale = new Vector3(0.75f, 0.75f, 1f);
		UITween.OpenWindow(widget, null, panel);

		// The other screen fades over 0.1 s and is deactivated by a callback reserved for the same
		// 0.1 s, so the fade is visible before it disappears.
		UITween.Fade(otherPanel, false, 0.1f);
		DPCModule.Reserve(0.1f, () => {
			otherPanel.SetActive(false);
		});

		// Saves the current gray-scale state before applying the panel's tint, so ClosePanel can
		// restore it from these fields.
		grayScaleEffect = GrayScaleEffector.IsActivated;
		grayScaleEffectColor = GrayScaleEffector.CurrentColor;
		GrayScaleEffector.Activate(new Color32(8, 130, 179, 255), 0.2f, 0f);

		InputBlockModule.BlockInput(0.15f);

		var stageModule = GameSystem.FindModule<DomainModule<StageDomain>>();
		if (stageModule == null) { return; }

		// Time scale is set to 0 only in the Stage app state while playing. It is keyed by this
		// controller so that ResetTimeScale(this) in ClosePanel can undo it.
		if (AppStateModule.GetState() == AppStateModule.State.Stage &&
			stageModule.Domain.Stage.StageState == StageState.Playing) {
			stageModule.Domain.Stage.SetTimeScale(this, 0f);
		}
	}

	private void ClosePanel()
	{
		// Saves storage on every close, which persists the toggle changes made while the panel was
		// open.
		StorageModule.SaveAllNow();

		closeMsg.Dispatch();

		UITween.CloseWindow(widget, null, panel);

		// Reactivates the screen that OpenPanel hid and fades it back in.
		UITween.Fade(otherPanel, true, 0.1f, 0.1f);
		otherPanel.SetActive(true);

		if (grayScaleEffect == true) {
			GrayScaleEffector.Activate(grayScaleEffectColor, 0.2f, 0f);
		}
		else {
			GrayScaleEffector.Deactive(0.2f, 0f);
		}

		InputBlockModule.BlockInput(0.2f);

		MasterAudio.FadeSoundGroupToVolume("SlowHeartBeat", 1f, 0.2f);
		ControlModeModule.ResumeControlMode();

		var stageDomain = GameSystem.FindDomain<StageDomain>();
		if (stageDomain == null) { return; }

		if (stageDomain.Stage.StageState == StageState.Playing) {
			stageDomain.Stage.ResetTimeScale(this);
		}
	}

	/// <summary>
	/// Non-animated close used on unregister, restart and quit. It sets the other screen's alpha
	/// back to 1 after the fade-out, but leaves audio, control mode, time scale and the gray-scale
	/// effect untouched.
	/// </summary>
	private void CloseImmediately()
	{
		panel.SetActive(false);
		// otherPanel stays null until a settings button has opened the panel at least once.
		if (otherPanel) {
			otherPanel.alpha = 1f;
			otherPanel.SetActive(true);
		}
	}

	private void RestartStage()
	{
		var module = GameSystem.FindModule<DomainModule<StageDomain>>();
		if (module == null) { return; }

		// Reloads the current stage by calling Setup with its own number, deferred through another
		// reserved call.
		DPCModule.Reserve(0f, () => {
			module.Domain.Setup(module.Domain.Stage.Number);
		});
	}

	private void DisableUI (Component ui)
	{
		UIButtonColor[] buttonColor = ui.GetComponents<UIButtonColor> ();

		for (int i = 0; i < buttonColor.Length; ++i) {
			buttonColor[i].SetState(UIButtonColor.State.Disabled, true);
		}

		Collider2D boxCollider = ui.GetComponent<Collider2D> ();
		boxCollider.enabled = false;
	}

	private void SetMuteSound(bool value)
	{
		if (value == true) {
			// Sound covers the World and UI buses, while music is muted separately through the
			// playlists in SetMuteBGM.
			MasterAudio.MuteBus("World");
			MasterAudio.MuteBus("UI");
		}
		else {
			MasterAudio.UnmuteBus("World", true);
			MasterAudio.UnmuteBus("UI", true);
		}
	}

	private void SetMuteBGM(bool value)
	{
		if (value == true) {
			MasterAudio.MuteAllPlaylists();
		}
		else {
			MasterAudio.UnmuteAllPlaylists();
		}
	}

	private void ReportStageFailed()
	{
		var stageModule = GameSystem.FindModule<DomainModule<StageDomain>>();
		if (stageModule == null) { return; }

		if (stageModule.Domain.Stage.StageState == StageState.Playing) {
			int stageNumber = stageModule.Domain.Stage.Number;
			if ( DB.IsDailyStage( stageNumber ) == true ) {
				var request = new ReportUserMapPlayReq();
				// The index comes from the stage number modulo 1000, minus one: stage 1003 gives
				// index 2 in DailyMap.
				var index = stageNumber%1000 - 1;
				
				request.UserMapId = Storage.DailyMap[index].UserMapId;
				// Reports the play with value 0 and not cleared.
				request.Value = 0;
				request.IsCleared = false;
				request.Request("ToServer", null);
				
				Debug.Log("Report stage clear fail(restart or exit).");
			}
		}
	}
}
