/*
 * Base for stage selection panels built on a UIList; subclasses fill the list and supply a single
 * item prefab. Each frame, Update fades the left and right navigation buttons in or out by how far
 * the scroll position is from the list's head or tail. Those buttons jump six items, to
 * NavigationJumpIndex or to an end, through MoveTo, which sets the list position and then animates
 * the scroll from an overshoot back onto it. Items can register selection sprites that pulse while
 * any are registered, and the panel also refreshes gold labels and shows one-time guide notices.
 */
using System.Collections;
using System.Collections.Generic;

using Melvezo;


using UnityEngine;

using LodeRunner;
using LodeRunner.Model;

public abstract class StageListBase : ResettableEntity, IListItemUpdater
{	 
    [SceneObject ("UIRoot/StageSelectionPanel/StageSelectionList")]
	protected UIList List;

    [SceneObject("UIRoot/StageSelectionPanel/TitleIconSprite")]
	private UISprite titleIconSprite;
    [SceneObject("UIRoot/StageSelectionPanel/TitleLabel")]
	private UILabel titleLabel;
    [SceneObject("UIRoot/StageSelectionPanel/SubtitleRibbon")]
	protected UIWidget SubtitleWidget;
    [SceneObject("UIRoot/StageSelectionPanel/SubtitleRibbon/Label")]
	protected UILabel SubtitleLabel;

    [SceneObject("UIRoot/StageSelectionPanel/LeftButton")]
	private UIWidget leftButton;
    [SceneObject("UIRoot/StageSelectionPanel/RightButton")]
	private UIWidget rightButton;
    [SceneObject("UIRoot/StageSelectionPanel/LeftEndButton")]
	private UIWidget leftEndButton;
    [SceneObject("UIRoot/StageSelectionPanel/RightEndButton")]
	private UIWidget rightEndButton;

    [SceneObject("UIRoot/StageSelectionPanel/Overlay/QuickScrollWidget")]
	protected UIWidget QuickScrollWidget;

    [SceneObject("UIRoot/StageSelectionPanel/Overlay/GoldInfo")]
	protected UIWidget GoldInfoWidget;
    [SceneObject("UIRoot/StageSelectionPanel/Overlay/ExpInfo")]
	protected UIWidget ExpInfoWidget;
    [SceneObject("UIRoot/StageSelectionPanel/Overlay/ExpMaxInfo")]
	protected UIWidget ExpMaxInfoWidget;

    [SceneObject("UIRoot/StageSelectionPanel/Overlay/OptionButton")]
	protected UIWidget OptionButton;
    [SceneObject("UIRoot/StageSelectionPanel/Overlay/OptionButton/Label")]
	protected UILabel OptionButtonLabel;

    [SceneObject("UIRoot/StageSelectionPanel/HelpButton")]
	protected UIWidget HelpButton;

	/// <summary>
	/// The end buttons stop at this index before going on to the first or last item; it is zero
	/// unless a subclass sets it.
	/// </summary>
	protected int NavigationJumpIndex = 0;

	public string TitleIcon { get; set; }
	public string TitleTextId { get; set; }
	protected abstract Color BackgroundColor { get; }
	protected virtual Transform ListItemPreafb { get; set; }

	/// <summary>
	/// Smoothed alphas and SmoothDamp velocities for the two button pairs, updated in Update.
	/// </summary>
	private float leftButtonAlpha = 1;
	private float rightButtonAlpha = 1;
	private float leftButtonAlphaVelocity = 0;
	private float rightButtonAlphaVelocity = 0;
	private bool activeLeftButton = false;
	private bool activeRightButton = false;
	
	private Chore moveChore;

    private UILabel[] goldLabels;
    private Chore goldLabelAnimChore;

	private Dictionary<UIListItem, UISprite> activeSelections = new Dictionary<UIListItem, UISprite>();
    private Chore selectionAnimChore;
    
	protected override bool OnSetup()
	{
        List.OnSelected += ListOnSelected;
        goldLabels = UIHelper.GetWidgetArray<UILabel>("UIRoot/StageSelectionPanel/Overlay/GoldInfo/GoldLabels/GoldLabel", 8);

		OptionButton.SetActive (false);
		InitializeList();

		titleIconSprite.spriteName = TitleIcon;
		titleLabel.text = I17N.GetText(TitleTextId);

		GrayScaleEffector.Activate(BackgroundColor, 0.3f);

		return true;
	}

	protected abstract void InitializeList ();

	protected override void OnCleanup()
	{
		GrayScaleEffector.Deactive(0.2f);
		List.OnSelected -= ListOnSelected;
		List.Clear();

        Smart.Cleanup(ref goldLabelAnimChore);
		activeSelections.Clear();
		Smart.Cleanup(ref selectionAnimChore);
	}

	public override void Update()
	{
		// A side is active when the list is not empty and the scroll position is at least 40
		// percent of the view width from that end. With a 1000-wide view, a position 350 from the
		// head makes the left side inactive and one 450 away makes it active.
		activeLeftButton = List.Count > 0 && !(List.HeadScrollPos.Distance(List.ScrollPosition) < List.ViewRect.width * 0.4f);
		activeRightButton = List.Count > 0 && !(List.TailScrollPos.Distance(List.ScrollPosition) < List.ViewRect.width * 0.4f);

		// SmoothDamp with a 0.1 second smoothing time eases each alpha toward 1 or 0, and the same
		// value drives both the step button and the end button on that side.
		leftButtonAlpha = Mathf.SmoothDamp(leftButtonAlpha, activeLeftButton ? 1 : 0, ref leftButtonAlphaVelocity, 0.1f);
		rightButtonAlpha = Mathf.SmoothDamp(rightButtonAlpha, activeRightButton ? 1 : 0, ref rightButtonAlphaVelocity, 0.1f);

		leftButton.alpha = leftButtonAlpha;
		leftEndButton.alpha = leftButtonAlpha;
		rightButton.alpha = rightButtonAlpha;
		rightEndButton.alpha = rightButtonAlpha;
	}

	[Handler("StageSelectionPanel/LeftButton")]
	private void Handler_StageSelectionPanel_LeftButton(UIAssistant.Clicked msg)
	{
		// The buttons are only faded, not disabled, so clicks are ignored here while a side is
		// inactive.
		if (!activeLeftButton) return;

		// MoveTo clamps the result, so a jump of six from center index 3 stops at 0.
		MoveTo(List.GetCenterIndex() - 6);
	}
	[Handler("StageSelectionPanel/RightButton")]
	private void Handler_StageSelectionPanel_RightButton(UIAssistant.Clicked msg)
	{
		if (!activeRightButton) return;

		MoveTo(List.GetCenterIndex() + 6);
	}

	[Handler("StageSelectionPanel/LeftEndButton")]
	private void Handler_StageSelectionPanel_LeftEndButton(UIAssistant.Clicked msg)
	{
		if (!activeLeftButton) return;

		var centerIndex = List.GetCenterIndex();
		// From beyond NavigationJumpIndex, the button stops at that index; otherwise it goes to 0.
		// With a jump index of 20, center 35 goes to 20 and center 20 goes to 0.
		var targetIndex = centerIndex > this.NavigationJumpIndex ? this.NavigationJumpIndex : 0;
		MoveTo(targetIndex);
	}
	[Handler("StageSelectionPanel/RightEndButton")]
	private void Handler_StageSelectionPanel_RightEndButton(UIAssistant.Clicked msg)
	{
		if (!activeRightButton) return;

		var centerIndex = List.GetCenterIndex();
		// Mirrors the left end button: with a jump index of 20, center 10 goes to 20, and center
		// 20 or more goes to the last item.
		var targetIndex = centerIndex < this.NavigationJumpIndex ? this.NavigationJumpIndex : List.Count - 1;
		MoveTo(targetIndex);
	}

	[Handler]
	private void Handler(StageEntrancePanelController.Closed msg)
	{
		// Gold may have changed while the entrance panel was open, so the labels are refreshed at
		// once.
		RefreshGoldInfo (true);
	}

	private void MoveTo(int targetIndex)
	{
		targetIndex = Mathf.Clamp (targetIndex, 0, List.Count - 1);

		var centerIndex = List.GetCenterIndex ();
		var dir = centerIndex < targetIndex ? 1 : -1;
		var item = List.GetItem (targetIndex);

		// The overshoot is the target item's distance from center, capped at 300, or 300 when
		// GetItem returns null.
		var overMove = 300f;
		if (item != null) {
			overMove = Mathf.Min (Mathf.Abs (item.Center), 300);
		}

		// SetPosition puts the list on the target first, so the ScrollPosition used below is the
		// destination. The animation starts overMove past it in the travel direction and eases
		// back over 0.3 seconds.
		List.SetPosition(targetIndex);

		// Only one move animation runs at a time; a new move cancels the previous one.
		if (moveChore != null) {
			moveChore.Cancel ();
		}
		moveChore = Chore.Execute(MoveChore(List.ScrollPosition + overMove * dir, List.ScrollPosition, 0.3f, Easing.ExpoOut));
	}

	private IEnumerator MoveChore(float from, float to, float duration, System.Func<float, float, float, float, float> easing)
	{
		var startTime = TimeEx.Time;
		// A user drag ends the animation at once and skips the final snap, leaving the position to
		// the drag.
		while (startTime + duration > TimeEx.Time && !List.IsDragging) {
			// Elapsed time is clamped to the duration, and the easing turns it into t, which
			// blends from the start toward the target.
			var t = easing (Mathf.Clamp (TimeEx.Time - startTime, 0, duration), 0, 1, duration);
			List.SetScrollPosition (from + (to - from) * t);
			yield return WaitFor.Update();
		}

		if (!List.IsDragging) {
			List.SetScrollPosition (to);
		}
	}

	protected void AddActiveSelection(UIListItem listItem, UISprite selSpr)
	{
		activeSelections.AddOrUpdate(listItem, selSpr);

		// One pulse chore serves all registered sprites and is started by the first registration.
		if(selectionAnimChore == null)
			selectionAnimChore = Chore.Execute(SelectionAnimChore);
	}
	protected void RemoveActiveSelection(UIListItem listItem)
	{
		activeSelections.Remove(listItem);
        // Cleans up the pulse chore; AddActiveSelection starts a new one when the field is null.
        Smart.Cleanup(ref selectionAnimChore);
	}
	private IEnumerator SelectionAnimChore()
	{
		while(activeSelections.Count > 0)
		{
			// Uses unscaled time, so the one-second pulse continues even when the time scale is
			// zero.
			var t = (Mathf.Cos(Time.unscaledTime * Mathf.PI * 2) + 1) / 2;
			var alpha = Number.Proportion(0, t, 1, 0.5f, 1);

			foreach(UISprite sprite in activeSelections.Values)
				sprite.alpha = alpha;

			yield return WaitFor.Update();
		}
	}
	protected virtual void ListOnSelected(int index, object data)
	{
	}
	protected void RefreshGoldInfo(bool instant)
    {
        UIHelper.RefreshGoldLabel(goldLabels, ref goldLabelAnimChore, instant);
    }
	protected void ShowGuideOnce(string tutorialName, params string[] ids)
	{
		// Later calls with the same tutorial name show nothing. The name is recorded and all
		// storage is saved right after the guide chore starts, not after its notices finish.
		if(Storage.GuidedTutorials.Contains(tutorialName))
			return;

		ShowGuide(ids);

		Storage.GuidedTutorials.Add(tutorialName);
        StorageModule.SaveAll();
	}
	protected void ShowGuide(string[] ids)
	{
        Chore.Execute(ShowGuideChore, ids);
	}
	private IEnumerator ShowGuideChore(string[] ids)
	{
		// Each notice is awaited in turn, so the ids appear one after another in the given order.
		foreach (var msg in ids) 
			yield return NotificationUIModule.ShowNotice(I17N.GetText(msg));
	}
	public Transform GetListItemPrefab (object data)
	{
		// Every item uses the same prefab, whatever its data.
		return ListItemPreafb;
	}
	public virtual void UpdateListItem (UIList list, int index, UIListItem listItem)
	{
	}
	public virtual void RecycleListItem (UIList list, int index, UIListItem listItem)
	{
		// A recycled item's selection is unregistered, so the pulse no longer drives that item's
		// sprite once it is reused.
		RemoveActiveSelection(listItem);
	}
}
