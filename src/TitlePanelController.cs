/*
 * Runs the title screen. On registration it reopens the stage list that fits how the player left
 * the previous app state, sets which menu buttons are locked, fills in the normal-stage progress
 * label, and starts the news request and the login flow. Menu clicks either slide the two title
 * groups off screen and dispatch a ShowCall to the stage selection panel, or show a lock notice;
 * the panel's ClosedMessage slides the groups back. ToyModule login state decides, through
 * CheckLogin, which login, start and game-service widgets are visible. A successful login resets
 * and then syncs stored progress with the server.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using Melvezo;
using LodeRunner;
using LodeRunner.Model;
using LodeRunner.Protocol;

public class TitlePanelController : Module
{
    [SceneObject("UIRoot/TitlePanel")]
    private UIPanel panel;

    [SceneObject("UIRoot/TitlePanel/_GroupUpper")]
    private UIWidget titleGroupUpper;

    [SceneObject("UIRoot/TitlePanel/_GroupLower")]
    private UIWidget titleGroupLower;

    [SceneObject("UIRoot/Notice")]
    private UIWidget notice;

    [SceneObject("UIRoot/TitlePanel/MenuWidget")]
    private UIWidget menuWidget;

    [SceneObject("UIRoot/TitlePanel/GoogleLogin")]
    private UIWidget googleLoginWidget;

    [SceneObject("UIRoot/TitlePanel/GameStart")]
    private UIWidget gameStartWidget;

    [SceneObject("UIRoot/TitlePanel/TitleMenuButton1/ProgressLabel")]
    private UILabel progressLabel;

    [SceneObject("UIRoot/TitlePanel/TitleMenuButton2")]
    private UISprite menuButton2;

    [SceneObject("UIRoot/TitlePanel/TitleMenuButton3")]
    private UISprite menuButton3;

    [SceneObject("UIRoot/TitlePanel/TitleMenuButton4")]
    private UISprite menuButton4;

    [SceneObject("UIRoot/TitlePanel/TitleMenuButton5")]
    private UISprite menuButton5;

    [SceneObject("UIRoot/TitlePanel/GooglePlayGameWidget")]
    private Transform googlePlayGameWidgetTr;

    [SceneObject("UIRoot/TitlePanel/AppleGameCenterWidget")]
    private Transform appleGameCenterWidgetTr;

    [SceneObject("UIRoot/TitlePanel/SamsungPhoneWidget")]
    private Transform samsungPhoneWidgetTr;

    [SceneObject("UIRoot/TitlePanel/GRB")]
    private UIWidget grbWidget;

    [Injection]
    private ToyModule toy;

    /// <summary>
    /// Handle to the news request started in OnRegistered, kept so OnUnregistering can clean it up
    /// if it is still running.
    /// </summary>
    private Chore fetchNewsChore;

    /// <summary>
    /// Set up, updated every frame, and cleaned up in step with this module's own lifecycle.
    /// </summary>
    private AutoRunnerController autoRunnerController = new AutoRunnerController();
    /// <summary>
    /// A single ShowCall is reused for every dispatch; ShowStageList overwrites StageType and
    /// Instant before each Dispatch.
    /// </summary>
    private StageSelectionPanelController.ShowCall stageListShowCall = new StageSelectionPanelController.ShowCall();

    public override void OnRegistered()
    {
        panel.ActivateDepthExclusively(true);
        UIHelper.CacheButtonDefaultColor(panel);

        panel.alpha = 1.0f;
        notice.SetActive(false);
        autoRunnerController.Setup();

        // Returning from the editor, or from a test play of a stage, reopens the user stage slot
        // list. Returning from any other stage reopens the list for the category of the last
        // played stage, instantly. For example, a stage for which DB.IsRandomStage is true opens
        // the Daily list. A stage that matches none of the checks leaves the title menu showing.
        AppStateModule.State prevState = AppStateModule.GetPrevState();
        if (prevState == AppStateModule.State.Editor || (prevState == AppStateModule.State.Stage && AppStateModule.IsTestPlay()))
            ShowStageList(StageSelectionPanelController.StageType.UserStageSlot, true);
        else if (prevState == AppStateModule.State.Stage)
        {
            int stage = AppStateModule.GetLastPlayStage();
            if (DB.IsNormalStage(stage))
                ShowStageList(StageSelectionPanelController.StageType.Normal, true);
            else if (DB.IsChampionshipStage(stage))
                ShowStageList(StageSelectionPanelController.StageType.Championship, true);
            else if (DB.IsDailyStage(stage) || DB.IsRandomStage(stage))
                ShowStageList(StageSelectionPanelController.StageType.Daily, true);
            else if (DB.IsClassicStage(stage))
                ShowStageList(StageSelectionPanelController.StageType.Classic, true);
        }
        // Runs even when a stage list was just opened, so the lock states and progress are current
        // once that list closes and the title slides back in.
        RefreshMenuState();

        TransitionUIModule.Focus(TransitionDirection.In, 1.0f, Vector2.zero);

        fetchNewsChore = Chore.Execute(FetchNewsChore);
        CheckLogin();
        RefreshGrbWidget();

        // On Windows and macOS editor or player builds, the progress sync runs once per process
        // because the static flag guards it. Setting the flag here also skips the automatic login
        // below.
        if (Application.platform == RuntimePlatform.WindowsEditor
            || Application.platform == RuntimePlatform.WindowsPlayer
            || Application.platform == RuntimePlatform.OSXEditor
            || Application.platform == RuntimePlatform.OSXPlayer)
        {
            if (!noMoreToyLogin)
                Chore.Execute(SyncGameProgress);
            noMoreToyLogin = true;
        }

        // Automatic login runs only when ToyModule is not logged in, the static flag is clear, and
        // the market configuration case that IsUnlockMenu checks does not apply. The menu and
        // login widgets stay hidden until the LoginFinished handler calls CheckLogin.
        if (!toy.IsLogined && !noMoreToyLogin && !GameSystem.IsConfigCase("Market", "Samsung"))
        {
            menuWidget.SetActive(false);
            googleLoginWidget.SetActive(false);
            gameStartWidget.SetActive(false);
            Chore.Execute(TryLogin);
        }
    }

    public override void Update()
    {
        autoRunnerController.Update();
    }

    public override void OnUnregistering()
    {
        panel.SetActive(false);
        autoRunnerController.Cleanup();
        Smart.Cleanup(ref fetchNewsChore);
    }

    /******************************************************
    ** 스테이지 선택
    ******************************************************/
    [Handler("TitlePanel/TitleMenuButton1")]
    private void Handler_TitleMenu_TitleMenuButton1(UIAssistant.Clicked msg)
    {
        // Normal stages have no unlock check, so this button always opens its list.
        ShowStageList(StageSelectionPanelController.StageType.Normal);
    }

    /// <summary>
    /// Buttons 2 to 5 use the same menu names that RefreshMenuState passes to SetMenuLock, so a
    /// button that looks locked also refuses to open and shows the lock notice instead.
    /// </summary>
    [Handler("TitlePanel/TitleMenuButton2")]
    private IEnumerator Handler_TitleMenu_TitleMenuButton2(UIAssistant.Clicked msg)
    {
        if (IsUnlockMenu("Champion"))
            ShowStageList(StageSelectionPanelController.StageType.Championship);
        else
            yield return ShowLockMenuNotice("Champion");
    }

    [Handler("TitlePanel/TitleMenuButton3")]
    private IEnumerator Handler_TitleMenu_TitleMenuButton3(UIAssistant.Clicked msg)
    {
        if (IsUnlockMenu("Creation"))
            ShowStageList(StageSelectionPanelController.StageType.Daily);
        else
            yield return ShowLockMenuNotice("Creation");
    }

    [Handler("TitlePanel/TitleMenuButton4")]
    private IEnumerator Handler_TitleMenu_TitleMenuButton4(UIAssistant.Clicked msg)
    {
        if (IsUnlockMenu("Classic"))
            ShowStageList(StageSelectionPanelController.StageType.Classic);
        else
            yield return ShowLockMenuNotice("Classic");
    }

    [Handler("TitlePanel/TitleMenuButton5")]
    private IEnumerator Handler_TitleMenu_TitleMenuButton5(UIAssistant.Clicked msg)
    {
        if (IsUnlockMenu("Editor"))
            ShowStageList(StageSelectionPanelController.StageType.UserStageSlot);
        else
            yield return ShowLockMenuNotice("Editor");
    }

    /// <summary>
    /// Reverses ShowStageList. It re-enables the panel, snaps both title groups to the same
    /// off-screen offsets of 360 up and down, and eases them back to the origin. Input is allowed
    /// again only after the 0.4 s tween time has passed.
    /// </summary>
    [Handler]
    private IEnumerator Handler(StageSelectionPanelController.ClosedMessage msg)
    {
        panel.SetActive(true);
        titleGroupUpper.cachedTransform.localPosition = new Vector3(0, 360);
        titleGroupLower.cachedTransform.localPosition = new Vector3(0, -360);
        UITween.Move(titleGroupUpper, Vector3.zero, 0.4f, Easing.ExpoOut);
        UITween.Move(titleGroupLower, Vector3.zero, 0.4f, Easing.ExpoOut);

        yield return WaitFor.Seconds(0.4f);
        InputBlockModule.AllowInput();
    }

    /// <summary>
    /// Sends a FetchNewsReq to the "ToServer" target and waits for its reply.
    /// </summary>
    private IEnumerator FetchNewsChore()
    {
        FetchNewsReq req = new FetchNewsReq();
        yield return WaitFor.Reply(req, "ToServer");
        if (req.Success)
        {
        }
    }

    /******************************************************
    ** Google Login
    ******************************************************/
    [Handler("TitlePanel/GoogleLeaderboardButton")]
    private void Handler_GoogleLeaderBoard(UIAssistant.Clicked msg)
    {
        Debug.Log("GoogleLeaderBoard");

        // The leaderboard and achievement buttons do nothing until ToyModule reports a login.
        if (toy.IsLogined == false)
            return;

        toy.ShowLeaderBoard();
    }

    [Handler("TitlePanel/GoogleAchievementButton")]
    private void Handler_GoogleAchievement(UIAssistant.Clicked msg)
    {
        Debug.Log("GoogleAchievement");

        if (toy.IsLogined == false)
            return;

        toy.ShowAchievement();
    }

    [Handler("TitlePanel/AppleLoginButton")]
    private void Handler_AppleGameCenter(UIAssistant.Clicked msg)
    {
        Debug.Log("AppleGameCenter");

        if (toy.IsLogined == false)
            return;

        // A guest account gets the account menu; any other logged-in account gets the achievement
        // view.
        if (toy.IsGuest == true)
            toy.ShowAccountMenu();
        else
            toy.ShowAchievement();
    }

    [Handler("TitlePanel/GetLRCButton")]
    private void Handler_GetLRC(UIAssistant.Clicked msg)
    {
        // Chooses the store link form by runtime platform, with a web page as the fallback for
        // every platform other than Android and iOS.
        if (Application.platform == RuntimePlatform.Android)
        {
            Application.OpenURL("market://details?id=com.torvitro.loderunnerclassic");
        }
        else if (Application.platform == RuntimePlatform.IPhonePlayer)
        {
            Application.OpenURL("itms-apps://itunes.apple.com/app/id582864706");
        }
        else
        {
            Application.OpenURL("https://play.google.com/store/apps/details?id=com.torvitro.loderunnerclassic");
        }
    }

    [Handler]
    private IEnumerator Handler(ToyModule.LoginFinished msg)
    {
        // On success, stored progress is first tied to the new account id and reset, then replaced
        // by the server copy in SyncGameProgress. Network and maintenance errors each show their
        // own notice, and both can show if both checks match. These errors leave the static flag
        // clear, so the next registration tries automatic login again. Any other error sets the
        // flag and stops later automatic attempts.
        if (msg.Success)
        {
            Storage.UpdateNpsnAndResetProgress(toy.Npsn);
            yield return SyncGameProgress();
        }
        else
        {
            bool isNetworkError = toy.IsNetworkError(msg.ErrorCode);
            bool isMaintenanceError = toy.IsMaintenanceError(msg.ErrorCode);

            NotificationUIModule.Cancel();

            if (isNetworkError)
            {
                NotificationUIModule.ShowNotice(I17N.GetText("id2000"));
            }
            if (isMaintenanceError)
            {
                NotificationUIModule.ShowNotice(I17N.GetText("id2001"));
            }
            if (!isNetworkError && !isMaintenanceError)
            {
                noMoreToyLogin = true;
            }

        }

        // Runs after success and after failure, so the widgets always reflect the final login
        // state.
        CheckLogin();
    }

    [Handler("TitlePanel/GoogleLogin")]
    private IEnumerator Handler_GoogleLogin(UIAssistant.Clicked msg)
    {
        // The login and game start buttons both run the same TryLogin path.
        return TryLogin();
    }

    [Handler("TitlePanel/GameStart")]
    private IEnumerator Handler_GameStart(UIAssistant.Clicked msg)
    {
        return TryLogin();
    }

    [Handler]
    private void Handler(I17N.LanguageChanged msg)
    {
        RefreshGrbWidget();
    }

    [Handler("TitlePanel/DummyExitButton")]
    private IEnumerator Handler(UIAssistant.Clicked msg)
    {
        // The exit confirmation exists only on Android, and the app quits only when the dialog
        // returns a positive result.
        if (Application.platform == RuntimePlatform.Android)
        {
            ChoreSignalReply<NotificationUIModule.DialogRequest> dialog = NotificationUIModule.ShowDialog(I17N.GetText("id1640"), false, false);
            yield return dialog;

            if (dialog.Req.Result)
                Application.Quit();
        }
    }

    [Handler]
    private IEnumerator Handler(ToyModule.GameServiceClosed msg)
    {
        // When the game service closes and the account is no longer logged in, this logs out,
        // refreshes the widgets, then holds this handler until LogoutFinished arrives.
        if (toy.IsLogined == false)
        {
            toy.Logout();
            CheckLogin();
            yield return WaitFor.Message<ToyModule.LogoutFinished>();
        }
    }

    [Handler]
    private IEnumerator Handler(ServerModule.LowVersion msg)
    {
        ChoreSignalReply<NotificationUIModule.DialogRequest> dialog = NotificationUIModule.ShowDialog(I17N.GetText("id2100"), true, false);
        yield return dialog;

        // A confirmed low-version dialog opens the platform's store page for this app, using the
        // same platform split as the other store links.
        if (dialog.Req.Result)
        {
            if (Application.platform == RuntimePlatform.Android)
            {
                Application.OpenURL("market://details?id=com.cyletix.melvezo.loderunner");
            }
            else if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                Application.OpenURL("itms-apps://itunes.apple.com/app/id1201708952");
            }
            else
            {
                Application.OpenURL("https://play.google.com/store/apps/details?id=com.cyletix.melvezo.loderunner");
            }
        }
    }

    /******************************************************
    ** 로컬 로직
    ******************************************************/
    private IEnumerator SyncGameProgress()
    {
        // Makes sure the server session exists, sends the local progress, and on success
        // overwrites the local copy with the progress returned in the reply. Menu locks, the
        // progress label, and any pending notification such as TryLogin's loading indicator are
        // refreshed or cancelled whether or not the request succeeded.
        yield return ServerModule.AssureLogin();

        SyncGameProgressReq syncReq = new SyncGameProgressReq();
        syncReq.Progress = Storage.GetProgress();
        yield return WaitFor.Reply(syncReq, "ToServer");
        if (syncReq.Success)
        {
            Storage.UpdateProgress(syncReq.Progress);
        }
        RefreshMenuState();
        NotificationUIModule.Cancel();
    }

    private void ShowStageList(StageSelectionPanelController.StageType stageType, bool instant = false)
    {
        // Input stays blocked while the groups slide out, with a zero tween time when instant is
        // set. After a fixed 0.45 s the panel is hidden and input is released. That delay does not
        // shrink for instant opens, so input stays blocked for 0.45 s even then.
        InputBlockModule.BlockInput();
        UITween.Move(titleGroupUpper, new Vector3(0, 360), instant ? 0 : 0.45f, Easing.ExpoIn);
        UITween.Move(titleGroupLower, new Vector3(0, -360), instant ? 0 : 0.45f, Easing.ExpoIn);
        stageListShowCall.StageType = stageType;
        stageListShowCall.Instant = instant;
        stageListShowCall.Dispatch();
        DPCModule.Reserve(0.45f, () =>
        {
            panel.SetActive(false);
            InputBlockModule.AllowInput();
        });
    }

    /// <summary>
    /// A locked button shows its Lock sprite, a "???" label and disabled colors. Its UILocalize is
    /// switched off so it cannot replace the placeholder. Unlocking turns it back on and sets the
    /// text from its Id. Color components whose tween target is named Border keep their normal
    /// color.
    /// </summary>
    private void SetMenuLock(string menuName, UISprite menuButton)
    {
        bool menuLocked = !IsUnlockMenu(menuName);

        Transform tr = menuButton.cachedTransform;
        UIButtonColor[] buttonColors = tr.GetComponents<UIButtonColor>();
        UILabel label = tr.FindChildByName<UILabel>("Label");
        LodeRunner.UILocalize locale = label.GetComponent<LodeRunner.UILocalize>();
        locale.enabled = !menuLocked;
        UISprite lockSprite = tr.FindChildByName<UISprite>("Lock");
        lockSprite.SetActive(menuLocked);
        label.text = menuLocked ? "???" : I17N.GetText(locale.Id);

        foreach (UIButtonColor uic in buttonColors)
        {
            if (uic.tweenTarget.name == "Border")
                continue;
            UIHelper.SetDisabledColor(uic, menuLocked);
        }
    }

    private bool IsUnlockMenu(string menuItem)
    {
        // Under this market configuration case, menus listed in DB.NEED_NETWORK_MENUS are always
        // locked, whatever Storage.UnlockMenus holds. Otherwise a menu is unlocked only when its
        // name is in Storage.UnlockMenus.
        if (GameSystem.IsConfigCase("Market", "Samsung") && DB.NEED_NETWORK_MENUS.Contains(menuItem))
            return false;
        else
            return Storage.UnlockMenus.Contains(menuItem);
    }

    private IEnumerator ShowLockMenuNotice(string menuName)
    {
        // Network-only menus under that configuration case get a notice followed by a dialog that
        // can open the store page. Every other locked menu gets a single notice.
        if (GameSystem.IsConfigCase("Market", "Samsung") && DB.NEED_NETWORK_MENUS.Contains(menuName))
        {
            yield return NotificationUIModule.ShowNotice(I17N.GetText("id1634"));

            ChoreSignalReply<NotificationUIModule.DialogRequest> dialog = NotificationUIModule.ShowDialog(I17N.GetText("id1635"), false, false);
            yield return dialog;

            if (dialog.Req.Result)
            {
                Application.OpenURL("market://details?id=com.cyletix.melvezo.loderunner");
            }
        }
        else
        {
            yield return NotificationUIModule.ShowNotice(I17N.GetText("id1636"));
        }
    }

    private void CheckLogin()
    {
        bool features = (Application.platform == RuntimePlatform.Android 
                            || Application.platform == RuntimePlatform.WindowsPlayer
                            || Application.platform == RuntimePlatform.WindowsEditor);
        bool imedenpotency = (Application.platform == RuntimePlatform.IPhonePlayer
                            || Application.platform == RuntimePlatform.OSXPlayer
                            || Application.platform == RuntimePlatform.OSXEditor);

        bool isWans = GameSystem.IsConfigCase("Market", "Samsung");

        // The player counts as logged in when ToyModule says so, when the market configuration
        // case applies, or when running in the Windows or macOS editor.
        bool logined = toy.IsLogined
                    || isWans
                    || (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.OSXEditor);

        // When not logged in, googleLoginWidget shows on Android and Windows and gameStartWidget
        // on iOS and macOS, and the menu is hidden. When logged in, the menu and the matching
        // platform service widget show, except that the Google Play widget stays hidden under the
        // configuration case.
        googleLoginWidget.SetActive(features && !logined);
        gameStartWidget.SetActive(imedenpotency && !logined);

        menuWidget.SetActive(logined);

        googlePlayGameWidgetTr.SetActive(features && logined && !isWans);
        appleGameCenterWidgetTr.SetActive(imedenpotency && logined);
        samsungPhoneWidgetTr.SetActive(isWans || !logined);
    }

    private void RefreshGrbWidget()
    {
        // 한국어 버전일 경우 GRB 표시
        grbWidget.SetActive(I17N.Code == LodeRunner.Common.LangCode.KO);
    }

    private IEnumerator TryLogin()
    {
        // Nothing happens under the market configuration case. An account that is already logged
        // in only refreshes the widgets. Otherwise the loading notice stays up after Login returns
        // true, and the LoginFinished path later cancels it. A false return cancels it at once.
        if (GameSystem.IsConfigCase("Market", "Samsung"))
            yield break;

        if (toy.IsLogined)
        {
            CheckLogin();
        }
        else
        {
            yield return NotificationUIModule.ShowLoading();
            yield return WaitFor.Update();
            if (toy.Login() == false)
            {
                NotificationUIModule.Cancel();
            }
        }
    }

    private void RefreshMenuState()
    {
        SetMenuLock("Champion", menuButton2);
        SetMenuLock("Creation", menuButton3);
        SetMenuLock("Classic", menuButton4);
        SetMenuLock("Editor", menuButton5);

        // The label shows the zone order of the furthest normal stage reached, then the progress
        // in that zone, rounded up. For example, zone 3 at 0.421 gives "Zone3\n43%", while zone 1
        // at 0.5 gives "\n50%", keeping a blank first line.
        int kingdom = DB.GetNoramlStageZoneOrder(Storage.NormalStageReached);
        string prefix = kingdom > 1 ? string.Format("Zone{0}\n", kingdom) : "\n";
        progressLabel.text = prefix + (Mathf.CeilToInt(DB.GetNoramlStageZoneProgress(kingdom, Storage.NormalStageReached) * 100.0f)) + "%";
    }

    /// <summary>
    /// Static, so it keeps its value across every registration of this module for the whole
    /// process. It is set after the desktop sync or after a login failure that is neither a network
    /// nor a maintenance error.
    /// </summary>
    private static bool noMoreToyLogin = false;
}
