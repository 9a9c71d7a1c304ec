/*
 * Drives the sub-menus opened from the options panel: language selection, customer support and a
 * scrolling staff roll. OpenSubMenu closes the option widget, shows one sub-widget recorded in
 * currentWidget and fades in the back button. CloseSubMenu reverses this and stops the staff-roll
 * scroll. Holding on the screen cover speeds up the roll, and clicking it closes any sub-menu
 * except the roll. Picking a language stores and saves the code, switches texts and locale, and
 * updates the language button sprite.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Melvezo;
using LodeRunner;
using LodeRunner.Common;
using LodeRunner.Model;
using LodeRunner.Protocol;

public class OptionSubPanelController : Module {

	// UI ---
	[SceneObject("UIRoot/OptionPanel/OptionWidget")]
	private UIWidget optionWidget;
	[SceneObject("UIRoot/OptionPanel/OptionWidget/ChangeLanguageButton/LanguageSprite")]
	private UISprite changeLanguageButtonSprite;

	[SceneObject("UIRoot/OptionSubPanel")]
	private UIPanel optionSubPanel;
	[SceneObject("UIRoot/OptionSubPanel/BackButton")]
	private UIWidget backButton;
	[SceneObject("UIRoot/OptionSubPanel/SelectLanguageWidget")]
	private UIWidget selectLanguageWidget;
	[SceneObject("UIRoot/OptionSubPanel/CustomerSupportWidget")]
	private UIWidget customerSupportWidget;
	[SceneObject("UIRoot/OptionSubPanel/StaffRoll")]
	private UIWidget staffRoll;
	[SceneObject("UIRoot/OptionSubPanel/StaffRoll/List")]
	private Transform staffRollListTr;
	[SceneObject("UIRoot/OptionSubPanel/StaffRoll/List/Logo_Cyletix&melveZo")]
	private UIWidget staffRollLast;
	[SceneObject("UIRoot/OptionSubPanel/SelectLanguageWidget/ButtonGroup")]
	private Transform selectLanguageButtonGroup;

	/// <summary>
	/// The roll takes 30 s of unscaled time, or 10 s while the cover is held, since time then
	/// advances 3 times as fast.
	/// </summary>
	private const float STAFF_ROLL_SCROLL_TIME = 30f;
	private const float STAFF_ROLL_SPEED_MULTIPLIER = 3f;

	// ---

	[Injection]
	private ToyModule toy;

	// ---

	private const string LANGUAGE_BUTTON_PREFIX = "LanguageButton_";
	/// <summary>
	/// A click filter with this prefix marks a language button, and the text after the prefix is
	/// the language id.
	/// </summary>
	private const string LANGUAGE_BUTTON_FILTER = "OptionSubPanel/LanguageButton_";
	private const string CS_BUTTON_FILTER = "OptionSubPanel/CS_Button_";

	/// <summary>
	/// The sub-widget now shown; CloseSubMenu compares it with staffRoll to choose between a fade
	/// and the close-window tween.
	/// </summary>
	private UIWidget currentWidget;
	private Chore staffRollScrollChore;
	private bool staffRollFastForward;

	// ----

	public override void OnRegistered()
	{
		optionSubPanel.SetActive(false);
		// Sets the language button sprite from the stored code at start.
		RefreshLanguageChangeButton();
	}

	public override void OnUnregistering()
	{
	}

	// ==== Message handler ====

	[Handler("OptionPanel/ChangeLanguageButton")]
	IEnumerator Handler_LanguageChange(UIAssistant.Clicked msg)
	{
		yield return OpenSubMenu(selectLanguageWidget);
	}

	[Handler("OptionPanel/CustomerSupportButton")]
	void Handler_CustomerSupport(UIAssistant.Clicked msg)
	{
		toy.ShowPlate();
	}

	[Handler("OptionPanel/CreditButton")]
	IEnumerator Handler_Credit(UIAssistant.Clicked msg)
	{
		// Resets the list to the top, since closing stops the previous roll wherever it had
		// reached.
		staffRollListTr.localPosition = Vector3.zero;
		yield return OpenSubMenu(staffRoll);
		// Scrolling starts only after the open tween has completed.
		staffRollScrollChore = Chore.Execute(StaffRollScrollChore);
	}

	[Handler("OptionSubPanel/BackButton")]
	IEnumerator Handler_BackButton(UIAssistant.Clicked msg)
	{
		yield return CloseSubMenu();
	}

	[Handler("OptionSubPanel/ScreenCover")]
	IEnumerator Handler_ScreenCover(UIAssistant.Clicked msg)
	{
		// During the staff roll, cover input drives fast-forward, so only the back button closes
		// it.
		if (currentWidget != staffRoll) {
			yield return CloseSubMenu();
		}
	}

	[Handler("OptionSubPanel/ScreenCover")]
	void Handler_ScreenCover(UIAssistant.Pressed msg)
	{
		staffRollFastForward = true;
	}

	[Handler("OptionSubPanel/ScreenCover")]
	void Handler_ScreenCover(UIAssistant.Released msg)
	{
		staffRollFastForward = false;
	}

	/// <summary>
	/// Receives every Clicked message but acts only on language filters; for example, the filter
	/// OptionSubPanel/LanguageButton_en gives the id EN.
	/// </summary>
	[Handler]
	IEnumerator Handler_LanguageButton(UIAssistant.Clicked msg)
	{
		var filter = msg.Filter as string;
		if (filter != null && filter.StartsWith(LANGUAGE_BUTTON_FILTER) == true) {
			string languageId = filter.Substring(LANGUAGE_BUTTON_FILTER.Length).ToUpper();
			Debug.Log("Change language to " + languageId);

			// LangCode 선택(Storage 저장)
			Storage.LangCode = languageId;
			StorageModule.SaveAll();

			I17N.ChangeLanguage(Storage.GetLangCode());
			toy.SetLocale(Storage.GetLangCode());

			RefreshLanguageChangeButton(); 
			yield return CloseSubMenu();
		}
	}

	// ==== Methods ====

	private IEnumerator OpenSubMenu(UIWidget widget)
	{
		InputBlockModule.BlockInput(0);
		// Waits for the option widget to finish closing before showing the sub-widget.
		yield return UITween.CloseWindow(optionWidget);

		RefreshLanguageSelectButtons();

		SetCurrentWidget(widget);
		UITween.OpenWindow(currentWidget, null, optionSubPanel);

		UITween.Fade(backButton, true, 0.2f);
		InputBlockModule.AllowInput();
	}

	private IEnumerator CloseSubMenu()
	{
		InputBlockModule.BlockInput(0);
		UITween.Fade(backButton, false, 0.2f);

		// The staff roll fades out over 0.25 s and its alpha is reset to 1 so it is visible on the
		// next open; other widgets use the close-window tween.
		if (currentWidget == staffRoll) {
			yield return UITween.Fade(currentWidget, false, 0.25f, 0f);
			optionSubPanel.SetActive(false);
			currentWidget.alpha = 1f;
		} else {
			yield return UITween.CloseWindow(currentWidget, null, optionSubPanel);
		}

		UITween.OpenWindow(optionWidget);
		InputBlockModule.AllowInput();

		// Stops the scroll coroutine only after the close has finished.
		Smart.Cleanup(ref staffRollScrollChore);
	}

	private IEnumerator StaffRollScrollChore()
	{
		// 레이아웃 보정(목록 중간 항목이 확장되기 때문에 앵커를 재계산하지 않으면 그만큼 끝 위치가 밀리게 됨)
		yield return WaitFor.Update();
		AlignStaffRoll();
		yield return WaitFor.Update();
		AlignStaffRoll();

		// The end position is the last item's y negated: an item at y -2000 moves the list up to
		// +2000, bringing that item to the list's origin.
		Vector3 endPos = staffRollLast.cachedTransform.localPosition;
		endPos.y = -endPos.y;

		// Clears fast-forward at the start so a press left over from before does not speed up the
		// new roll.
		staffRollFastForward = false;

		float elapsedTime = 0f;
		while (elapsedTime < STAFF_ROLL_SCROLL_TIME) {
			// Unscaled time keeps the roll moving even when the time scale is 0.
			elapsedTime += Time.unscaledDeltaTime * (staffRollFastForward ? STAFF_ROLL_SPEED_MULTIPLIER : 1f);
			float t = Mathf.Clamp01(elapsedTime / STAFF_ROLL_SCROLL_TIME);

			staffRollListTr.localPosition = Vector3.Lerp(Vector3.zero, endPos, t);
			yield return WaitFor.Update();
		}
	}

	private void AlignStaffRoll() {
		for (int i = 0; i < staffRollListTr.childCount; i++) {
			var t = staffRollListTr.GetChild(i);
			var w = t.GetComponent<UIWidget>();

			w.UpdateAnchors();
		}
	}

	private void RefreshLanguageChangeButton()
	{
		changeLanguageButtonSprite.spriteName = "Button_LanguageName_" + Storage.LangCode.ToLower();
	}

	private void RefreshLanguageSelectButtons()
	{
		for (int i = 0; i < selectLanguageButtonGroup.childCount; ++i) {
			var buttonTr = selectLanguageButtonGroup.GetChild(i);
			var bgTr = buttonTr.FindChild("BG");

			// The id is the child's name after LanguageButton_, upper-cased to match
			// Storage.LangCode; only the matching button's BG is shown.
			string languageId = buttonTr.name.Substring(LANGUAGE_BUTTON_PREFIX.Length).ToUpper();
			bgTr.SetActive(languageId == Storage.LangCode);
		}
	}

	private void SetCurrentWidget(UIWidget widget)
	{
		// Only the chosen sub-widget stays active.
		selectLanguageWidget.SetActive(widget == selectLanguageWidget);
		customerSupportWidget.SetActive(widget == customerSupportWidget);
		staffRoll.SetActive(widget == staffRoll);

		currentWidget = widget;
    }
}
