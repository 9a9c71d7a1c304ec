/*
 * Drives the in-stage HUD: it plays a title intro when a stage is set up, shows and hides a pause
 * menu and guide text, swaps between D-pad and touch control modules, shows clear or fail widgets
 * when the stage finishes, and runs the exit transition. The timed work lives in Chores built from
 * IEnumerator methods, created in OnRegistered and cleaned up in OnUnregistering, so the handlers
 * that Cancel and Execute them depend on registration having run first. The paused and
 * hideGuideText flags are shared between message handlers and running chores, which poll them each
 * frame to decide when to fade out. Update only refreshes the optional FPS and memory labels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Profiling;
using Melvezo;
using DarkTonic.MasterAudio;
using LodeRunner;
using Model = LodeRunner.Model;

public class StagePanelController : Module
{
	[SceneObject("UIRoot/StagePanel")]
	private UIPanel panel;
	[SceneObject("UIRoot/StagePanel/FpsLabel")]
	private UILabel fpsLabel;
	[SceneObject("UIRoot/StagePanel/MemoryLabel")]
	private UILabel memoryLabel;
	[SceneObject("UIRoot/StagePanel/StageHudWidget")]
	private UIWidget stageHudWidget;
	[SceneObject("UIRoot/StagePanel/LTWidget/Info2")]
	private UIWidget infoDetail;
	[SceneObject("UIRoot/StagePanel/StageHudWidget/GuideText")]
	private UILabel guideText;
	[SceneObject("UIRoot/StagePanel/PausePlayButton/Icon")]
	private UISprite pausePlayButtonPauseIcon;
	[SceneObject("UIRoot/StagePanel/PausePlayButton/Icon_Play")]
	private UISprite pausePlayButtonPlayIcon;
	[SceneObject("UIRoot/StagePanel/SettingButton")]
	private UISprite settingButton;
	[SceneObject("UIRoot/StagePanel/DebugPanelButton")]
	private UISprite debugPanelButton;
	[SceneObject("UIRoot/StagePanel/BackToEditorButton")]
	private UISprite backToEditorButton;
	[SceneObject("UIRoot/StagePanel/StageTitle")]
	private UIWidget stageTitleWidget;
	[SceneObject("UIRoot/StagePanel/StageTitle/TitleIcon")]
	private UISprite stageTitleIcon;
	[SceneObject("UIRoot/StagePanel/StageTitle/TitleText")]
	private UILabel stageTitleLabel;
	[SceneObject("UIRoot/StagePanel/StageTitle/InfoRibbon")]
	private UIWidget stageTitleInfoRibbon;
	[SceneObject("UIRoot/StagePanel/StageTitle/Creator")]
	private Transform stageCreatorWidget;
	[SceneObject("UIRoot/StagePanel/StageTitle/Creator/NameText")]
	private UILabel stageCreatorNameLabel;
	[Injection]
	private FpsModule fpsModule;
	[Injection]
	private StageDomain domain;
	[Injection]
	private TransitionUIModule transitionModule;

	/// <summary>
	/// Result widgets are set up in OnRegistered, filled and shown from the Stage.Finished handler,
	/// and cleaned up on unregister.
	/// </summary>
	private StageClearWidget stageClearWidget = new StageClearWidget();
	private StageFailedWidget stageFailedWidget = new StageFailedWidget();

	/// <summary>
	/// Local position of the D-pad read at registration, before SetupControlMode registers the
	/// control modules.
	/// </summary>
	public Vector2 OriginalPadPos;

	/// <summary>
	/// Set by RunnerControllerBase.MoveStarted and cleared on each Stage.Setuped; lets
	/// EnterStageChore take the title down early once the runner moves.
	/// </summary>
	private bool moveStarted;
	private bool isTestPlay;
	
	/// <summary>
	/// Read each frame by PauseMenuChore and GuideTextChore; when it turns false they fade their
	/// widgets out.
	/// </summary>
	private bool paused;
	/// <summary>
	/// Set by screen presses, drags or a slow-state change to end the guide text early;
	/// GuideTextChore clears it when it starts showing.
	/// </summary>
	private bool hideGuideText;
	
	private Chore enterStageChore;
	private Chore exitStageChore;
	
	/// <summary>
	/// SetPausePlay checks this chore's IsExecuting to refuse a new pause while the menu from a
	/// previous one is still animating.
	/// </summary>
	private Chore pauseMenuChore;
	/// <summary>
	/// Created anew on each pause rather than once at registration, so it can be null; the pause
	/// paths check for null before cancelling it.
	/// </summary>
	private Chore guideTextChore;

	/// <summary>
	/// Read from the DebugMenu config once at registration; gates the debug panel button in the
	/// pause menu.
	/// </summary>
	bool debugMenu;

	//-------------------------------------------------------------------------
	//  Properties

	public bool IsPaused
	{
		get
		{ 
			return paused;
		}
	}

	//-------------------------------------------------------------------------
	//  System handlers

	public override void OnRegistered()
	{
		panel.ActivateDepthExclusively(true);
		UIHelper.CacheButtonDefaultColor(panel);

		stageHudWidget.SetActive(true);

		stageTitleWidget.SetActive(true);
		debugMenu = GameSystem.IsConfigOn("DebugMenu");
		fpsLabel.SetActive(Model.UIOptions.ShowFps);
		memoryLabel.SetActive(Model.UIOptions.ShowMemory);

		// Control mode
		OriginalPadPos = GameObjectEx.Find<Transform>("StagePanel/DPad02Widget/LBAnchor/DPad").localPosition;
		SetupControlMode();

		// Only a test play shows the back-to-editor button in the pause menu.
		isTestPlay = AppStateModule.IsTestPlay();

		// The chores must exist before ResetPausePlay and the handlers touch them; the intro runs
		// at once for the first stage.
		enterStageChore = Chore.Create(EnterStageChore);
		exitStageChore = Chore.Create(ExitStageChore);
		pauseMenuChore = Chore.Create(PauseMenuChore);

		enterStageChore.Execute();

		stageClearWidget.Setup();
		stageFailedWidget.Setup();

		// Starts unpaused with every pause menu widget hidden.
		ResetPausePlay();

		// The off-screen indicator follows a stored setting; the option panel close handler
		// re-syncs it later.
		if(Model.Storage.UseIndicator)
		{
			GameSystem.RegisterModule(new OffScreenIndicator());
		}
	}

	public override void Update()
	{
		DisplayFps();
		DisplayMemory();
	}

	public override void OnUnregistering()
	{
		panel.SetActive(false);
		CleanupControlMode();
		Smart.Cleanup(ref enterStageChore);
		Smart.Cleanup(ref exitStageChore);
		Smart.Cleanup(ref pauseMenuChore);
		Smart.Cleanup(ref guideTextChore);
		stageClearWidget.Cleanup();
		stageFailedWidget.Cleanup();
		GameSystem.UnregisterModule<OffScreenIndicator>();
	}

	//-------------------------------------------------------------------------
	//  Event handlers

	[Handler("StagePanel/PausePlayButton")]
	private void Handler_StagePanel_PausePlayButton(UIAssistant.Clicked msg)
	{
		SetPausePlay(!paused);
	}

	[Handler]
	private void Handler(StageDomain.Initialized msg)
	{
		// A re-initialized domain starts over unpaused with freshly registered control modules.
		ResetPausePlay();
		SetupControlMode();
	}

	[Handler("StagePanel/ExitButton")]
	private void Handler_ExitButton(UIAssistant.Clicked msg)
	{
		// Any exit already in progress is cancelled before it is started again.
		exitStageChore.Cancel();
		exitStageChore.Execute();
	}
	
	[Handler("StagePanel/BackToEditorButton")]
	private void Handler_StagePanel_BackToEditorButton(UIAssistant.Clicked msg)
	{
		exitStageChore.Cancel();
		exitStageChore.Execute();
	}

	[Handler]
	private void Handler(Stage.Setuped msg)
	{
		// Reset so the new stage's title waits again for the first move.
		moveStarted = false;

		// Restarts the intro for the newly set up stage, cancelling any run still in progress.
		enterStageChore.Cancel();
		enterStageChore.Execute();

		ResetPausePlay();
	}

	[Handler]
	private void Handler(Exit.RunnerArrived msg)
	{
		// Reaching the exit resumes play and then removes all control modules.
		SetPausePlay(false);
		CleanupControlMode();
	}
	
	[Handler("UIOptions.ControlMode")]
	private void Handler_UIOptions_ControlMode(Watcher.EnumChanged msg)
	{
		// Changing the control mode re-runs domain.Setup on the current stage number.
		domain.Setup(domain.Stage.Number);
	}

	[Handler("UIOptions.ShowFps")]
	private void Handler_UIOptions_ShowFps(Watcher.BoolChanged msg)
	{
		fpsLabel.SetActive(msg.Value);
	}
	
	[Handler("UIOptions.ShowMemory")]
	private void Handler_UIOptions_ShowMemory(Watcher.BoolChanged msg)
	{
		memoryLabel.SetActive(msg.Value);
	}

	[Handler]
	private void Handler(RunnerControllerBase.MoveStarted msg)
	{
		moveStarted = true;
	}
	
	//-------------------------------------------------------------------------
	//  Chore presets

	private IEnumerator EnterStageChore()
	{
		// Input stays blocked until AllowInput below, once the title has started to appear.
		InputBlockModule.BlockInput(0.0f);

		// HUD and title start invisible, and the title starts squashed to 0.4 vertically so it can
		// scale up to full size.
		stageHudWidget.alpha = 0.0f;
		stageTitleWidget.alpha = 0.0f;

		// Set stage title
		int stageNumber = domain.Stage.Number;
		stageTitleIcon.spriteName = Model.DB.GetStageIconName(stageNumber);
		stageTitleLabel.text = Model.I17N.GetStageTitleText(stageNumber);
		stageTitleWidget.cachedTransform.localScale = new Vector3(1.0f, 0.4f, 1.0f);
		
		// A stored user map for this number shows its author line and, if rated difficult, the
		// info ribbon; with no user map both are hidden.
		var userMap = Model.Storage.GetUserMap(stageNumber);
		if(userMap != null)
		{
			stageCreatorNameLabel.text = string.Format(Model.I17N.GetText("id1639"), userMap.Author);
			stageCreatorWidget.SetActive(true);

			if(Model.DB.IsDifficult(userMap))
			{
				stageTitleInfoRibbon.SetActive(true);
			}
		}
		else
		{
			stageCreatorWidget.SetActive(false);
			stageTitleInfoRibbon.SetActive(false);
		}

		// Wait until transition end
		if(transitionModule.State == TransitionState.Out)
		{
			// Only when the screen is still covered does the intro play the inward transition and
			// wait for its Ended message.
			TransitionUIModule.Focus(TransitionDirection.In, 0.7f, Vector2.zero);
			yield return WaitFor.Message<TransitionUIModule.Ended>();
		}
		
		// Stage title in
		UITween.Scale(stageTitleWidget, Vector3.one, 0.25f, Easing.BackOut);
		UITween.Fade(stageTitleWidget, true, 0.1f, Easing.CubicOut);
		yield return WaitFor.Seconds(0.1f);

		// Input is allowed 0.1 s into the title animation, while the 0.25 s scale tween is still
		// running.
		InputBlockModule.AllowInput();

		yield return WaitFor.Seconds(0.4f);

		// Wait moving
		float startTime = TimeEx.Time;
		// After the 0.4 s pause the title stays up for at most 2 s, ending earlier if the runner
		// starts moving; a move 0.5 s in ends the wait then.
		while(startTime + 2.0f > TimeEx.Time && !moveStarted)
		{
			yield return WaitFor.Update();
		}
		
		// Stage title out
		UITween.Scale(stageTitleWidget, new Vector3(1.0f, 0.7f, 1.0f), 0.2f, Easing.QuintIn);
		UITween.Fade(stageTitleWidget, false, 0.2f, Easing.CubicOut);
		
		// Stage hud in
		UITween.Fade(stageHudWidget, true, 0.4f);

		// Keeps the chore running until the 0.4 s HUD fade has finished.
		yield return WaitFor.Seconds(0.4f);
	}
	
	private IEnumerator ExitStageChore()
	{
		// Plays the outward transition, and only after its Ended message clears the grayscale
		// effect and exits the app state.
		TransitionUIModule.Focus(TransitionDirection.Out, 0.7f, Vector2.zero);
		yield return WaitFor.Message<TransitionUIModule.Ended>();

		GrayScaleEffector.Deactive();
		AppStateModule.Exit();
	}

	private IEnumerator PauseMenuChore()
	{
		// Before tracking
		pausePlayButtonPauseIcon.SetActive(false);
		pausePlayButtonPlayIcon.SetActive(true);
		settingButton.SetActive(true);
		if(debugMenu)
		{
			debugPanelButton.SetActive(true);
		}
		// Back-to-editor is shown only during test play.
		backToEditorButton.SetActive(isTestPlay);
		infoDetail.SetActive(true);

		// The menu widgets start transparent and fade in over 0.2 s on the Unity realtime clock,
		// so the fade does not depend on the game's time scale.
		settingButton.alpha = 0.0f;
		debugPanelButton.alpha = 0.0f;
		backToEditorButton.alpha = 0.0f;
		infoDetail.alpha = 0.0f;

		// Guide text left from an earlier pause is cancelled before a new one starts.
		if(guideTextChore != null)
		{
			guideTextChore.Cancel();
		}
		guideTextChore = Chore.Execute(GuideTextChore);

		// Fade in
		TimeTracker fadeInTracker = TimeTracker.Create(0.2f, ClockType.UnityRealtime);
		while(!fadeInTracker.IsIntervalOver)
		{
			yield return WaitFor.Update();
			float t = Easing.CubicOut(fadeInTracker.IntervalRate01);
			settingButton.alpha = t;
			debugPanelButton.alpha = t;
			backToEditorButton.alpha = t;
			infoDetail.alpha = t;
		}

		// Left fade timer
		TimeTracker detailHideTracker = TimeTracker.Create(5.0f, 0.2f, ClockType.UnityRealtime);

		// Wait until play
		while(!detailHideTracker.IsIntervalOver && paused)
		{
			yield return WaitFor.Update();
			float inverseT = Easing.CubicOut(detailHideTracker.InverseIntervalRate01);
			infoDetail.alpha = inverseT;
		}
		if(detailHideTracker.IsIntervalOver)
		{
			infoDetail.SetActive(false);
		}

		// Holds the menu until paused turns false, which SetPausePlay(false) and ResetPausePlay
		// do.
		while(paused)
		{
			yield return WaitFor.Update();
		}

		// This will make track stopped
		pausePlayButtonPauseIcon.SetActive(true);
		pausePlayButtonPlayIcon.SetActive(false);

		// Fade out
		TimeTracker fadeOutTracker = TimeTracker.Create(0.1f, ClockType.UnityRealtime);
		while(!fadeOutTracker.IsIntervalOver)
		{
			yield return WaitFor.Update();
			float inverseT = Easing.Linear(fadeOutTracker.InverseIntervalRate01);
			settingButton.alpha = inverseT;
			debugPanelButton.alpha = inverseT;
			backToEditorButton.alpha = inverseT;
			infoDetail.alpha = inverseT;
		}

		settingButton.SetActive(false);
		debugPanelButton.SetActive(false);
		backToEditorButton.SetActive(false);
		infoDetail.SetActive(false);
	}

	private IEnumerator GuideTextChore()
	{
		guideText.SetActive(true);
		guideText.alpha = 0.0f;
		guideText.text = Model.I17N.GetText("id1638");

		// For alpha valid check
		yield return WaitFor.Update();

		// Cleared here, after the extra frame, so presses or drags from before this point do not
		// end the text.
		hideGuideText = false;

		// Show
		TimeTracker tracker = TimeTracker.Create(2.0f, 0.2f, ClockType.DateTime);
		while(!tracker.IsIntervalOver && paused && !hideGuideText)
		{
			yield return WaitFor.Update();
			float t = Easing.CubicOut(tracker.IntervalRate01);
			guideText.alpha = t;
		}
		
		// Wait until play
		while(paused && !hideGuideText)
		{
			yield return WaitFor.Update();
		}

		// Hide
		float fromAlpha = guideText.alpha;
		if(fromAlpha > 0.01f)
		{
			TimeTracker fadeOutTracker = TimeTracker.Create(0.1f, ClockType.UnityRealtime);
			while(!fadeOutTracker.IsIntervalOver)
			{
				yield return WaitFor.Update();
				float inverseT = Easing.Linear(fadeOutTracker.IntervalRate01);
				guideText.alpha = Mathf.Lerp(fromAlpha, 0.0f, inverseT);
			}
		}

		guideText.SetActive(false);
	}
	
	//-------------------------------------------------------------------------
	//  Handler helpers

	[Handler]
	private void Handler(ControlModeModule.Activated msg)
	{
		// Whenever the D-pad module is activated, play is treated as resumed.
		if(msg.ModuleName == "DPadControlModule")
		{
			SetPausePlay(false);
		}
	}

	[Handler("ScreenPanel/ScreenWidget")]
	private void Handler_ScreenWidget(UIAssistant.Pressed msg)
	{
		hideGuideText = true;
	}

	[Handler("ScreenPanel/ScreenWidget")]
	private void Handler_ScreenWidget(UIAssistant.Dragged msg)
	{
		hideGuideText = true;
	}
	
	[Handler]
	private void SlowStateChagned(ControlModeModule.Slowed msg)
	{
		hideGuideText = true;
	}

	[Handler]
	private IEnumerator Handler(Stage.Finished msg)
	{
		// A clear waits 1.5 s before fading the HUD and showing the clear widget; a failure fades
		// the HUD and shows the failed widget at once.
		int stageNumber = domain.Stage.Number;
		if(msg.Cleared)
		{
			stageClearWidget.StageNumber = stageNumber;
			stageClearWidget.Score = domain.ScoreCalculator.Score;

			// Daily stages are looked up as "Daily_" plus the stage number mod 1000 padded to
			// three digits, so 20045 becomes Daily_045; other stages use the map's own name.
			string mapName = Model.DB.IsDailyStage(stageNumber) ? "Daily_" + (stageNumber % 1000).ToString("000") : domain.Map.Data.Name;
			StageRecord stageRecord = Model.Storage.GetStageRecord(mapName);

			stageClearWidget.BestScore = stageRecord.BestScore;
			stageClearWidget.BestCharacter = stageRecord.CharacterId;
			// Counts as a first play when the stage is random or its number is at or above
			// DailyStageReached; number 12 with DailyStageReached 12 counts as first.
			stageClearWidget.IsFirstPlay = Model.DB.IsRandomStage(stageNumber) || stageNumber >= Model.Storage.DailyStageReached;

			stageClearWidget.TakeUnlocksSnapshots();

			yield return WaitFor.Seconds(1.5f);
			UITween.Fade(stageHudWidget, false, 0.5f);
			stageClearWidget.Show();
		}
		else
		{
			UITween.Fade(stageHudWidget, false, 0.5f);
			stageFailedWidget.StageNumber = stageNumber;
			stageFailedWidget.Show();
		}
	}

	[Handler]
	private void Handler(OptionPanelController.CloseMessage msg)
	{
		// After options close, the off-screen indicator is registered or unregistered only when
		// its presence differs from the stored setting.
		if(Model.Storage.UseIndicator)
		{
			if(GameSystem.FindModule<OffScreenIndicator>() == null)
			{
				GameSystem.RegisterModule(new OffScreenIndicator());
			}
		}
		else
		{
			if(GameSystem.FindModule<OffScreenIndicator>() != null)
			{
				GameSystem.UnregisterModule<OffScreenIndicator>();
			}
		}
	}	

	[Handler]
	private void Handler(InitialExecution.Paused msg)
	{
		// Only a pause request is acted on; an unpause message leaves the state as it is.
		if(msg.Pause)
		{
			SetPausePlay(true);
		}
	}

	//-------------------------------------------------------------------------
	//  Functions

	void SetPausePlay(bool pause)
	{
		// A pause while the pause menu chore is still executing, including its fade-out after
		// unpausing, is ignored; unpausing is always applied.
		if(pause && pauseMenuChore.IsExecuting)
		{
			return;
		}

		paused = pause;
		if(pause)
		{
			MasterAudio.PlaySound("SlowIn");
			// Touch control is activated only if that module is registered, which is not the case
			// after CleanupControlMode at the exit.
			if(GameSystem.FindModule("TouchControlModule") != null)
			{
				ControlModeModule.Activate("TouchControlModule");
			}
			pauseMenuChore.Execute();
		}
		else
		{
			MasterAudio.PlaySound("SlowOut");
			// Resuming always activates the D-pad module.
			ControlModeModule.Activate("DPadControlModule");
		}
	}

	void ResetPausePlay()
	{
		paused = false;
		pauseMenuChore.Cancel();

		if(guideTextChore != null)
		{
			guideTextChore.Cancel();
			guideTextChore = null;
		}

		pausePlayButtonPauseIcon.SetActive(true);
		pausePlayButtonPlayIcon.SetActive(false);
		settingButton.SetActive(false);
		debugPanelButton.SetActive(false);
		backToEditorButton.SetActive(false);
		infoDetail.SetActive(false);
		guideText.SetActive(false);
	}

	private void SetupControlMode()
	{
		// Existing control modules are removed first so a repeated setup does not register them
		// twice.
		CleanupControlMode();

		GameSystem.DynamicRegisterModule("DPadControlModule");
		GameSystem.DynamicRegisterModule("TouchControlModule");
	}

	private void CleanupControlMode()
	{
		ControlModeModule module;
		// Loops until FindModule finds none, since more than one ControlModeModule can be
		// registered.
		while((module = GameSystem.FindModule<ControlModeModule>()) != null)
		{
			GameSystem.UnregisterModule(module);
		}
	}

	private void DisplayFps()
	{
		// The label text is rebuilt only while it is shown and the FPS module reports a change.
		if (fpsLabel.GetActiveSelf() && fpsModule.FpsChanged)
		{
			fpsLabel.text = fpsModule.Fps.ToString("F2");
		}
	}
	
	private void DisplayMemory()
	{
		if (!Model.UIOptions.ShowMemory) return;

		// Profiler byte counts are divided by 1048576 (1024 × 1024) to give megabytes; 52428800
		// bytes shows as 50.00.
		float monoUsed = (float)Profiler.GetMonoUsedSize() / 1048576f;
		float monoHeap = (float)Profiler.GetMonoHeapSize() / 1048576f;

		float totalAlloc = (float)Profiler.GetTotalAllocatedMemory() / 1048576f;
		float totalReserved = (float)Profiler.GetTotalReservedMemory() / 1048576f;

		// Megabytes: mono used / mono heap - total allocated / total reserved
		memoryLabel.text = string.Format("{0:F2} / {1:F2} - {2:F2} / {3:F2}", monoUsed, monoHeap, totalAlloc, totalReserved);
	}
}
