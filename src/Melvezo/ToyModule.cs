/*
 * Wraps the NPA.NPAccount singleton as a Module: commands such as Login, Logout and
 * ShowAccountMenu call npa with this as the listener. Results come back through OnResult, which
 * picks a handler by requestTag; each handler updates the login state and publishes a result
 * message with DispatchResult. Login runs as a small state machine in authStep: EnterToy first,
 * then, on auth-crash errors, a login with LoginType, then a guest login when AllowGuest is set.
 * authStep returns to None once a LoginFinished is published. OnRegistered must run first, because
 * it sets npa, which every other member uses.
 */
using System;
using UnityEngine;
using LodeRunner.Model;
using LodeRunner.Common;


/** TOY에서 오류가 발생했을 경우 메인에서 닫고 유지보수 화면으로 가야 함. 
 *  -> 여기서 TOY가 오류가 발생했을 경우에 대한 결과를 드러냄.
 */

namespace Melvezo
{
public class ToyModule : Module, NPA.INPListener, NPA.INPRecvNotificationListener, NPA.INPListenerType
{
    // 인증 결과
    public class ToyResultMessageBase : SuccessMessageBase
    {
        /// <summary>
        /// Holds the result's raw errorCode cast to the enum, so values the enum does not name,
        /// such as MAINTENANCE_ERROR_CODE, can still appear.
        /// </summary>
        public NPA.NPErrorCode ErrorCode;
        public NPA.NPResult Result;
    }

    public class LoginFinished : ToyResultMessageBase
    {
        /// <summary>
        /// Captured before authStep is reset, so a failure reports which stage of the login chain
        /// it happened in.
        /// </summary>
        public AuthStep Step;
    }

    public class LogoutFinished : ToyResultMessageBase
    {
    }

    public class ConnectAccountFinished : ToyResultMessageBase
    {
    }

    public class GameServiceClosed : ToyResultMessageBase
    {
    }

    public class UnknownResultReceived : ToyResultMessageBase
    {
    }

    public class NotificationReceived : MessageBase
    {
        public SimpleJSON.JSONNode ReceiveNotification;
    }

    /// <summary>
    /// Compared against the raw int in LoginFailed and, after a cast, against the enum in
    /// IsMaintenanceError.
    /// </summary>
    public const Int32 MAINTENANCE_ERROR_CODE = -9;

    /// <summary>
    /// None means no login is in progress; Login refuses to start while authStep holds any other
    /// value.
    /// </summary>
    public enum AuthStep
    {
        None,
        EnterToy,
        Login,
        Guest,
    }

    // 유지보수 중인 상태로 로그인 되었나 - false 일 경우 LoginFinished의 에러코드를 참조한다.
    public bool IsMaintenance { get; protected set; }
    /// <summary>
    /// Requires both the local flag set by OnGetUserInfo and a logged-in type reported by npa; for
    /// NPLOginTypeGameCenter, the platform must also be enabled.
    /// </summary>
    public bool IsLogined
    {
        get
        {
            if (logined == false)
                return false;
            else if (CurrentLoginType == NPA.NPLoginType.NPLoginTypeNotLogined)
                return false;
            else if (CurrentLoginType == NPA.NPLoginType.NPLOginTypeGameCenter)
                return npa.IsEnableGamePlatform();
            else
                return true;
        }
    }
    public bool IsGuest
    {
        get { return logined && CurrentLoginType == NPA.NPLoginType.NPLoginTypeGuest; }
    }
    /// <summary>
    /// Asks npa on every read, so it throws before OnRegistered or after OnUnregistering, when npa
    /// is null.
    /// </summary>
    public NPA.NPLoginType CurrentLoginType
    {
        get { return npa.GetLoginType(); }
    }
    public AuthStep CurrentAuthStep
    {
        get { return authStep; }
    }
    public string Npsn { get; protected set; } // Toy Id
    public string NpToken { get; protected set; }
    public string NpUserName { get; protected set; }
    public NPA.NPCountry Country { get { return npa.getCountry(); } }
    public NPA.NPLocale Locale { get { return npa.getLocale(); } }
    // Push
    public string SenderId { get; set; }

    // Login
    public NPA.NPLoginType LoginType { get; set; }
    public bool AllowGuest { get; set; }
    public bool AllowPushService { get; set; }

    // ----------------------------------------------------------------------------------
    private NPA.NPAccount npa;
    private AuthStep authStep;

    /// <summary>
    /// Becomes true only after user info is fetched successfully, and becomes false as soon as
    /// Logout is called, before its result arrives.
    /// </summary>
    private Boolean logined;
    /// <summary>
    /// While true, login-type results go to OnConnectAccount instead of OnLogin, and further
    /// ShowAccountMenu calls are refused.
    /// </summary>
    private Boolean isConnectAccount;
    /// <summary>
    /// Set after EnterToy succeeds or fails with an auth-crash error and never cleared here, so
    /// later Login calls with AllowGuest skip EnterToy.
    /// </summary>
    private Boolean isToyEntered;
    // ----------------------------------------------------------------------------------

    public override void OnRegistered()
    {
        npa = NPA.NPAccount.Instance;

        // Push setup happens only at registration and after a successful login, so
        // AllowPushService and SenderId must be set before the module is registered.
        if (AllowPushService)
            npa.pushInit(this, SenderId);
    }

    public override void OnUnregistering()
    {
        npa = null;
    }

    // false면 이미 로그인이 진행중이라는 뜻, true면 로그인이 시작되었다는 뜻, 완료까지는 기다리고 있어라
    public bool Login(bool force = false)
    {
        // Returns false without doing anything if already logged in and not forced, or if a
        // previous attempt has not yet published its LoginFinished.
        if (IsLogined && force == false)
            return false;

        if (authStep != AuthStep.None)
            return false;

        if (isToyEntered && AllowGuest)
        {
            authStep = AuthStep.Login;

            // 이제 정식 접속 시도
            npa.Login(this);
        }
        else
        {
            // 첫 토이 접속 시도
            authStep = AuthStep.EnterToy;
            npa.EnterToy(this);
        }

        return true;
    }

    // 계정 연결하는 메뉴로 넘어가서 계정 연결을 풀고 다른 계정을 연결할 수 있다.
    // 연결된 계정 정보는 로그인/로그아웃 절차가 수행되지 않으면 플레이 게임에 반영되지 않는다!
    // 게스트 모드가 아니면 계정 연결을 할 수 없음
    public bool ShowAccountMenu()
    {
        if (isConnectAccount)
            return false;

        // Account linking is offered only to a logged-in guest, and only one menu request may be
        // open at a time.
        if (logined == false || CurrentLoginType != NPA.NPLoginType.NPLoginTypeGuest)
            return false;

        isConnectAccount = true;
        npa.ShowAccountMenu(this);
        return true;
    }

    // 로그아웃
    public void Logout()
    {
        logined = false;
        npa.Logout(this);
    }

    // 업적 리스트 보여주기
    public void ShowAchievement()
    {
        npa.showAchievement(this);
    }

    // 리더보드 보여주기
    public void ShowLeaderBoard()
    {
        npa.showAllLeaderBoard(this);
    }

    // NPPLATE 보여주기 - 게임 내 메뉴로 넘기기 전 단계에서는 사용하지 마세요
    public void ShowPlate()
    {
        // 정의된 필드가 아니라면 자유롭게 필드를 정의해서 사용할 수 있다
        var fields = new NPA.NPCSInfo();
        fields.Add("npsn", Npsn);
        fields.Add("platform", UnityEngine.Application.platform.ToString());
        fields.Add("application version", UnityEngine.Application.version);
        // The version field combines the Version entry from GameSystem.Config with a fixed suffix.
        fields.Add("version", "V." + GameSystem.Config["Version"] + "-0.001.1");

        int platformCode = UnityEngine.Application.platform == RuntimePlatform.Android ? 0 : 1; // Android 만 0

        npa.ShowPlate((int)platformCode, fields);
    }

    // 로케일 설정
    public void SetLocale(LangCode langCode)
    {
        // A LangCode without a case leaves the locale unchanged.
        switch (langCode)
        {
            case LangCode.KO:
                npa.setLocale(NPA.NPLocale.KO_KR); break;
            case LangCode.EN:
                npa.setLocale(NPA.NPLocale.EN_US); break;
            case LangCode.ZH:
                npa.setLocale(NPA.NPLocale.ZH_TW); break;
            case LangCode.JA:
                npa.setLocale(NPA.NPLocale.JA_JP); break;
            case LangCode.IT:
                npa.setLocale(NPA.NPLocale.IT_IT); break;
            case LangCode.FR:
                npa.setLocale(NPA.NPLocale.FR_FR); break;
            case LangCode.ES:
                npa.setLocale(NPA.NPLocale.ES_ES); break;
            case LangCode.DE:
                npa.setLocale(NPA.NPLocale.DE_DE); break;
            case LangCode.TH:
                npa.setLocale(NPA.NPLocale.TH_TH); break;
        }
    }

    // 업적 달성하기 성공을 기다리지 않음
    public void UnlockAchievement(string achievementId)
    {
        npa.unlockAchievementImmediate(achievementId, this);
    }

    public void SubmitLeaderBoardScore(string leaderBoardId, long score)
    {
        npa.submitScoreImmediate(leaderBoardId, score, this);
    }

    public bool IsMaintenanceError(NPA.NPErrorCode errorCode)
    {
        return errorCode == (NPA.NPErrorCode)MAINTENANCE_ERROR_CODE;
    }

    public bool IsNetworkError(NPA.NPErrorCode errorCode)
    {
        return
            errorCode == NPA.NPErrorCode.CODE_INVALID_NETWORK ||
            errorCode == NPA.NPErrorCode.CODE_NETWORK_CANCELED ||
            errorCode == NPA.NPErrorCode.CODE_NETWORK_CONNECTION_LOST ||
            errorCode == NPA.NPErrorCode.CODE_NETWORK_TIMEOUT ||
            errorCode == NPA.NPErrorCode.CODE_NETWORK_UNAVAILABLE;
    }

    private void LoginFailed(NPA.NPResult npResult, NPA.NPErrorCode errCode)
    {
        // Compares the raw int, so maintenance is detected even when the cast enum value has no
        // name; the message takes authStep before it is reset to None.
        IsMaintenance = npResult.errorCode == MAINTENANCE_ERROR_CODE;

        var msg = new LoginFinished() { ErrorCode = errCode, Result = npResult, Step = authStep };
        authStep = AuthStep.None;
        msg.DispatchResult(false);
    }

    // INPListener의 OnResult -----------------------------------
    public void OnResult(NPA.NPResult npResult)
    {
        NPA.NPErrorCode errCode = (NPA.NPErrorCode)npResult.errorCode;

        // Each request type is handled once; any tag without a case is published as
        // UnknownResultReceived.
        switch (npResult.requestTag)
        {
            case NPA.NPRequestTypeTag.NPRequestTypeEnterToy:
                OnEnterToy(npResult, errCode);
                break;
            case NPA.NPRequestTypeTag.NPRequestTypeLogin:
            case NPA.NPRequestTypeTag.NPRequestTypeLoginWithGameCenter:
            case NPA.NPRequestTypeTag.NPRequestTypeLoginWithGuest:

                // 계정 연결 중이면 계정 연결 결과로 처리한다.
                if (isConnectAccount)
                    OnConnectAccount(npResult, errCode);
                else
                    OnLogin(npResult, errCode);

                break;
            case NPA.NPRequestTypeTag.NPRequestTypeShowAccountMenu:
                OnConnectAccount(npResult, errCode);
                break;
            case NPA.NPRequestTypeTag.NPRequestTypeLogout:
                OnLogout(npResult, errCode);
                break;
            case NPA.NPRequestTypeTag.NPRequestTypeGameServiceScreen:
                OnGameServiceClosed(npResult, errCode);
                break;
            case NPA.NPRequestTypeTag.NPRequestTypeGetUserInfo:
                OnGetUserInfo(npResult, errCode);
                break;
            default:
                OnUnknownResultReceived(npResult, errCode);
                break;
        }
    }

    /// <summary>
    /// Trace on an auth-crash error: with LoginType NPLOginTypeGameCenter and the platform
    /// disabled, a guest login is tried if AllowGuest is set, and otherwise the attempt fails; any
    /// other LoginType retries with npa.Login. Other errors fail at once.
    /// </summary>
    private void OnEnterToy(NPA.NPResult npResult, NPA.NPErrorCode errCode)
    {
        if (errCode == NPA.NPErrorCode.Success)
        {
            isToyEntered = true;
            npa.GetUserInfo(this);
            return;
        }

        // 인증 오류면 로그인 단계로 넘어간다.
        if (npa.isAuthCrashError(npResult.errorCode))
        {
            isToyEntered = true;

            if (LoginType == NPA.NPLoginType.NPLOginTypeGameCenter && npa.IsEnableGamePlatform() == false)
            {
                // replace login "gcm" to "gst"
                if (AllowGuest)
                {
                    authStep = AuthStep.Guest;
                    npa.Login(NPA.NPLoginType.NPLoginTypeGuest, this);
                    return;
                }
            }
            else
            {
                // login
                authStep = AuthStep.Login;
                npa.Login(LoginType, this);
                return;
            }
        }

        this.LoginFailed(npResult, errCode);
    }

    private void OnLogin(NPA.NPResult npResult, NPA.NPErrorCode errCode)
    {
        // CODE_ALREADY_LOGIN counts as success, so both cases go on to fetch user info, which
        // completes the login.
        if (errCode == NPA.NPErrorCode.Success || errCode == NPA.NPErrorCode.CODE_ALREADY_LOGIN)
        {
            if (AllowPushService)
                npa.pushInit(this, SenderId);

            npa.GetUserInfo(this);
            return;
        }

        this.LoginFailed(npResult, errCode);
    }

    private void OnGetUserInfo(NPA.NPResult npResult, NPA.NPErrorCode errCode)
    {
        if (errCode == NPA.NPErrorCode.Success)
        {
            logined = true;

            // Reads result.npsn, result.npToken and result.npsnUserInfo.name from the response
            // JSON; the user name is copied into Storage and saved before any listener hears of
            // the login.
            Npsn = npResult.resultJson["result"]["npsn"].Value;
            NpToken = npResult.resultJson["result"]["npToken"].Value;
            NpUserName = npResult.resultJson["result"]["npsnUserInfo"]["name"].Value;
            Storage.UserName = NpUserName;

            StorageModule.SaveAll();

            var msg = new LoginFinished() { ErrorCode = errCode, Result = npResult, Step = authStep };
            // Dispatched before authStep returns to None, so a listener that calls Login during
            // this dispatch gets false.
            msg.DispatchResult(true);
            authStep = AuthStep.None;
            return;
        }

        // Example: from EnterToy with LoginType NPLOginTypeGameCenter and the platform disabled,
        // the step becomes Login, the inner test fails, and control falls into the next block.
        // There the step becomes Guest and a guest login is tried if AllowGuest is set; otherwise
        // the attempt fails.
        if (npa.isAuthCrashError(npResult.errorCode))
        {
            // recovery, execute under step
            // EnterToy -> Login -> Guest -> other
            if (authStep == AuthStep.EnterToy)
            {
                authStep = AuthStep.Login;
                 
                if (LoginType != NPA.NPLoginType.NPLOginTypeGameCenter || npa.IsEnableGamePlatform())
                {
                    npa.Login(LoginType, this);
                    return;
                }
            }

            if (authStep == AuthStep.Login)
            {
                authStep = AuthStep.Guest;

                if (AllowGuest)
                {
                    npa.Login(NPA.NPLoginType.NPLoginTypeGuest, this);
                    return;
                }
            }
        }

        this.LoginFailed(npResult, errCode);
    }

    private void OnConnectAccount(NPA.NPResult npResult, NPA.NPErrorCode errCode)
    {
        // Cleared before dispatch, so a listener can open the account menu again right away.
        isConnectAccount = false;
        var msg = new ConnectAccountFinished() { ErrorCode = errCode, Result = npResult };
        msg.DispatchResult(errCode == NPA.NPErrorCode.Success);
    }

    private void OnLogout(NPA.NPResult npResult, NPA.NPErrorCode errCode)
    {
        // An auth-crash error is also reported as a successful logout, since logined was already
        // cleared in Logout.
        bool crashed = npa.isAuthCrashError((int)errCode);
        bool isSuccess = errCode == NPA.NPErrorCode.Success || crashed == true;

        var msg = new LogoutFinished() { ErrorCode = errCode, Result = npResult };
        msg.DispatchResult(isSuccess);
    }

    private void OnGameServiceClosed(NPA.NPResult npResult, NPA.NPErrorCode errCode)
    {
        var msg = new GameServiceClosed() { ErrorCode = errCode, Result = npResult };
        msg.DispatchResult(errCode == NPA.NPErrorCode.Success);
    }

    private void OnUnknownResultReceived(NPA.NPResult npResult, NPA.NPErrorCode errCode)
    {
        var msg = new UnknownResultReceived() { ErrorCode = errCode, Result = npResult };
        msg.DispatchResult(errCode == NPA.NPErrorCode.Success);
    }
    // --------------------------------------------------------
    // 푸시
    public void OnRecvNotification(SimpleJSON.JSONNode recvNotification)
    {
        var msg = new NotificationReceived() { ReceiveNotification = recvNotification };
        // Unlike the other results, this is a plain Dispatch with no success flag.
        msg.Dispatch();
    }
}
}
