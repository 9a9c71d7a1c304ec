/*
 * Shows the pre-stage panel for a chosen stage order. An OpenCall message sets the stage and fills
 * in the title, play cost and character sprite. It swaps the stage list's gold display for the
 * panel's own, then opens the preparation window with input blocked during the delay. When the
 * stage is not a championship and only one character is unlocked, the panel is skipped and the
 * stage starts directly. Changing character closes the window and hands off to the character
 * selection panel, whose Closed message reopens it. A championship stage deducts its gold cost
 * before starting, and every path to a stage goes through ToStage's fade-out.
 */
using System.Collections;
using Melvezo;
using LodeRunner.Model;
using UnityEngine;

public class StageEntrancePanelController : Module
{
	public class OpenCall : MessageBase
	{
		/// <summary>
		/// Stage order to show, which the play button later starts.
		/// </summary>
		public int StageOrder;
	}
	[SceneObject("UIRoot/StageEntrancePanel")]
	UIPanel stageEntrancePanel;
	[SceneObject("UIRoot/StageSelectionPanel/Overlay/GoldInfo")]
	UIWidget stageListGoldInfoWidget;
	[SceneObject("UIRoot/StageEntrancePanel/GoldInfoWidget")]
	UIWidget goldInfoWidget;
	[SceneObject("UIRoot/StageEntrancePanel/StagePreparationWidget")]
	UIWidget stagePreparationWidget;
	[SceneObject("UIRoot/StageEntrancePanel/StagePreparationWidget/TitleIcon")]
	UISprite titleIcon;
	[SceneObject("UIRoot/StageEntrancePanel/StagePreparationWidget/TitleLabel")]
	UILabel titleLabel;
	[SceneObject("UIRoot/StageEntrancePanel/StagePreparationWidget/CharacterSprite")]
	UISprite characterSprite;
	[SceneObject("UIRoot/StageEntrancePanel/StagePreparationWidget/PlayButton/BG_Inner")]
	UIWidget playButtonBG;
	[SceneObject("UIRoot/StageEntrancePanel/StagePreparationWidget/PlayButton/GoldRibbon")]
	UIWidget playGoldRibbon;
	[SceneObject("UIRoot/StageEntrancePanel/StagePreparationWidget/PlayButton/GoldRibbon/GoldLabel")]
	UILabel playGoldLabel;

	[Injection] CharacterSelectionPanelController characterSelectionPanelController;

	public class Opened : MessageBase { }
	public class Closed : MessageBase { }

	private int stageOrder;
	private UILabel[] goldLabels;
	private Chore goldLabelAnimChore;

	public override void OnRegistered()
	{
		stageEntrancePanel.SetActive(false);
		// Caches the panel's eight gold labels, which RefreshGoldLabel updates through
		// goldLabelAnimChore.
		goldLabels = UIHelper.GetWidgetArray<UILabel>("UIRoot/StageEntrancePanel/GoldInfoWidget/GoldLabels/GoldLabel", 8);
	}

	public override void OnUnregistering()
	{
		stageEntrancePanel.SetActive(false);
		Smart.Cleanup(ref goldLabelAnimChore);
	}

	[Handler]
	IEnumerator Handler(OpenCall msg)
	{
		stageOrder = msg.StageOrder;

		var isChampionship = DB.IsChampionshipStage(stageOrder);

		if (!isChampionship && Storage.UnlockCharacters.Count == 1)
		{
			// 선택할 캐릭터가 하나 밖에 없으면 바로 게임 시작.
			yield return ToStage();
			yield break;
		}

		// Input stays blocked from here until the window tween is started after the 0.2 second
		// wait.
		InputBlockModule.BlockInput();

		titleIcon.spriteName = DB.GetStageIconName(stageOrder);
		titleLabel.text = I17N.GetStageTitleText(stageOrder);

		if (isChampionship)
		{
			playGoldLabel.text = StageOptions.ChampionStagePlayCost.ToString();
		}
		playGoldRibbon.SetActive(isChampionship);
		// The first colour is used only for a championship stage whose cost exceeds the collected
		// gold. For example, a cost of 100 with 80 gold gives the first colour, and 100 with 100
		// gives the second.
		playButtonBG.color = isChampionship && StageOptions.ChampionStagePlayCost > Storage.AccGoldCollected ? new Color32(191, 207, 214, 255) : new Color32(0, 206, 253, 255);

		UIHelper.RefreshGoldLabel(goldLabels, ref goldLabelAnimChore, true);

		UpdateCharacterSprite();

		stageEntrancePanel.SetActive(true);

		// The preparation window starts hidden and is opened by the tween after the delay.
		stagePreparationWidget.SetActive(false);
		stageListGoldInfoWidget.SetActive(false);
		goldInfoWidget.SetActive(true);
		goldInfoWidget.alpha = 1;

		new Opened().Dispatch();

		yield return WaitFor.Seconds(0.2f);

		UITween.OpenWindow(stagePreparationWidget);

		InputBlockModule.AllowInput();
	}

	[Handler("ScreenPanel/ScreenWidget")]
	IEnumerator Handler_ScreenWidget(UIAssistant.Clicked msg)
	{
		// Screen taps close the panel only while the preparation window is active.
		if (!stagePreparationWidget.isActiveAndEnabled)
			yield break;

		yield return Handler_CloseButton(msg);
	}

	[Handler("StageEntrancePanel/CloseButton")]
	IEnumerator Handler_CloseButton(UIAssistant.Clicked msg)
	{
		InputBlockModule.BlockInput();

		yield return UITween.CloseWindow(stagePreparationWidget);

		InputBlockModule.AllowInput();

		// Closed is sent after input is allowed again and before the panel hides and the stage
		// list's gold info returns.
		new Closed().Dispatch();

		yield return WaitFor.Seconds(0.2f);

		stageEntrancePanel.SetActive(false);
		stageListGoldInfoWidget.SetActive(true);
	}

	[Handler("StageEntrancePanel/ChangeButton")]
	IEnumerator Handler_ChangeButton(UIAssistant.Clicked msg)
	{
		InputBlockModule.BlockInput();

		UITween.Fade(goldInfoWidget, false, 0.2f);
		yield return UITween.CloseWindow(stagePreparationWidget);

		InputBlockModule.AllowInput();

		// The gold info has faded out with the window, and it fades back in when the character
		// selection panel reports Closed.
		characterSelectionPanelController.Open(withScreenCover: false);
	}

	[Handler]
	IEnumerator Handler(CharacterSelectionPanelController.Closed msg)
	{
		UpdateCharacterSprite();

		InputBlockModule.BlockInput();

		UITween.Fade(goldInfoWidget, true, 0.2f);
		yield return UITween.OpenWindow(stagePreparationWidget);

		InputBlockModule.AllowInput();
	}

	[Handler("StageEntrancePanel/PlayButton")]
	IEnumerator Handler_PlayButton(UIAssistant.Clicked msg)
	{
		InputBlockModule.BlockInput();

		var isChampionship = DB.IsChampionshipStage(stageOrder);
		if (isChampionship)
		{
			// Gold is deducted only when it covers the cost, and equal gold is enough: a cost of
			// 100 with 100 gold leaves 0. The one second wait follows the label refresh.
			if (Storage.AccGoldCollected >= StageOptions.ChampionStagePlayCost)
			{
				Storage.AccGoldCollected -= StageOptions.ChampionStagePlayCost;
				UIHelper.RefreshGoldLabel(goldLabels, ref goldLabelAnimChore, false);
				yield return WaitFor.Seconds(1f);
			}
			else
			{
				// Input is re-allowed before the notice, and the stage is not started.
				InputBlockModule.AllowInput();
				NotificationUIModule.ShowNotice(I17N.GetText("id1647"));
				yield break;
			}
		}

		InputBlockModule.AllowInput();

		yield return ToStage();
	}

	IEnumerator ToStage()
	{
		TransitionUIModule.Focus(TransitionDirection.Out, 0.7f, Vector2.zero);
		yield return WaitFor.Message<TransitionUIModule.Ended>();

		// Turns off the grayscale effect once the fade-out has ended, then starts the stage.
		GrayScaleEffector.Deactive(0, 0);

		AppStateModule.StartStage(stageOrder);
	}

	void UpdateCharacterSprite()
	{
		var row = DB.CharacterTable.Find(Storage.SelectedCharacter);
		// The sprite id is padded to two digits, so SpriteId 3 gives Character_Side_03.
		characterSprite.spriteName = "Character_Side_" + row.SpriteId.ToString("00");
	}
}
