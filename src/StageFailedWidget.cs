/*
 * Runs the stage-failure screen once the base class's Show reaches StageFinishedChore. It hides
 * the Runner child, fades in the game-over panel and starts the selected character's death
 * animation on a Spine object. On championship stages it then shows a gold-paid and an ad-backed
 * restart button; on other stages it shows one free restart button. A loop on a WaitButtonRequest
 * repeats until one choice leads to a retry, and then a call to domain.Setup for the same stage
 * number is reserved. The change button reopens character selection, and its Closed handler
 * reskins the runnerAnim that RunnerDeathAnim created.
 */
using System.Collections;
using DarkTonic.MasterAudio;
using Melvezo;
using Spine;
using Spine.Unity;
using UnityEngine;
using LodeRunner;
using LodeRunner.Model;
using Vectrosity;
using DG;

public class StageFailedWidget : StageFinishedWidgetBase
{
    [SceneObject("UIRoot/StagePanel/GameOverWidget")]
	private UIWidget gameOverWidget;
    [SceneObject("UIRoot/StagePanel/GameOverWidget/Runner")]
	private UIWidget runnerSprite;
    [SceneObject("UIRoot/StagePanel/GameOverWidget/GoldInfoWidget")]
	private UIWidget goldInfoWidget;
    [SceneObject("UIRoot/StagePanel/GameOverWidget/RestartButton")]
	private UIWidget restartButton;
    [SceneObject("UIRoot/StagePanel/GameOverWidget/RestartButton_Gold")]
	private UIWidget restartButtonGold;
    [SceneObject("UIRoot/StagePanel/GameOverWidget/RestartButton_Gold/Icon")]
	private UIWidget restartButtonGoldIcon;
    [SceneObject("UIRoot/StagePanel/GameOverWidget/RestartButton_Gold/GoldRibbon/GoldLabel")]
	private UILabel restartButtonGoldLabel;
    [SceneObject("UIRoot/StagePanel/GameOverWidget/RestartButton_Ad")]
	private UIWidget restartButtonAd;
    [SceneObject("UIRoot/StagePanel/GameOverWidget/RestartButton_Ad/Icon")]
	private UIWidget restartButtonAdIcon;
    [SceneObject("UIRoot/StagePanel/GameOverWidget/ChangeButton")]
	private UIWidget changeButton;

	[Injection]
	private LodeRunner.StageDomain domain;
	[Injection]
	private AdMobModule adMob;
	[Injection]
	private CharacterSelectionPanelController characterSelectionPanelController;

	private const string RETRY_BUTTON = "StagePanel/RestartButton";
	private const string RETRY_GOLD_BUTTON = "StagePanel/RestartButton_Gold";
	private const string RETRY_AD_BUTTON = "StagePanel/RestartButton_Ad";
	/// <summary>
	/// Built once in OnSetup and reused on every pass of the retry loop, which reads Pressed after
	/// each reply.
	/// </summary>
	private WaitButtonRequest retryButtonWaitReq;
	/// <summary>
	/// Eight digit labels that show the accumulated gold.
	/// </summary>
	private UILabel[] goldLabels;
	private Chore goldLabelAnimChore;
	private SkeletonAnimation runnerAnim;

	protected override bool OnSetup()
	{
		base.OnSetup();
		goldLabels = UIHelper.GetWidgetArray<UILabel>("UIRoot/StagePanel/GameOverWidget/GoldInfoWidget/GoldLabels/GoldLabel", 8);

		// All three restart button names are listed even though only one or two of those buttons
		// are shown; the base class handler waits for a click on any of them.
		retryButtonWaitReq = new WaitButtonRequest();
		retryButtonWaitReq.Buttons.Add(RETRY_BUTTON);
		retryButtonWaitReq.Buttons.Add(RETRY_GOLD_BUTTON);
		retryButtonWaitReq.Buttons.Add(RETRY_AD_BUTTON);

		// Only championship stages offer the ad retry, so only they request an interstitial ahead
		// of time.
		if (DB.IsChampionshipStage(this.domain.Stage.Number))
			adMob.RequestInterstitial();

		return true;
	}
	protected override void OnCleanup()
	{
		base.OnCleanup();
		goldLabels = null;
		retryButtonWaitReq = null;

		Smart.Cleanup(ref goldLabelAnimChore);
		adMob.CleanupRewardBasedVideo();
	}
	[Handler]
	private void Handler(StageDomain.Initialized msg)
	{
		// Repeats the request whenever the stage is set up again.
		if (DB.IsChampionshipStage(this.domain.Stage.Number))
			adMob.RequestInterstitial();
	}
	[Handler("StagePanel/ChangeButton")]
	private void Handler(UIAssistant.Clicked msg)
	{
		characterSelectionPanelController.Open(true);
	}
	[Handler]
	private void Handler(CharacterSelectionPanelController.Closed msg)
	{
		// Applies the newly chosen character's skin and scale to the death animation; the 0.2 base
		// scale is the same one RunnerDeathAnim uses.
		var crow = DB.CharacterTable.Find(Storage.SelectedCharacter);
		runnerAnim.SetSkin(crow.Skin);
		runnerAnim.transform.localScale = new Vector3(0.2f, 0.2f, 1) * crow.Scale;
	}

	protected override IEnumerator StageFinishedChore()
	{
		// The Runner child is hidden, but its position still anchors the Spine runner that
		// RunnerDeathAnim spawns.
		var oldRunner = this.gameOverWidget.cachedTransform.FindChildByName("Runner");
		if (oldRunner)
			oldRunner.SetActive(false);

		UIHelper.SetDigitLabels(goldLabels, Storage.AccGoldCollected);
	
		gameOverWidget.SetActive(true);
		yield return UITween.Fade(gameOverWidget, true, 0.5f);
		// The death animation runs as a separate tracked chore so the buttons below can appear
		// while it plays; base Clear cancels it.
		Execute(RunnerDeathAnim());

		yield return WaitFor.Seconds(1.0f);
		// The change button appears only when more than one character is unlocked and the stage is
		// not a test-play stage.
		if (Storage.UnlockCharacters.Count > 1 && !DB.IsTestPlayStage(this.StageNumber))
		{
			changeButton.SetActive(true);
			changeButton.alpha = 0;
			UITween.Fade(changeButton, true, 0.2f);
		}
		
		if (DB.IsChampionshipStage(this.StageNumber))
		{
			// The gold labels are refreshed at once, and the gold retry icon is tinted by whether
			// the gold covers ChampionStageRetryCost: with 300 gold and a cost of 500, it gets the
			// second color.
			UIHelper.RefreshGoldLabel(goldLabels, ref goldLabelAnimChore, true);
			restartButtonGoldIcon.color = (Storage.AccGoldCollected >= StageOptions.ChampionStageRetryCost) ?
				new Color32(0, 206, 253, 255) : new Color32(191, 207, 214, 255);
			restartButtonAdIcon.color = new Color32(0, 206, 253, 255);
			restartButtonGoldLabel.text = StageOptions.ChampionStageRetryCost.ToString();
			goldInfoWidget.SetActive(true);
			restartButtonGold.SetActive(true);
			restartButtonAd.SetActive(true);
			// The gold info and gold button fades run alongside the ad button fade, and only the
			// ad button fade is awaited.
			UITween.Fade(goldInfoWidget, true, 0.2f);
			UITween.Fade(restartButtonGold, true, 0.2f);
			yield return UITween.Fade(restartButtonAd, true, 0.2f);
		}
		else
		{
			restartButton.SetActive(true);
			yield return UITween.Fade(restartButton, true, 0.2f);
		}

		// Input is allowed only while waiting for a button and is blocked while a choice is
		// handled; branches that show a notice allow input again before showing it.
		bool retryStage = false;
		while (!retryStage)
		{
			InputBlockModule.AllowInput();
			yield return WaitFor.Reply<WaitButtonRequest>(retryButtonWaitReq);
			InputBlockModule.BlockInput();

			switch (retryButtonWaitReq.Pressed)
			{
				case RETRY_GOLD_BUTTON:
				{
					// Gold is deducted only after the balance check, so it cannot go below zero
					// here; the labels then refresh non-instantly for one second before the focus
					// transition closes on the runner.
					if (Storage.AccGoldCollected >= StageOptions.ChampionStageRetryCost)
					{
						retryStage = true;
						Storage.AccGoldCollected -= StageOptions.ChampionStageRetryCost;
						UIHelper.RefreshGoldLabel(goldLabels, ref goldLabelAnimChore, false);
						yield return WaitFor.Seconds(1.0f);
						TransitionUIModule.Focus(TransitionDirection.Out, 1.0f, domain.Stage.GetRunnerViewportPos());
						yield return WaitFor.Message<TransitionUIModule.Ended>();
					}
					else
					{
						// With too little gold, retryStage stays false and the loop waits for
						// another button.
						InputBlockModule.AllowInput();
						yield return NotificationUIModule.ShowNotice(I17N.GetText("id1647"));
					}
				}
				break;

				case RETRY_AD_BUTTON:
				{
					// If a load is in flight, the wait below takes the first
					// InterstitialLoadFinished message or expires after 5 seconds.
					adMob.RequestInterstitial();
					if (adMob.IsLoadingInterstitial)
					{
						var waitLoad = WaitFor.Messages();
						waitLoad.Kind<AdMobModule.InterstitialLoadFinished>(null, HandlerPriority.Default);
						waitLoad.Expire(5.0f);

						// Cancel removes the loading notice whichever way the wait ends.
						yield return NotificationUIModule.ShowLoading(I17N.GetText("id1802"));
						yield return WaitFor.Update();
						yield return waitLoad;
						NotificationUIModule.Cancel();

						// A timeout breaks out of the switch with retryStage still false, so the
						// buttons are offered again.
						if(waitLoad.IsExpired)
						{
							InputBlockModule.AllowInput();
							yield return NotificationUIModule.ShowNotice(I17N.GetText("id1803"));
							break;
						}
						else
						{
							// 로딩 실패
							AdMobModule.InterstitialLoadFinished loadFinishedMsg = (AdMobModule.InterstitialLoadFinished)waitLoad.Message;
							if(loadFinishedMsg.Success == false)
							{
								InputBlockModule.AllowInput();
								Debug.LogWarning(loadFinishedMsg.Message);

								// This exact error message selects a different notice from other
								// failures, and both cases go back to the button loop.
								if(loadFinishedMsg.Message == "No fill")
								{
									yield return NotificationUIModule.ShowNotice(I17N.GetText("id1801"));
								}
								else
								{
									yield return NotificationUIModule.ShowNotice(I17N.GetText("id1803"));
								}

								break;
							}
						}
					}

					TransitionUIModule.Focus(TransitionDirection.Out, 0.0f, Vector2.zero);
					yield return WaitFor.Message<TransitionUIModule.Ended>();

					// The tracker starts before the ad is shown. If InterstitialClosed arrives
					// within 5 seconds, IsIntervalOver is false and the stage is not retried. For
					// example, a close after 3 seconds leads to the notice below, and a close
					// after 30 seconds retries.
					var cancelTracker = TimeTracker.Create(5);	// 보여줄 타이밍을 놓쳤다면 인터벌 지난이후에도 취소한다
					// A failed show returns to the button loop with a notice.
					if(adMob.ShowInterstitial() == false)
					{
						InputBlockModule.AllowInput();
						yield return NotificationUIModule.ShowNotice(I17N.GetText("id1803"));
						break;
					}

					yield return WaitFor.Message<AdMobModule.InterstitialClosed>();

					retryStage = cancelTracker.IsIntervalOver;

					//기다리고있었는데 app active로 넘어가는 경우에 ad가 보이지 않는 경우가 있다
	                //close메시지를 받지 못했는데 다시 active상태로 변경된 현상이다.
	                //이경우에는 폐기버튼으로 처리해준다.
					if(retryStage == false)
					{
						// Reverses the earlier outward transition so the buttons are visible again
						// before the loop repeats.
						TransitionUIModule.Focus(TransitionDirection.In, 0.2f);
						yield return WaitFor.Message<TransitionUIModule.Ended>();
						InputBlockModule.AllowInput();
						yield return NotificationUIModule.ShowNotice(I17N.GetText("id1804"));
					}
				}
				break;

				case RETRY_BUTTON:
				{
					// The free retry focuses out over one second toward the runner's viewport
					// position.
					retryStage = true;
					TransitionUIModule.Focus(TransitionDirection.Out, 1.0f, domain.Stage.GetRunnerViewportPos());
					yield return WaitFor.Message<TransitionUIModule.Ended>();
				}
				break;
			}
		}
		// The setup call is queued through DPCModule instead of being run inside this chore.
		DPCModule.Reserve(0f, () => { domain.Setup(domain.Stage.Number);});
	}
	/// <summary>
	/// Finds or creates MiniStageBase under UIRoot, scaled by 200, and spawns the selected
	/// character's death animation in it without looping. Over 0.5 seconds the tint and the
	/// playback speed both rise from 0 to full; at IntervalRate01 0.25 the runner is a
	/// quarter-bright grey at full alpha and plays at quarter speed. OnEvent also uses
	/// MiniStageBase to parent landing particles.
	/// </summary>
	private IEnumerator RunnerDeathAnim()
	{
		var baseTr = TransformEx.Find("UIRoot/MiniStageBase") ?? TransformEx.Create("MiniStageBase", "UIRoot");
		baseTr.SetParent("UIRoot", false);
		baseTr.localScale = new Vector3(200, 200, 1);
		baseTr.localPosition = Vector3.zero;

		var runnerCharacter = DB.CharacterTable.Find(Storage.SelectedCharacter);
		var runnerSpine = this.SpawnSpine(runnerCharacter, baseTr, SpineMotion.Death.ToAnimName(), false);
		// Replaces the 0.125 scale set by SpawnSpine with 0.2 times the character's own scale.
		runnerSpine.localScale = new Vector3(0.2f, 0.2f, 1) * runnerCharacter.Scale;
		// Placed slightly left of and below the hidden Runner sprite, on the UI sorting layer
		// above other UI.
		runnerSpine.position = runnerSprite.cachedTransform.position + new Vector3(-0.225f, -0.075f);

		var renderer = runnerSpine.GetComponent<Renderer>();		
		renderer.sortingLayerName = "UI";
		renderer.sortingOrder = 5;

		this.runnerAnim = runnerSpine.GetComponent<SkeletonAnimation>();
		runnerAnim.Skeleton.SetColor(Color.black);

		var tracker = TimeTracker.Create(0.5f);
		while (!tracker.IsIntervalOver)
		{
			var color = (Color.white * tracker.IntervalRate01).OverrideAlpha(1.0f);
			runnerAnim.Skeleton.SetColor(color);						
			runnerAnim.timeScale = tracker.IntervalRate01;
			yield return WaitFor.Update();
		}
		runnerAnim.Skeleton.SetColor(Color.white);
		runnerAnim.timeScale = 1;
	}

	protected override void ResetWidgets()
	{
		ResetWidget(gameOverWidget);
		ResetWidget(goldInfoWidget);
		ResetWidget(restartButton);
		ResetWidget(restartButtonGold);
		ResetWidget(restartButtonAd);
		ResetWidget(changeButton);
	}
	/// <summary>
	/// Handles events from Spine objects that SpawnSpine hooked up. Events whose names start with
	/// Sound play the sound named by the event string. Events whose names start with FX play
	/// FX_Landing_Fail 0.9 units below the MiniStageBase origin and add it to Particles, so base
	/// Clear stops it.
	/// </summary>
	protected override void OnEvent(TrackEntry trackentry, Spine.Event e)
	{
		if (e.Data.Name.StartsWith("Sound"))
		{
			MasterAudio.PlaySound(e.String);
		}
		else if (e.Data.Name.StartsWith("FX"))
		{
			var worldTr = TransformEx.Find("UIRoot/MiniStageBase");
            var ps = PlaygroundEx.Play("FX_Landing_Fail", worldTr, new Vector3(0,-0.9f));							
            ps.transform.localScale = Vector3.one;
            ps.transform.SetLayer("UI");   
			Particles.Add(ps);
		}
	}
}
