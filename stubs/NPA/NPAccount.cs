// Stand-in for the platform sign-in SDK (NPA): no account service is reachable, so sign-in requests answer "not signed in" on the next frame (a test may set a signed-in account: SignedInForTests).
using System;
using System.Collections.Generic;
using SimpleJSON;
using UnityEngine;

namespace NPA
{
    public interface INPListenerType { }

    public interface INPListener : INPListenerType
    {
        void OnResult(NPResult result);
    }

    public interface INPRecvNotificationListener : INPListenerType
    {
        void OnRecvNotification(JSONNode recvNotification);
    }

    public enum NPLoginType { NPLoginTypeNotLogined, NPLoginTypeGuest, NPLOginTypeGameCenter }

    public enum NPRequestTypeTag
    {
        NPRequestTypeEnterToy, NPRequestTypeLogin, NPRequestTypeLoginWithGameCenter, NPRequestTypeLoginWithGuest,
        NPRequestTypeShowAccountMenu, NPRequestTypeLogout, NPRequestTypeGameServiceScreen, NPRequestTypeGetUserInfo
    }

    public enum NPErrorCode
    {
        Success = 0,
        CODE_NOT_SIGNED_IN = 1001,            // the stand-in's answer: no account service, not signed in
        CODE_ALREADY_LOGIN = 1002,
        CODE_INVALID_NETWORK = 2001,
        CODE_NETWORK_CANCELED = 2002,
        CODE_NETWORK_CONNECTION_LOST = 2003,
        CODE_NETWORK_TIMEOUT = 2004,
        CODE_NETWORK_UNAVAILABLE = 2005,
    }

    public enum NPCountry { Unknown }

    public enum NPLocale { KO_KR, EN_US, ZH_TW, JA_JP, IT_IT, FR_FR, ES_ES, DE_DE, TH_TH }

    public class NPResult
    {
        public int errorCode;
        public string errorText;
        public NPRequestTypeTag requestTag;
        public JSONNode resultJson;
    }

    // Customer-support fields shown on the plate.
    public class NPCSInfo : Dictionary<string, string> { }

    public class NPAccount
    {
        static NPAccount instance;
        public static NPAccount Instance { get { return instance ?? (instance = new NPAccount()); } }

        /// <summary>
        /// For tests only: a test's own call may set a signed-in account here (a run, config or start never does); while it
        /// is set, sign-in requests succeed with it. Null (the default) answers "not signed in".
        /// </summary>
        public static SignedInAccount SignedInForTests;

        public class SignedInAccount
        {
            public string Npsn, NpToken, Name;
        }

        NPLocale locale = NPLocale.EN_US;

        public NPLoginType GetLoginType() { return SignedInForTests != null ? NPLoginType.NPLoginTypeGuest : NPLoginType.NPLoginTypeNotLogined; }
        public bool IsEnableGamePlatform() { return false; }
        public NPCountry getCountry() { return NPCountry.Unknown; }
        public NPLocale getLocale() { return locale; }
        public void setLocale(NPLocale value) { locale = value; }
        public bool isAuthCrashError(int errorCode) { return false; }

        public void EnterToy(INPListener listener) { Answer(listener, NPRequestTypeTag.NPRequestTypeEnterToy, SignInAnswer()); }
        public void Login(INPListener listener) { Answer(listener, NPRequestTypeTag.NPRequestTypeLogin, SignInAnswer()); }
        public void Login(NPLoginType loginType, INPListener listener)
        {
            var tag = loginType == NPLoginType.NPLoginTypeGuest ? NPRequestTypeTag.NPRequestTypeLoginWithGuest
                : loginType == NPLoginType.NPLOginTypeGameCenter ? NPRequestTypeTag.NPRequestTypeLoginWithGameCenter
                : NPRequestTypeTag.NPRequestTypeLogin;
            Answer(listener, tag, SignInAnswer());
        }
        public void GetUserInfo(INPListener listener) { Answer(listener, NPRequestTypeTag.NPRequestTypeGetUserInfo, SignInAnswer()); }
        public void ShowAccountMenu(INPListener listener) { Answer(listener, NPRequestTypeTag.NPRequestTypeShowAccountMenu, NPErrorCode.CODE_NOT_SIGNED_IN); }
        public void Logout(INPListener listener) { Answer(listener, NPRequestTypeTag.NPRequestTypeLogout, NPErrorCode.Success); }
        public void showAchievement(INPListener listener) { Answer(listener, NPRequestTypeTag.NPRequestTypeGameServiceScreen, NPErrorCode.CODE_NOT_SIGNED_IN); }
        public void showAllLeaderBoard(INPListener listener) { Answer(listener, NPRequestTypeTag.NPRequestTypeGameServiceScreen, NPErrorCode.CODE_NOT_SIGNED_IN); }

        // Fire-and-forget calls: nothing is recorded without an account, and no answer comes.
        public void unlockAchievementImmediate(string achievementId, INPListener listener) { }
        public void submitScoreImmediate(string leaderBoardId, long score, INPListener listener) { }
        public void pushInit(INPListenerType listener, string senderId) { }   // no notifications ever arrive
        public void ShowPlate(int platformCode, NPCSInfo fields) { }            // nothing to draw

        static NPErrorCode SignInAnswer()
        {
            return SignedInForTests != null ? NPErrorCode.Success : NPErrorCode.CODE_NOT_SIGNED_IN;
        }

        void Answer(INPListener listener, NPRequestTypeTag tag, NPErrorCode code)
        {
            var result = new NPResult { errorCode = (int)code, requestTag = tag };
            result.errorText = code == NPErrorCode.Success ? "" : "not signed in";
            var json = new JSONClass();
            json["errorCode"] = new JSONData(result.errorCode.ToString());
            json["errorText"] = new JSONData(result.errorText);
            SignedInAccount account = SignedInForTests;
            if (code == NPErrorCode.Success && account != null)
            {
                // the account's user info, as GetUserInfo answers it
                var info = new JSONClass();
                info["npsn"] = new JSONData(account.Npsn);
                info["npToken"] = new JSONData(account.NpToken);
                var user = new JSONClass();
                user["name"] = new JSONData(account.Name);
                info["npsnUserInfo"] = user;
                json["result"] = info;
            }
            result.resultJson = json;
            PluginRunner.Ensure();
            PluginRunner.Post(() => listener.OnResult(result));
        }
    }
}
