/*
 * Shows modal popups over a shared screen cover: message boxes, text input boxes, notices, loading
 * spinners and error windows. Each popup is driven by a request whose coroutine handler answers
 * once a Close message arrives. Callers use the static Show helpers, which wrap a request in
 * WaitFor.Reply so the calling coroutine resumes when the handler replies. Handlers share the
 * widgetActive flag, so a new popup waits until the previous one has finished closing. They also
 * share a counted screen cover whose fade chores watch screenCoverActive, and button clicks or
 * cover taps set DialogResult and dispatch Close.
 */
using System.Collections;
using UnityEngine;
using Melvezo;
using DarkTonic.MasterAudio;
using LodeRunner.Model;

public class NotificationUIModule : Module
{
	[SceneObject("UIRoot/NotificationPanel")]
	UIPanel panel;

	[SceneObject("UIRoot/NotificationPanel/ScreenCover")]
	UIWidget screenCover;
	/// <summary>
	/// True while some ShowScreenCover call has no matching HideScreenCover; the fade chores and
	/// the spinner loop check it every frame and stop as soon as it changes.
	/// </summary>
	bool screenCoverActive = false;
	/// <summary>
	/// Unscaled time after which a tap on the cover dispatches Close; the loading handler sets it
	/// to -1, which turns tap-to-close off.
	/// </summary>
	float screenCoverInteractableTime;

	[SceneObject("UIRoot/NotificationPanel/NotificationWidget")]
	Transform notiTr;
	[SceneObject("UIRoot/NotificationPanel/ProgressWidget")]
	Transform progressTr;

	[SceneObject("UIRoot/NotificationPanel/MessageBoxWidget")]
	UIWidget dialogWidget;
	[SceneObject("UIRoot/NotificationPanel/MessageBoxWidget/Contents")]
	UILabel dialogLabel;
	[SceneObject("UIRoot/NotificationPanel/MessageBoxWidget/OkButton")]
	UIButton okButton;
	[SceneObject("UIRoot/NotificationPanel/MessageBoxWidget/CancelButton")]
	UIButton cancelButton;
	[SceneObject("UIRoot/NotificationPanel/MessageBoxWidget/ConfirmButton")]
	UIButton confirmButton;
	/// <summary>
	/// Same path as okButton, so this is the collider on the button object; handlers switch it off
	/// while the box animates in so early taps do nothing.
	/// </summary>
	[SceneObject("UIRoot/NotificationPanel/MessageBoxWidget/OkButton")]
	BoxCollider2D okButtonCollider;
	[SceneObject("UIRoot/NotificationPanel/MessageBoxWidget/CancelButton")]
	BoxCollider2D cancelButtonCollider;
	[SceneObject("UIRoot/NotificationPanel/MessageBoxWidget/ConfirmButton")]
	BoxCollider2D confirmButtonCollider;

	[SceneObject("UIRoot/NotificationPanel/InputBoxWidget")]
	UIWidget inputDialogWidget;
	[SceneObject("UIRoot/NotificationPanel/InputBoxWidget/Contents")]
	UILabel inputDialogLabel;
	[SceneObject("UIRoot/NotificationPanel/InputBoxWidget/OkButton")]
	UIButton inputOkButton;
	[SceneObject("UIRoot/NotificationPanel/InputBoxWidget/CancelButton")]
	UIButton inputCancelButton;
	[SceneObject("UIRoot/NotificationPanel/InputBoxWidget/OkButton")]
	BoxCollider2D inputOkButtonCollider;
	[SceneObject("UIRoot/NotificationPanel/InputBoxWidget/CancelButton")]
	BoxCollider2D inputCancelButtonCollider;
	[SceneObject("UIRoot/NotificationPanel/InputBoxWidget/NameInput")]
	UIInput input;

	[SceneObject("UIRoot/NotificationPanel/NoticeWidget")]
	UIWidget noticeWidget;
	[SceneObject("UIRoot/NotificationPanel/NoticeWidget/Window")]
	UIWidget noticeWindow;
	[SceneObject("UIRoot/NotificationPanel/NoticeWidget/MessageLabel")]
	UILabel noticeLabel;
	[SceneObject("UIRoot/NotificationPanel/NoticeWidget/LoadingIcon")]
	UIWidget noticeProgressIcon;
	/// <summary>
	/// Set when a handler shows its widget and cleared after its closing tween; the other handlers
	/// spin on it, so popups queue up one after another.
	/// </summary>
	bool widgetActive = false;

	[SceneObject("UIRoot/NotificationPanel/ErrorWidget")]
	UIWidget errorWidget;
	[SceneObject("UIRoot/NotificationPanel/ErrorWidget/Window")]
	UIWidget errorWindow;
	[SceneObject("UIRoot/NotificationPanel/ErrorWidget/MessageLabel")]
	UILabel errorLabel;
	[SceneObject("UIRoot/NotificationPanel/ErrorWidget/ErrorIcon")]
	UIWidget errorIcon;

	[Injection]
	UserMapStorageModule userMapStorage;

	/// <summary>
	/// Counts open or queued popups; every handler calls ShowScreenCover before waiting on
	/// widgetActive, so the cover stays up across a queue of popups.
	/// </summary>
	int screenCoverCount;
	Chore progressIconAnimChore;
	Chore screenCoverFadeInChore;
	Chore screenCoverFadeOutChore;

	/// <summary>
	/// Snapshot of the message box button colours; a danger dialog swaps the two sets so the accept
	/// button takes the cancel look.
	/// </summary>
	Color okDefault, okHover, okPressed, okDisabled;
	Color cancelDefault, cancelHover, cancelPressed, cancelDisabled;

	/// <summary>
	/// Set by the button handlers just before they dispatch Close, then copied into the request's
	/// Result; tapping the cover leaves it false.
	/// </summary>
	public bool DialogResult { get; protected set; }

    public override void OnRegistered()
    {
	    panel.SetActive(true);
		// The container panel is switched on and its popups switched off one by one, so each
		// handler shows just its own widget.
		UIHelper.CacheButtonDefaultColor(panel);
	    notiTr.SetActive(false);
	    progressTr.SetActive(false);
	    dialogWidget.SetActive(false);
		screenCover.SetActive(false);
		noticeWidget.SetActive(false);

		progressIconAnimChore = Chore.Create(ProgressIconAnimChore);
		screenCoverFadeInChore = Chore.Create(ScreenCoverFadeInChore);
		screenCoverFadeOutChore = Chore.Create(ScreenCoverFadeOutChore);
		
		widgetActive = false;
		screenCoverInteractableTime = 0;
		screenCoverCount = 0;

		// Taken before any handler recolours the buttons, so a later non-danger dialog can restore
		// the original colours.
		okDefault = okButton.defaultColor;
		okHover = okButton.hover;
		okPressed = okButton.pressed;
		okDisabled = okButton.disabledColor;
		cancelDefault = cancelButton.defaultColor;
		cancelHover = cancelButton.hover;
		cancelPressed = cancelButton.pressed;
		cancelDisabled = cancelButton.disabledColor;
	}

    public override void Update()
    {	    
    }

    public override void OnUnregistering()
    {
	    // Releases the three chores created in OnRegistered.
	    Smart.Cleanup(ref progressIconAnimChore);
	    Smart.Cleanup(ref screenCoverFadeInChore);
		Smart.Cleanup(ref screenCoverFadeOutChore);
    }

    public class Message : MessageBase
    {
        public string Text;
        public Color Color = Color.green;
    }

    public class Progress : MessageBase
    {
        public float Rate;
        public string Text;
        public bool On = true;
    }

    public class DialogRequest : RequestBase
    {
        public string Text;
		public bool AcceptIsDanger;
		public bool AcceptOnly;

        /// <summary>
        /// Filled from DialogResult before Reply, so it stays false when cancel or a cover tap
        /// closed the box.
        /// </summary>
        [Reply]
        public bool Result = false;
    }

    public class InputDialogRequest : RequestBase
    {
        public string Text;
        public string DefaultValue;
        public bool AcceptIsDanger;

        public UIInput.Validation Validation;

        [Reply]
        public bool Result = false;

        [Reply]
        public string Input;
    }

    public class NoticeRequest : RequestBase
    {
        public string Text;
    }

    public class LoadingRequest : RequestBase
    {
        public string Text;
    }

    public class ErrorRequest : RequestBase
    {
        public string Text;
    }

    public class Close : MessageBase
    {
    }

    public class UserStageUploadWithNoticeRequest : SuccessRequestBase
    {
        public int SlotNumber;
    }

    /// <summary>
    /// Yield the returned reply and then read Req.Result, as the upload chore does after its
    /// failure dialog.
    /// </summary>
    public static ChoreSignalReply<DialogRequest> ShowDialog(string text, bool acceptOnly = false, bool acceptIsDanger = false)
    {
        return WaitFor.Reply(new DialogRequest {Text = text, AcceptOnly = acceptOnly, AcceptIsDanger = acceptIsDanger});
    }

	public static ChoreSignalReply<InputDialogRequest> ShowInputDialog(string text, string defaultValue, UIInput.Validation validation)
	{
		return ShowInputDialog(text, defaultValue, false, validation);
	}

	public static ChoreSignalReply<InputDialogRequest> ShowInputDialog(string text, string defaultValue = null, bool acceptIsDanger = false, UIInput.Validation validation = UIInput.Validation.None)
	{
		return WaitFor.Reply(new InputDialogRequest { Text = text, DefaultValue = defaultValue, Validation = validation, AcceptIsDanger = acceptIsDanger });
	}

    public static ChoreSignalReply<NoticeRequest> ShowNotice(string text)
    {
        return WaitFor.Reply(new NoticeRequest { Text = text });
    }

    /// <summary>
    /// With null or empty text the message window stays hidden and the spinner shows on the cover
    /// by itself.
    /// </summary>
    public static ChoreSignalReply<LoadingRequest> ShowLoading(string text = null)
    {
		return WaitFor.Reply(new LoadingRequest { Text = text });
    }

	public static ChoreSignalReply<ErrorRequest> ShowError(string text)
	{
		return WaitFor.Reply(new ErrorRequest { Text = text });
	}

    /// <summary>
    /// Ends whichever handler is waiting on Close; a loading popup cannot be closed by tapping, so
    /// this is how it is dismissed.
    /// </summary>
    public static void Cancel()
    {
        new Close().Dispatch();
    }

    [RequestHandler]
    IEnumerator Handler(DialogRequest req)
    {
	    // The cover is requested before the queue wait, so it appears at once even while an
	    // earlier popup is still closing.
	    ShowScreenCover();
	    while (widgetActive) yield return WaitFor.Update();

	    // An accept-only box shows just the confirm button, so the ok and cancel colours are left
	    // alone.
	    if (!req.AcceptOnly)
	    {
		    okButton.defaultColor = req.AcceptIsDanger ? cancelDefault : okDefault;
		    okButton.hover = req.AcceptIsDanger ? cancelHover : okHover;
		    okButton.pressed = req.AcceptIsDanger ? cancelPressed : okPressed;
		    okButton.disabledColor = req.AcceptIsDanger ? cancelDisabled : okDisabled;
		    cancelButton.defaultColor = req.AcceptIsDanger ? okDefault : cancelDefault;
		    cancelButton.hover = req.AcceptIsDanger ? okHover : cancelHover;
		    cancelButton.pressed = req.AcceptIsDanger ? okPressed : cancelPressed;
		    cancelButton.disabledColor = req.AcceptIsDanger ? okDisabled : cancelDisabled;

		    // Applies the swapped colours at once instead of on the next state change.
		    okButton.UpdateColor(true);
		    cancelButton.UpdateColor(true);
	    }
	    
		okButton.SetActive(!req.AcceptOnly);
		cancelButton.SetActive(!req.AcceptOnly);
	    confirmButton.SetActive(req.AcceptOnly);

		widgetActive = true;
        dialogWidget.SetActive(true);
        
        dialogLabel.text = req.Text;
	    // Colliders stay off through the 0.25 s scale-in and the 0.5 s pause, so a tap still in
	    // progress cannot answer the new box.
	    okButtonCollider.enabled = false;
	    cancelButtonCollider.enabled = false;
        confirmButtonCollider.enabled = false;
        
		MasterAudio.PlaySound("MessageBoxShow");

		dialogWidget.cachedTransform.localScale = new Vector3(0.75f, 0.75f, 1f);
        yield return UITween.Scale(dialogWidget, Vector3.one, 0.25f, Easing.BackOut);

	    yield return WaitFor.Seconds(0.5f);
	    okButtonCollider.enabled = true;
	    cancelButtonCollider.enabled = true;
        confirmButtonCollider.enabled = true;
	    // Cover taps unlock 1 s after the buttons do, about 1.75 s after opening starts (0.25 +
	    // 0.5 + 1).
	    DialogResult = false;
	    screenCoverInteractableTime = Time.unscaledTime + 1;

		yield return WaitFor.Message<Close>();

		// Result is written before Reply so the caller reads it on resume; the cover begins fading
		// while the box still shrinks.
		req.Result = DialogResult;
	    HideScreenCover();
		req.Reply();

		MasterAudio.PlaySound("MessageBoxClose");

		yield return UITween.Scale(dialogWidget, new Vector3(0.75f, 0.75f, 1f), 0.25f, Easing.ExpoIn);

        // Cleared only after the shrink tween, which releases the next queued handler.
        widgetActive = false;
        dialogWidget.SetActive(false);
    }
    [Handler("NotificationPanel/MessageBoxWidget/OkButton")]
    void Handler_MessageBox_OkButton(UIAssistant.Clicked msg)
    {
	    DialogResult = true;
		new Close().Dispatch();
    }

    [Handler("NotificationPanel/MessageBoxWidget/CancelButton")]
    void Handler_MessageBox_CancelButton(UIAssistant.Clicked msg)
    {
		DialogResult = false;
        new Close().Dispatch();
    }

    [Handler("NotificationPanel/MessageBoxWidget/ConfirmButton")]
    void Handler_MessageBox_ConfirmButton(UIAssistant.Clicked msg)
    {
	    // Confirm gives the same result as OK; it replaces OK and Cancel in accept-only boxes.
	    DialogResult = true;
        new Close().Dispatch();
    }

	[RequestHandler]
	IEnumerator Handler(InputDialogRequest req)
	{
		ShowScreenCover();
		while (widgetActive) yield return WaitFor.Update();

		input.validation = req.Validation;
		// The field is reset to the request's default every time, so text from an earlier input
		// box does not carry over.
		input.value = req.DefaultValue;

		// The input box has no accept-only mode, so its colours are set on every request.
		inputOkButton.defaultColor = req.AcceptIsDanger ? cancelDefault : okDefault;
		inputOkButton.hover = req.AcceptIsDanger ? cancelHover : okHover;
		inputOkButton.pressed = req.AcceptIsDanger ? cancelPressed : okPressed;
		inputOkButton.disabledColor = req.AcceptIsDanger ? cancelDisabled : okDisabled;

		inputCancelButton.defaultColor = req.AcceptIsDanger ? okDefault : cancelDefault;
		inputCancelButton.hover = req.AcceptIsDanger ? okHover : cancelHover;
		inputCancelButton.pressed = req.AcceptIsDanger ? okPressed : cancelPressed;
		inputCancelButton.disabledColor = req.AcceptIsDanger ? okDisabled : cancelDisabled;

		inputOkButton.UpdateColor(true);
		inputCancelButton.UpdateColor(true);

		widgetActive = true;
		inputDialogWidget.SetActive(true);

		inputDialogLabel.text = req.Text;
		inputOkButtonCollider.enabled = false;
		inputCancelButtonCollider.enabled = false;

		MasterAudio.PlaySound("MessageBoxShow");

		inputDialogWidget.cachedTransform.localScale = new Vector3(0.75f, 0.75f, 1f);
		yield return UITween.Scale(inputDialogWidget, Vector3.one, 0.25f, Easing.BackOut);

		yield return WaitFor.Seconds(0.5f);
		inputOkButtonCollider.enabled = true;
		inputCancelButtonCollider.enabled = true;
		DialogResult = false;
		screenCoverInteractableTime = Time.unscaledTime + 1f;

		yield return WaitFor.Message<Close>();

		req.Result = DialogResult;
		req.Input = input.value;
		HideScreenCover();
		req.Reply();
		
		MasterAudio.PlaySound("MessageBoxClose");

		yield return UITween.Scale(inputDialogWidget, new Vector3(0.75f, 0.75f, 1f), 0.25f, Easing.ExpoIn);

		widgetActive = false;
		inputDialogWidget.SetActive(false);
	}

    [Handler("NotificationPanel/InputBoxWidget/OkButton")]
    void Handler_MessageBox_InputOkButton(UIAssistant.Clicked msg)
    {
	    DialogResult = true;
		new Close().Dispatch();
    }

    [Handler("NotificationPanel/InputBoxWidget/CancelButton")]
    void Handler_MessageBox_InputCancelButton(UIAssistant.Clicked msg)
    {
		DialogResult = false;
        new Close().Dispatch();
    }

    [RequestHandler]
    IEnumerator Handler(NoticeRequest req)
    {
		ShowScreenCover();
        while (widgetActive) yield return WaitFor.Update();

        widgetActive = true;
        noticeWidget.SetActive(true);

        noticeLabel.text = req.Text;
        noticeProgressIcon.SetActive(false);
        // Empty text hides the window but still keeps the cover up; tapping it closes the notice
        // after 0.5 s.
        noticeWindow.SetActive(!req.Text.IsNullOrEmpty());

		MasterAudio.PlaySound("MessageBoxShow");

		noticeWindow.cachedTransform.localScale = new Vector3(0.75f, 0.75f, 1f);
        // The opening tween is not awaited so the tap delay starts at once; after Close the
        // handler still waits for the tween, so the shrink never overlaps it.
        var tween = UITween.Scale(noticeWindow, Vector3.one, 0.25f, Easing.BackOut);
	    screenCoverInteractableTime = Time.unscaledTime + 0.5f;
		yield return WaitFor.Message<Close>();
	    yield return WaitFor.Chore(tween);

		HideScreenCover();
		req.Reply();
		
		MasterAudio.PlaySound("MessageBoxClose");

		yield return UITween.Scale(noticeWindow, new Vector3(0.75f, 0.75f, 1f), 0.25f, Easing.ExpoIn);

        widgetActive = false;
        noticeWidget.SetActive(false);
    }

    [RequestHandler]
    IEnumerator Handler(LoadingRequest req)
    {
		ShowScreenCover();
        while (widgetActive) yield return WaitFor.Update();

        widgetActive = true;
        noticeWidget.SetActive(true);
        
        noticeLabel.text = req.Text;
        noticeProgressIcon.SetActive(true);
        noticeWindow.SetActive(!req.Text.IsNullOrEmpty());

		// Spins the icon for as long as the cover is active.
		progressIconAnimChore.Execute();

		MasterAudio.PlaySound("MessageBoxShow");

		noticeWindow.cachedTransform.localScale = new Vector3(0.75f, 0.75f, 1f);
        var tween = UITween.Scale(noticeWindow, Vector3.one, 0.25f, Easing.BackOut);
	    yield return WaitFor.Chore(tween);

        // Replies as soon as the window has opened, before any Close, so the caller keeps working
        // under the spinner and later calls Cancel.
        req.Reply();

		// A negative time turns cover taps off, leaving Cancel as the way to close a loading
		// popup.
		screenCoverInteractableTime = -1f;
	    yield return WaitFor.Message<Close>();
		HideScreenCover();

		MasterAudio.PlaySound("MessageBoxClose");

        yield return UITween.Scale(noticeWindow, new Vector3(0.75f, 0.75f, 1f), 0.25f, Easing.ExpoIn);

        widgetActive = false;
        noticeWidget.SetActive(false);
		progressIconAnimChore.Reset();
    }

	[RequestHandler]
	IEnumerator Handler(ErrorRequest req)
	{
		ShowScreenCover();
		while (widgetActive) yield return WaitFor.Update();

		widgetActive = true;
		errorWidget.SetActive(true);

		errorLabel.text = req.Text;

		MasterAudio.PlaySound("MessageBoxShow");

		errorIcon.cachedTransform.localScale = new Vector3(0.75f, 0.75f, 1f);
		errorWindow.cachedTransform.localScale = new Vector3(0.75f, 0.75f, 1f);
		// The icon tween runs alongside the window tween without being awaited; both last 0.25 s,
		// so they end together.
		UITween.Scale(errorIcon, Vector3.one, 0.25f, Easing.BackOut);
		yield return UITween.Scale(errorWindow, Vector3.one, 0.25f, Easing.BackOut);

		screenCoverInteractableTime = Time.unscaledTime + 0.5f;
		yield return WaitFor.Message<Close>();
		HideScreenCover();
		req.Reply();

		MasterAudio.PlaySound("MessageBoxClose");

		UITween.Scale(errorIcon, new Vector3(0.75f, 0.75f, 1f), 0.25f, Easing.ExpoIn);
		yield return UITween.Scale(errorWindow, new Vector3(0.75f, 0.75f, 1f), 0.25f, Easing.ExpoIn);

		widgetActive = false;
		errorWidget.SetActive(false);
	}

	[Handler("NotificationPanel/ScreenCover")]
	void Handler(UIAssistant.Clicked msg)
	{
		// A negative time never closes; otherwise the tap must come after the stored time.
		if (screenCoverInteractableTime >= 0 && Time.unscaledTime > screenCoverInteractableTime)
			new Close().Dispatch();
	}
	
	[RequestHandler]
	IEnumerator UserStageUploadWithNoticeChore(UserStageUploadWithNoticeRequest req)
	{
		var userMap = userMapStorage.LoadFrom(req.SlotNumber);
		// A slot that is already uploaded is answered false with no popup and no upload.
		if (userMap.IsUploaded)
		{
			req.ReplyResult(false);
			yield break;
		}

		// At the upload limit a notice is shown and the loop is skipped, so the reply is false.
		var tryUpload = userMapStorage.GetUploadedUserMapCount() < InGameEditorOptions.UserStageUploadLimit;
		var success = false;
		if (!tryUpload)
			ShowNotice(string.Format(I17N.GetText("id1606"), InGameEditorOptions.UserStageUploadLimit));
		while (tryUpload)
		{
			// Waits until the loading popup has opened, then makes sure of a login before
			// uploading.
			yield return ShowLoading(I17N.GetText("id1613"));
			yield return WaitFor.Update();
			yield return ServerModule.AssureLogin();

			var uploadReq = new UserMapStorageModule.UploadRequest {SlotNumber = req.SlotNumber};
			// The spinner stays up at least 1 s in total: an upload of 0.3 s is padded by 0.7 s,
			// one of 1.4 s gets Max(-0.4, 0) = 0.
			var startTime = Time.unscaledTime;
			yield return WaitFor.Reply(uploadReq);

			// don't ignore loading bar
			yield return WaitFor.Seconds(Mathf.Max(1 - (Time.unscaledTime - startTime), 0));

			// Closes the loading popup opened at the top of this pass.
			Cancel();

			success = uploadReq.Success;
			if (success)
			{
				// The two notices come one after the other, each waiting for its tap.
				yield return ShowNotice(I17N.GetText("id1604"));
				yield return ShowNotice(I17N.GetText("id1605"));
				tryUpload = false;
			}
			else
			{
				var dialog = ShowDialog(I17N.GetText("id1615"));

				yield return dialog;

				// Accepting the failure dialog repeats the whole pass, including loading and
				// login; declining leaves success false.
				tryUpload = dialog.Req.Result;
			}
		}

		req.ReplyResult(success);
	}

    /// <summary>
    /// Spins at -180 degrees per unscaled second, so after 2 s the icon has made one full turn; the
    /// loop ends once the cover is hidden.
    /// </summary>
    IEnumerator ProgressIconAnimChore()
	{
		var startTime = Time.unscaledTime;
		while (screenCoverActive)
		{
			var elapsedTime = Time.unscaledTime - startTime;
			noticeProgressIcon.cachedTransform.localRotation = Quaternion.Euler(0, 0, -180 * elapsedTime);
			yield return WaitFor.Update();
		}
	}

	IEnumerator ScreenCoverFadeInChore()
	{
		// If the cover is still visible, for example halfway through a fade-out, the fade starts
		// from its current alpha instead of from 0.
		var fromAlpha = screenCover.isActiveAndEnabled ? screenCover.alpha : 0;
		screenCover.SetActive(true);
		screenCover.alpha = fromAlpha;

		var fadeTime = TimeTracker.Create(0.2f);
		while (screenCoverActive && !fadeTime.IsIntervalOver)
		{
			// Eases the alpha toward full over 0.2 s with a CubicOut curve.
			var t = Easing.CubicOut(fadeTime.IntervalRate01);
			screenCover.alpha = 0.Proportion(t, 1, fromAlpha, 1);
			yield return WaitFor.Update();
		}
		screenCover.alpha = 1;
	}

	IEnumerator ScreenCoverFadeOutChore()
	{
		// Waiting one frame lets a popup that opens in the same frame as the hide set
		// screenCoverActive again, which cancels this fade.
		yield return WaitFor.Update();
		if (!screenCover.isActiveAndEnabled || screenCoverActive) yield break;

		var fromAlpha = screenCover.alpha;

		var fadeTime = TimeTracker.Create(0.2f);
		while (!screenCoverActive && !fadeTime.IsIntervalOver)
		{
			var t = Easing.CubicIn(fadeTime.IntervalRate01);
			screenCover.alpha = 0.Proportion(t, 1, fromAlpha, 0);
			yield return WaitFor.Update();
		}
		screenCover.alpha = 0;
		screenCover.SetActive(false);
	}

    void ShowScreenCover()
    {
	    screenCoverCount++;
	    screenCoverActive = true;
		screenCoverFadeInChore.Execute();
    }

    void HideScreenCover()
    {
	    // The clamp keeps extra hides from going below zero; a count of 2 drops to 1 and keeps the
	    // cover, a count of 1 drops to 0 and fades it out.
	    screenCoverCount = Mathf.Max(0, screenCoverCount - 1);
	    if (screenCoverCount == 0)
	    {
			screenCoverActive = false;
			screenCoverFadeOutChore.Execute();
	    }
    }
}
