/*
 * Runs the screen shown after a stage is cleared. StageFinishedChore grays the scene and fades in
 * the clear panel. It then branches on the stage kind: test play, daily or random, championship,
 * or any other stage. Each branch shows its score, best-score or rank views and waits on buttons
 * through the reusable WaitButtonRequest objects built in OnSetup. Looping chores for the mini
 * stage parade, the scrolling floor and the pulsing buttons run alongside the branch through
 * Execute. They stop when IsInitialized turns false or when their Chore is canceled. Every exit
 * passes through UnlockContents, which celebrates any entry in Storage that is missing from the
 * snapshots taken by TakeUnlocksSnapshots, so that method has to run before new unlocks are
 * granted.
 */
using System.Collections;
using System.Collections.Generic;
using Melvezo;
using UnityEngine;
using ParticlePlayground;
using DarkTonic.MasterAudio;

using LodeRunner;
using LodeRunner.Common;
using LodeRunner.Model;
using LodeRunner.Protocol;

/// <summary>
/// The widget fields are bound to the scene paths given in their SceneObject attributes. Score,
/// BestScore, BestCharacter, IsFirstPlay and the two snapshots have to be filled in from outside
/// before the finish chore runs.
/// </summary>
public class StageClearWidget : StageFinishedWidgetBase
{
    //
    // UI
    //
    [SceneObject("UIRoot/StagePanel")]
    UIRect stagePanel = null;

    [SceneObject("UIRoot/StagePanel/GameClearWidget")]
    UIWidget gameClearWidget = null;

    [SceneObject("UIRoot/StagePanel/GameClearWidget/TitleRibbon/TitleIcon")]
    UISprite clearTitleIcon = null;

    [SceneObject("UIRoot/StagePanel/GameClearWidget/TitleRibbon/TitleText")]
    UILabel clearTitleLabel = null;

    [SceneObject("UIRoot/StagePanel/GameClearWidget/TextLabel")]
    UILabel textLabel = null;


    [SceneObject("UIRoot/StagePanel/GameClearWidget/Info")]
    UIWidget infoWidget = null;

    [SceneObject("UIRoot/StagePanel/GameClearWidget/Info/ScoreRibbon")]
    UISprite scoreRibbon = null;

    [SceneObject("UIRoot/StagePanel/GameClearWidget/Info/ScoreRibbon/ScoreText")]
    UILabel scoreTextLabel = null;

    [SceneObject("UIRoot/StagePanel/GameClearWidget/Info/ScoreDiffRibbon")]
    UISprite scoreDiffRibbon = null;

    [SceneObject("UIRoot/StagePanel/GameClearWidget/Info/ScoreDiffRibbon/ScoreDiffText")]
    UILabel scoreDiffTextLabel = null;


    [SceneObject("UIRoot/StagePanel/GameClearWidget/Info/BonusScore")]
    UIWidget bonusScoreWidget = null;

    [SceneObject("UIRoot/StagePanel/GameClearWidget/Info/MyBestScore")]
    UIWidget bestScoreWidget = null;

    [SceneObject("UIRoot/StagePanel/GameClearWidget/Info/MyRank")]
    UIWidget rankWidget = null;

    [SceneObject("UIRoot/StagePanel/GameClearWidget/Info/MyRank/RankLabel")]
    UILabel rankLabel = null;

    /// <summary>
    /// The rank change view under the rank widget. It stays hidden unless a previous rank for this
    /// player was found in Storage.ChampionRanks.
    /// </summary>
    [SceneObject("UIRoot/StagePanel/GameClearWidget/Info/MyRank/FaceBorder")]
    UIWidget rankDiffWidget = null;

    [SceneObject("UIRoot/StagePanel/GameClearWidget/Info/MyRank/FaceBorder/FaceIcon")]
    UISprite rankDiffFaceIcon = null;

    [SceneObject("UIRoot/StagePanel/GameClearWidget/Info/MyRank/FaceBorder/RankDiffRibbon/UpDownIcon")]
    UIWidget rankDiffUpDownIcon = null;

    [SceneObject("UIRoot/StagePanel/GameClearWidget/Info/MyRank/FaceBorder/RankDiffRibbon/RankDiffText")]
    UILabel rankDiffTextLabel = null;

    /// <summary>
    /// Shows the face of the character who holds the best score, as chosen in
    /// NormalOrClassicStageClear.
    /// </summary>
    [SceneObject("UIRoot/StagePanel/GameClearWidget/Info/MyBestScore/FaceIcon")]
    UISprite bestCharacterFaceSprite = null;

    [SceneObject("UIRoot/StagePanel/GameClearWidget/Evaluate")]
    UIWidget evaluateWidget = null;

    [SceneObject("UIRoot/StagePanel/GameClearWidget/Evaluate/LikeButton")]
    UIWidget likeButton = null;

    [SceneObject("UIRoot/StagePanel/GameClearWidget/Evaluate/DislikeButton")]
    UIWidget dislikeButton = null;

    /// <summary>
    /// The same button serves as next stage or exit. SetNextStageButtonIcon swaps between the Icon
    /// and ExitIcon children, and WaitNextStage decides at press time which action runs.
    /// </summary>
    [SceneObject("UIRoot/StagePanel/GameClearWidget/NextStageButton")]
    UIWidget nextStageButton = null;

    [SceneObject("UIRoot/StagePanel/GameClearWidget/NextStageButton/Icon")]
    UISprite nextStageButtonIcon = null;

    [SceneObject("UIRoot/StagePanel/GameClearWidget/NextStageButton/ExitIcon")]
    UISprite nextStageButtonExitIcon = null;

    [SceneObject("UIRoot/StagePanel/GameClearWidget/ShareButton")]
    UIWidget shareButton = null;

    [SceneObject("UIRoot/StagePanel/GameClearWidget/BackToEditorButton")]
    UIWidget backToEditorButton = null;

    /// <summary>
    /// The panel used by UnlockContents for the daily bonus, unlocked characters and menus, and
    /// all-clear messages. The clear panel is hidden while it is up.
    /// </summary>
    [SceneObject("UIRoot/StagePanel/CelebrationWidget")]
    UIWidget celebrationWidget = null;

    [SceneObject("UIRoot/StagePanel/CelebrationWidget/CharacterIcon")]
    UISprite celebrationCharacterIcon = null;

    [SceneObject("UIRoot/StagePanel/CelebrationWidget/MenuIcon")]
    UISprite celebrationMenuIcon = null;

    [SceneObject("UIRoot/StagePanel/CelebrationWidget/BonusGold")]
    UIWidget celebrationGoldWidget = null;

    [SceneObject("UIRoot/StagePanel/CelebrationWidget/CelebrationRibbon")]
    UIWidget celebrationRibbon = null;

    [SceneObject("UIRoot/StagePanel/CelebrationWidget/CelebrationText")]
    UILabel celebrationTextLabel = null;

    [SceneObject("UIRoot/StagePanel/CelebrationWidget/AllClearWidget")]
    UIWidget allClearWidget = null;

    [SceneObject("UIRoot/StagePanel/CelebrationWidget/AllClearWidget/Logo")]
    UISprite allClearLogo = null;

    [SceneObject("UIRoot/StagePanel/CelebrationWidget/AllClearWidget/TextLabel")]
    UILabel allClearTextLabel = null;

    //
    // Injections
    //
    [Injection]
    private StageDomain domain = null;

    [Injection]
    ServerModule serverModule = null;

    // 
    // members
    //
    // UI impact resources
    const string NEXT_STAGE_BUTTON = "StagePanel/NextStageButton";
    /// <summary>
    /// These ids are the values placed in the wait requests and compared against Pressed in the
    /// switch statements and conditions below.
    /// </summary>
    const string SHARE_BUTTON = "StagePanel/ShareButton";
    const string BACK_TO_EDITOR_BUTTON = "StagePanel/BackToEditorButton";
    const string LIKE_BUTTON = "StagePanel/LikeButton";
    const string DISLIKE_BUTTON = "StagePanel/DislikeButton";
    const string SCREEN_COVER = "StagePanel/ScreenCover";
    /// <summary>
    /// Created once in OnSetup and reused for every wait. After each WaitFor.Reply, Pressed holds
    /// the id of the button that fired.
    /// </summary>
    WaitButtonRequest nextStageButtonWaitReq;
    WaitButtonRequest shareOrBackToEditorButtonWaitReq;
    WaitButtonRequest evalueateButtonWaitReq;
    WaitButtonRequest screenCoverWaitReq;
    /// <summary>
    /// Eight digit labels per number, filled through UIHelper.SetDigitLabels.
    /// </summary>
    UILabel[] scoreLabels;
    UILabel[] bonusScoreLabels;
    UILabel[] bestLabels;
    UILabel[] cellebrationBonusGoldLabels;

    /// <summary>
    /// Tile data for the scrolling floor under the mini stage, loaded once in OnSetup.
    /// </summary>
    string tileset;
    tk2dSpriteCollectionData tilesetCollection;
    List<TileRow> brickTiles;
    TileRow defaultSolid;
    List<TileRow> softCovers;

    // data
    const float MINI_STAGE_FROM = -600f;
    const float MINI_STAGE_TO = -280f;

    public int Score { get; set; }
    public int BestScore { get; set; }
    public string BestCharacter { get; set; }
    /// <summary>
    /// When true on a daily or random stage, the player is asked to like or dislike the stage
    /// before the result is reported.
    /// </summary>
    public bool IsFirstPlay { get; set; }
    /// <summary>
    /// Copies of the unlock sets taken before the play. UnlockContents treats any current entry
    /// missing here as newly unlocked.
    /// </summary>
    public HashSet<string> UnlockCharactersSnapshot = new HashSet<string>();
    public HashSet<string> UnlockMenusSnapshot = new HashSet<string>();
    /// <summary>
    /// Written by Share and read by the loop in TestPlayClear. True ends that loop and sends the
    /// player to the title.
    /// </summary>
    bool isShared;
    /// <summary>
    /// Set by NextStage once it commits to a transition, or by WaitNextStage after exiting. While
    /// it is false, WaitNextStage waits for another button press.
    /// </summary>
    bool isNextStageProcessed;

    /////////////////////////////////////////////////////////////////////
    //
    // Framework
    //
    protected override bool OnSetup()
    {
        // The base setup runs first. Its result is ignored and this method always reports success.
        base.OnSetup();

        // Each array collects eight labels under the given base path, one for each digit position
        // of a number.
        scoreLabels = UIHelper.GetWidgetArray<UILabel>("UIRoot/StagePanel/GameClearWidget/Info/Score/GoldLabel", 8);
        bonusScoreLabels = UIHelper.GetWidgetArray<UILabel>("UIRoot/StagePanel/GameClearWidget/Info/BonusScore/GoldLabel", 8);
        bestLabels = UIHelper.GetWidgetArray<UILabel>("UIRoot/StagePanel/GameClearWidget/Info/MyBestScore/GoldLabel", 8);
        cellebrationBonusGoldLabels = UIHelper.GetWidgetArray<UILabel>("UIRoot/StagePanel/CelebrationWidget/BonusGold/GoldLabels/GoldLabel", 8);
        nextStageButtonWaitReq = new WaitButtonRequest();
        shareOrBackToEditorButtonWaitReq = new WaitButtonRequest();
        evalueateButtonWaitReq = new WaitButtonRequest();
        screenCoverWaitReq = new WaitButtonRequest();

        // Share and back-to-editor share one request, as do like and dislike. This lets a single
        // wait return either choice, and Pressed tells them apart.
        nextStageButtonWaitReq.Buttons.Add(NEXT_STAGE_BUTTON);
        shareOrBackToEditorButtonWaitReq.Buttons.Add(SHARE_BUTTON);
        shareOrBackToEditorButtonWaitReq.Buttons.Add(BACK_TO_EDITOR_BUTTON);
        evalueateButtonWaitReq.Buttons.Add(LIKE_BUTTON);
        evalueateButtonWaitReq.Buttons.Add(DISLIKE_BUTTON);
        screenCoverWaitReq.Buttons.Add(SCREEN_COVER);

        // The floor uses the editor tileset. The collection is needed by SpawnTile to set sprites,
        // and the tile rows give the sprite names.
        tileset = "Tileset01EditorSprites";
        tilesetCollection = tk2dSystem.LoadResourceByName<tk2dSpriteCollectionData>(tileset);
        brickTiles = DB.FindTiles(tileset, BlockType.Brick);

        // The loop walks backwards so that RemoveAt does not shift the elements still to be
        // checked. Bricks tagged as tutorial tiles never appear on the floor.
        for (int i = brickTiles.Count - 1; i >= 0; --i)
        {
            if (brickTiles[i].EditorAttr == "Tutorial")
                brickTiles.RemoveAt(i);
        }

        // One solid tile always sits under a random soft cover in SpawnRandomTile's second branch.
        defaultSolid = DB.FindTileByEditorAttr(tileset, "DefaultSolid");
        softCovers = DB.FindTilesByEditorAttr(tileset, "SolidSoftCover");

        return true;
    }

    protected override void OnCleanup()
    {
        base.OnCleanup();

        // Drops references to the setup data once the widget is torn down.
        scoreLabels = null;
        bonusScoreLabels = null;
        bestLabels = null;
        nextStageButtonWaitReq = null;
        shareOrBackToEditorButtonWaitReq = null;

        tileset = null;
        tilesetCollection = null;
        brickTiles = null;
        defaultSolid = null;
        softCovers = null;
    }

    public void TakeUnlocksSnapshots()
    {
        // The sets are cleared and then refilled from Storage, so the snapshots hold copies of the
        // elements. Later additions to the Storage sets do not reach them.
        UnlockCharactersSnapshot.Clear();
        UnlockMenusSnapshot.Clear();
        UnlockCharactersSnapshot.UnionWith(Storage.UnlockCharacters);
        UnlockMenusSnapshot.UnionWith(Storage.UnlockMenus);
    }

    //
    // event handlers
    //
    [Handler("StagePanel/GameClearWidget/ExitButton")]
    private IEnumerator Handler_ExitButton(UIAssistant.Clicked msg)
    {
        // The exit button leaves the stage through the normal exit path, including the unlock
        // celebrations.
        yield return ExitStage();
    }

    //
    // internal
    //
    IEnumerator Share()
    {
        // The slot that was last edited is the stage being test played. Its stored flag decides
        // whether an upload is tried.
        int slotNumber = AppStateModule.GetLastEditSlotNumber();
        UserMap userMap = UserMapStorage.LoadFrom(slotNumber);

        // An already uploaded map only gets a notice. isShared stays false, so the test play loop
        // waits for another button.
        if (userMap.IsUploaded)
        {
            yield return NotificationUIModule.ShowNotice("이미 공개된 스테이지 입니다.");
            isShared = false;
        }
        else
        {
            NotificationUIModule.UserStageUploadWithNoticeRequest uploadReq = new NotificationUIModule.UserStageUploadWithNoticeRequest();
            uploadReq.SlotNumber = slotNumber;
            yield return WaitFor.Reply(uploadReq);
            // A failed upload leaves isShared false and the player stays on the clear screen to
            // retry or go back.
            isShared = uploadReq.Success;
        }
    }

    protected override IEnumerator StageFinishedChore()
    {
        // The scene turns gray first. After half a second the clear panel's icon and title are set
        // for this stage and it fades in.
        GrayScaleEffector.Activate(new Color32(77, 77, 77, 255), 1f);
        yield return WaitFor.Seconds(0.5f);

        gameClearWidget.SetActive(true);
        clearTitleIcon.spriteName = DB.GetStageIconName(StageNumber);
        clearTitleLabel.text = I17N.GetStageClearText(StageNumber);
        yield return UITween.Fade(gameClearWidget, true, 0.5f);

        // Test play is checked first, so a test-play stage always takes that branch, whatever
        // other kind it may also match.
        if (DB.IsTestPlayStage(StageNumber))
        {
            yield return TestPlayClear();
        }
        else if (DB.IsDailyStage(StageNumber) || DB.IsRandomStage(StageNumber))
        {
            yield return UserStageEvaluate();
        }
        else if (DB.IsChampionshipStage(StageNumber))
        {
            yield return ChampionshipStageClear();
        }
        else
        {
            yield return NormalOrClassicStageClear();
        }
    }

    /// <summary>
    /// Input stays blocked while the text and the two buttons fade in. The mini stage chore is
    /// started and not awaited, so it keeps running until the widget is torn down.
    /// </summary>
    private IEnumerator TestPlayClear()
    {
        InputBlockModule.BlockInput();
        textLabel.text = I17N.GetText("id1612");
        textLabel.SetActive(true);
        backToEditorButton.SetActive(true);
        shareButton.SetActive(true);

        Execute(MiniStageAnimChore());
        UITween.Fade(textLabel, true, 0.2f);
        UITween.Fade(backToEditorButton, true, 0.2f);
        yield return UITween.Fade(shareButton, true, 0.2f);

        InputBlockModule.AllowInput();
        bool exit = false;
        isShared = false;
        // The loop ends on back to editor or on a successful share. A failed or refused share goes
        // round again.
        while (!exit && !isShared)
        {
            yield return WaitFor.Reply(shareOrBackToEditorButtonWaitReq);

            switch (shareOrBackToEditorButtonWaitReq.Pressed)
            {
                case SHARE_BUTTON:
                    yield return Share();
                    break;
                case BACK_TO_EDITOR_BUTTON:
                    exit = true;
                    break;
            }
        }

        // A shared stage returns to the title. Going back to the editor leaves through ExitStage.
        if (isShared)
            yield return ExitToTitle();
        else
            yield return ExitStage();
    }

    private IEnumerator UserStageEvaluate()
    {
        // A first play asks for a like or dislike and reports it while a loading notice is shown.
        // A replay reports a neutral value without waiting for the server.
        if (IsFirstPlay)
        {
            evaluateWidget.SetActive(true);
            yield return UITween.Fade(evaluateWidget, true, 0.2f);

            Chore evalBtnAnim = Execute(EvaluateButtonAnimChore());
            InputBlockModule.AllowInput();
            yield return WaitFor.Reply(evalueateButtonWaitReq);

            InputBlockModule.BlockInput();
            // The pulse chore is canceled before the fade, so it stops writing the button scales
            // that the fade-out shows.
            evalBtnAnim.Cancel();

            yield return UITween.Fade(evaluateWidget, false, 0.2f);

            ReportUserMapPlayReq req = new ReportUserMapPlayReq();
            UserMap userMap = Storage.GetUserMap(StageNumber);

            req.UserMapId = userMap.UserMapId;
            // Like maps to +1. Any other press, which can only be dislike, maps to -1.
            req.Value = (evalueateButtonWaitReq.Pressed == LIKE_BUTTON ? 1 : -1);
            req.IsCleared = true;

            yield return NotificationUIModule.ShowLoading(I17N.GetText("id1650"));

            // 서버 리포트용 로딩이 1초 정도는 보이도록 한다.
            yield return WaitFor.Update();
            // The clock starts after the loading notice has had a frame, so the one second minimum
            // is measured from when it is visible.
            float startTime = Time.unscaledTime;

            yield return ServerModule.AssureLogin();
            Debug.Log("Report stage clear success(with evaluate).");
            yield return WaitFor.Reply(req, "ToServer");

            // The notice stays up for at least one second in total. If the login and report took
            // 0.3 seconds, the wait is 0.7 seconds. If they took 1.4 seconds, it is zero.
            yield return WaitFor.Seconds(Mathf.Max(1f - (Time.unscaledTime - startTime), 0f));
            NotificationUIModule.Cancel();

            yield return WaitFor.Seconds(0.5f);
        }
        else
        {
            ReportUserMapPlayReq req = new ReportUserMapPlayReq();
            // The slot comes from the last three digits of the stage number. For example, stage
            // 2003 gives 3 - 1 = index 2 of Storage.DailyMap.
            int index = (StageNumber % 1000) - 1;
            req.UserMapId = Storage.DailyMap[index].UserMapId;
            req.Value = 0;
            req.IsCleared = true;
            // Request is called without yielding, so the clear screen goes on while the report is
            // still in flight.
            req.Request("ToServer");
            Debug.Log("Report stage clear success.");
        }

        yield return RandomOrDailyStageClear();
    }

    private IEnumerator RandomOrDailyStageClear()
    {
        InputBlockModule.BlockInput();

        // 다음 스테이지 존재 체킹
        bool existNextStage = ExistNextStage(StageNumber);
        // When no next stage exists, the button shows the exit icon instead.
        SetNextStageButtonIcon(!existNextStage);

        infoWidget.SetActive(true);

        // 미니 스테이지 애니메이션을 돌린다.
        Execute(MiniStageAnimChore());

        // 굳이 털컹거리는 애니메이션을 주지 않는다.
        Execute(ScoreAnimChore(Score, BestScore, false));

        // The fixed bonus appears only on stages flagged as difficult. Its chore waits 1.5 seconds
        // itself, so it shows after the score has counted up.
        if (DB.IsDifficult(StageNumber))
            Execute(BonusScoreAnimChore());

        yield return UITween.Fade(infoWidget, true, 0.5f);

        yield return WaitFor.Seconds(0.5f);
        nextStageButton.SetActive(true);
        yield return UITween.Fade(nextStageButton, true, 0.2f);

        InputBlockModule.AllowInput();
        yield return WaitNextStage();
    }

    /// <summary>
    /// A championship clear never advances to another stage. The button always shows the exit icon
    /// and pressing it calls ExitStage.
    /// </summary>
    private IEnumerator ChampionshipStageClear()
    {
        InputBlockModule.BlockInput();

        // 다음 스테이지 존재 체킹
        SetNextStageButtonIcon(true);

        infoWidget.SetActive(true);

        // 미니 스테이지 애니메이션을 돌린다.
        Execute(MiniStageAnimChore());

        // 점수 랭킹 애니메이션을 돌린다.
        Execute(ScoreAnimChore(Score, BestScore, true));
        // Ranking runs in parallel with the score count. It reports to the server, fetches the
        // ranks and fades in the rank views on its own timing.
        Execute(RankAnimChore(StageNumber, Score, BestScore));

        yield return UITween.Fade(infoWidget, true, 0.5f);

        yield return WaitFor.Seconds(0.5f);
        nextStageButton.SetActive(true);
        yield return UITween.Fade(nextStageButton, true, 0.2f);

        InputBlockModule.AllowInput();
        Chore nextBtnAnim = Execute(NextStageButtonAnimChore());
        yield return WaitFor.Reply(nextStageButtonWaitReq);
        nextBtnAnim.Cancel();

        yield return ExitStage();
    }

    private IEnumerator NormalOrClassicStageClear()
    {
        InputBlockModule.BlockInput();

        // 다음 스테이지 존재 체킹
        bool existNextStage = ExistNextStage(StageNumber);
        SetNextStageButtonIcon(!existNextStage);

        infoWidget.SetActive(true);

        // 미니 스테이지 애니메이션을 돌린다.
        Execute(MiniStageAnimChore());

        // 점수 애니메이션을 돌린다.
        Execute(ScoreAnimChore(Score, BestScore, true));

        // 센터 아이콘 애니메이션을 돌린다
        string bestCharacter = (Score > BestScore ? Storage.SelectedCharacter : BestCharacter);
        Execute(BestScoreAnimChore(Mathf.Max(Score, BestScore), bestCharacter));

        yield return UITween.Fade(infoWidget, true, 0.5f);

        yield return WaitFor.Seconds(0.5f);
        nextStageButton.SetActive(true);
        yield return UITween.Fade(nextStageButton, true, 0.2f);

        InputBlockModule.AllowInput();
        yield return WaitNextStage();
    }

    private IEnumerator ScoreAnimChore(int score, int bestScore, bool withRibbon)
    {
        // The displayed score counts up from 0 to the final score over the tracker's interval. The
        // last frame is then forced to the exact value, because rounding the lerp might land one
        // short.
        TimeTracker tracker = TimeTracker.Create(ClockType.DateTime);

        while (!tracker.IsIntervalOver)
        {
            int display = Mathf.RoundToInt(Mathf.Lerp(0, score, tracker.IntervalRate01));
            UIHelper.SetDigitLabels(scoreLabels, display);
            yield return WaitFor.Update();
        }

        UIHelper.SetDigitLabels(scoreLabels, score);

        if (!withRibbon)
            yield break;

        // Only a positive score against an empty best gets the first-record text. A lower score
        // gets the orange ribbon with the shortfall, for example 80 against 100 shows "-20". Any
        // equal or higher score takes the last branch with a "+" difference.
        if (score > 0 && bestScore == 0)
        {
            scoreTextLabel.text = I17N.GetText("id1007");
        }
        else if (score < bestScore)
        {
            scoreTextLabel.text = I17N.GetText("id1004");
            scoreDiffRibbon.color = new Color32(255, 86, 20, 255);
            scoreDiffTextLabel.text = "-" + (bestScore - score).ToString();
        }
        else
        {
            scoreTextLabel.text = I17N.GetText("id1003");
            scoreDiffRibbon.color = new Color32(0, 206, 253, 255);
            scoreDiffTextLabel.text = "+" + (score - bestScore).ToString();
        }

        scoreRibbon.SetActive(true);
        yield return UITween.Fade(scoreRibbon, true, 0.2f);

        // The difference ribbon appears only when there was a previous best and the score differs
        // from it. A tie never shows its "+0", and a first record never shows a difference.
        if (bestScore > 0 && score != bestScore)
        {
            scoreDiffRibbon.SetActive(true);
            UITween.Fade(scoreDiffRibbon, true, 0.2f);
        }
    }

    /// <summary>
    /// Waits 1.5 seconds and then shows the fixed difficult-stage bonus from ScoreOptions in its
    /// digit labels.
    /// </summary>
    private IEnumerator BonusScoreAnimChore()
    {
        yield return WaitFor.Seconds(1.5f);

        UIHelper.SetDigitLabels(bonusScoreLabels, ScoreOptions.DifficultStageBonus);
        bonusScoreWidget.SetActive(true);
        yield return UITween.Fade(bonusScoreWidget, true, 0.2f);
    }

    private IEnumerator BestScoreAnimChore(int bestScore, string characterId)
    {
        // A best score below 1, such as a first run that scored 0, hides the best-score view
        // entirely.
        if (bestScore < 1)
            yield break;

        yield return WaitFor.Seconds(1.5f);

        bestCharacterFaceSprite.spriteName = DB.GetCharacterFaceSpriteName(characterId);
        UIHelper.SetDigitLabels(bestLabels, bestScore);
        bestScoreWidget.SetActive(true);
        yield return UITween.Fade(bestScoreWidget, true, 0.2f);
    }

    /// <summary>
    /// The score is reported only when it beats the previous best. The ranks are then fetched and
    /// the player's entry is found by user id. A failed fetch or a missing entry ends the chore
    /// without showing a rank.
    /// </summary>
    private IEnumerator RankAnimChore(int stageNumber, int score, int bestScore)
    {
        float startTime = Time.unscaledTime;

        // Championship stages are numbered from 1000, so stage 1005 is order 5 both on the server
        // and in Storage.ChampionRanks.
        int championStageOrder = stageNumber - 1000;
        bool tryReport = (score > bestScore);

        while (tryReport)
        {
            yield return ServerModule.AssureLogin();

            ReportChampionPlayReq req = new ReportChampionPlayReq();
            req.StageNumber = stageNumber - 1000;
            req.Score = score;
            req.CharacterId = Storage.SelectedCharacter;
            yield return WaitFor.Reply(req, "ToServer");

            // After a failed report the dialog asks whether to retry. Accepting loops to log in
            // and send again, and declining skips to fetching the ranks.
            if (req.Success)
            {
                tryReport = false;
            }
            else
            {
                var dialog = NotificationUIModule.ShowDialog(I17N.GetText("id1660"),
                                                             acceptOnly: false);
                yield return dialog;
                tryReport = dialog.Req.Result;
            }
        }

        FetchChampionRankReq fetchRank = new FetchChampionRankReq() { StageNumber = championStageOrder };
        yield return WaitFor.Reply(fetchRank, "ToServer");

        if (!fetchRank.Success)
            yield break;

        ChampionRank myRank = null;
        foreach (var rank in fetchRank.Ranks)
        {
            if (rank.UserId == serverModule.UserId)
            {
                myRank = rank;
                break;
            }
        }

        if (myRank == null)
            yield break;

        // 로딩을 1.5초 정도는 보여준다.
        yield return WaitFor.Seconds(Mathf.Max(1.5f - (Time.unscaledTime - startTime), 0f));

        // 
        // 랭크 뷰
        //
        rankLabel.text = myRank.Rank.ToString();
        rankWidget.SetActive(true);
        yield return UITween.Fade(rankWidget, true, 0.2f);

        // Fetch에 성공하면 전과 비교하여 변화가 생겼는지 보여준다.
        if (Storage.ChampionRanks != null && Storage.ChampionRanks.ContainsKey(championStageOrder))
        {
            List<ChampionRank> prevRanks = Storage.ChampionRanks[championStageOrder];
            ChampionRank myPrevRank = null;
            foreach (var prevRank in prevRanks)
            {
                if (prevRank.UserId == serverModule.UserId)
                {
                    myPrevRank = prevRank;
                    break;
                }
            }

            // The freshly fetched list replaces the stored one and is saved before the checks that
            // follow. The next clear of this stage compares against this fetch.
            Storage.ChampionRanks.AddOrUpdate(championStageOrder, fetchRank.Ranks);
            StorageModule.SaveAll();

            if (myPrevRank == null)
                yield break;

            if (myPrevRank.Rank >= myRank.Rank)
                yield break;

            //
            // 랭크 차분 뷰
            //
            rankDiffFaceIcon.spriteName = DB.GetCharacterFaceSpriteName(myRank.CharacterId);
            rankDiffUpDownIcon.cachedTransform.localRotation = Quaternion.Euler(0, 0, myRank.Rank > myPrevRank.Rank ? 180 : 0);
            rankDiffTextLabel.text = (myRank.Rank - myPrevRank.Rank).ToString();
            rankDiffWidget.SetActive(true);
            yield return UITween.Fade(rankDiffWidget, true, 0.2f);
        }
    }

    /// <summary>
    /// t follows a sine with a period of one second of unscaled time. The like button passes the
    /// range -1 to 1 and the dislike button the swapped range 1 to -1, so their scales between 0.95
    /// and 1.05 move opposite to each other. The loop only ends through Cancel or when
    /// IsInitialized turns false.
    /// </summary>
    private IEnumerator EvaluateButtonAnimChore()
    {
        float startTime = Time.unscaledTime;
        while (IsInitialized)
        {
            float t = Mathf.Sin((Time.unscaledTime - startTime) * Mathf.PI * 2);
            float likeButtonScale = Number.Proportion(-1f, t, 1f, 0.95f, 1.05f);
            float dislikeButtonScale = Number.Proportion(1f, t, -1f, 0.95f, 1.05f);

            likeButton.transform.localScale = new Vector3(likeButtonScale, likeButtonScale, 1f);
            dislikeButton.transform.localScale = new Vector3(dislikeButtonScale, dislikeButtonScale, 1f);

            yield return WaitFor.Update();
        }
    }

    /// <summary>
    /// Pulses the next stage button the same way, with a one second period. The caller cancels it
    /// once the button is pressed.
    /// </summary>
    private IEnumerator NextStageButtonAnimChore()
    {
        float startTime = Time.unscaledTime;
        while (IsInitialized)
        {
            float t = Mathf.Sin((Time.unscaledTime - startTime) * Mathf.PI * 2);
            float buttonScale = Number.Proportion(-1f, t, 1f, 0.95f, 1.05f);
            nextStageButton.transform.localScale = new Vector3(buttonScale, buttonScale, 1f);
            yield return WaitFor.Update();
        }
    }

    /// <summary>
    /// The base transform is reused if it already exists under UIRoot, otherwise it is created. It
    /// is scaled by 200 so that the world-sized spines and tiles fit the UI, and it starts at
    /// MINI_STAGE_FROM below the view.
    /// </summary>
    private IEnumerator MiniStageAnimChore()
    {
        // 천천히 위로 올라온다.

        // 올라온 후 맵 내의 몬스터와 러너가 퍼레이드를 한다.


        Transform baseTr = TransformEx.Find("UIRoot/MiniStageBase") ??
                           TransformEx.Create("MiniStageBase", "UIRoot");
        baseTr.SetParent("UIRoot", false);
        baseTr.localScale = new Vector3(200f, 200f, 1f);
        baseTr.SetLocalPositionY(MINI_STAGE_FROM);

        // One tile step in the base's local space. Runner, guard and floor positions are all
        // measured in it.
        const float oneUnit = 0.48f;

        // 러너 배치
        Runner runner = EntitySystem.GetInstance<Runner>();
        Transform runnerSpine = SpawnSpine(runner.Character, baseTr, SpineMotion.Run.ToAnimName());
        // A horrible runner starts four steps left of center, otherwise half a step left.
        runnerSpine.SetLocalPositionX(runner.IsHorrible ? -oneUnit * 4f : -oneUnit / 2f);
        SpawnParticle(runnerSpine, "FX_RunLoop");

        List<Guard> guards = EntitySystem.GetNewList<Guard>();
        // Random guards are removed until at most three are left, so the parade never shows more
        // than three.
        while (guards.Count > 3)
            guards.RemoveAt(Random.Range(0, guards.Count));
        
        Transform guardBaseTr = TransformEx.Find("UIRoot/MiniStageBase/Guards") ??
                                TransformEx.Create("Guards", "UIRoot/MiniStageBase");
        // The guards are laid out leftward from about 1.2 to 1.4 steps, with a gap of 1.3 to 1.6
        // steps between each. They spawn a short random delay apart, and x ends just beyond the
        // last guard.
        float x = -oneUnit * Random.Range(1.2f, 1.4f);
        List<Transform> guardSpines = new List<Transform>();
        List<PlaygroundParticlesC> guardRunFx = new List<PlaygroundParticlesC>();
        foreach (Guard guard in guards)
        {
            Transform guardSpine = SpawnSpine(guard.Character, guardBaseTr, SpineMotion.Run.ToAnimName());
            guardSpine.SetLocalPositionX(x);
            guardSpines.Add(guardSpine);

            PlaygroundParticlesC runFx = SpawnParticle(guardSpine, "FX_RunLoop");
            guardRunFx.Add(runFx);

            x -= oneUnit * Random.Range(1.3f, 1.6f);
            yield return WaitFor.Seconds(Random.Range(0.05f, 0.1f));
        }

        // The explosions run in their own chore and consume the lists passed here, so these lists
        // are not used again in this method.
        Execute(BoomGuards(guardSpines, guardRunFx));

        // 바닥에 오브젝트 배치
        Transform tileBaseTr = TransformEx.Find("UIRoot/MiniStageBase/Tiles") ??
                               TransformEx.Create("Tiles", "UIRoot/MiniStageBase");
        Execute(MiniStageFloorAnimChore(tileBaseTr));

        // 올라오기 애니메이션
        guardBaseTr.SetLocalPositionX(runner.IsHorrible ? -x - (oneUnit * 2f) : -oneUnit * 3f);
        float guardsFrom = guardBaseTr.localPosition.x;
        float guardsTo = guardsFrom + oneUnit;

        TimeTracker tracker = TimeTracker.Create(1.5f);
        while (!tracker.IsIntervalOver)
        {
            // The rise takes 1.5 seconds with a cubic ease-out. GetOffset is added each frame so
            // that the mini stage follows the stage panel's fade.
            float t = Easing.CubicOut(tracker.IntervalRate01);
            baseTr.SetLocalPositionY(Mathf.Lerp(MINI_STAGE_FROM, MINI_STAGE_TO, t) + GetOffset());
            guardBaseTr.SetLocalPositionX(Mathf.Lerp(guardsFrom, guardsTo, t));
            yield return WaitFor.Update();
        }

        // After the rise the base is held at MINI_STAGE_TO plus the panel offset until the widget
        // is torn down.
        while (IsInitialized)
        {
            baseTr.SetLocalPositionY(MINI_STAGE_TO + GetOffset());
            yield return WaitFor.Update();
        }
    }

    IEnumerator MiniStageFloorAnimChore(Transform baseTr)
    {
        const float oneUnit = 0.48f;

        // Twenty columns, one step apart, starting at -10 steps, cover a band 20 steps wide
        // centered on the base.
        float left = -oneUnit * 10;
        const int count = 20;
        List<Transform> tileList = new List<Transform>();
        for (int i = 0; i < count; ++i)
            SpawnRandomTile(tileList, baseTr, left + oneUnit * i);

        while (IsInitialized)
        {
            foreach (Transform tile in tileList)
            {
                // Each tile moves left two steps per unscaled second. Once it passes the left edge
                // it jumps forward by the band width. For example, a tile at -4.81 moves to -4.81
                // + 9.6 = 4.79, which keeps the floor endless.
                float curr = tile.localPosition.x - oneUnit * Time.unscaledDeltaTime * 2;
                if (curr < left)
                    curr += oneUnit * count;
                tile.SetLocalPositionX(curr);
            }
            
            yield return WaitFor.Update();
        }
    }

    IEnumerator BoomGuards(List<Transform> guardSpines, List<PlaygroundParticlesC> guardRunFx)
    {
        yield return WaitFor.Seconds(0.5f);

        // After a half second delay, one randomly picked guard explodes every 0.4 to 0.8 seconds
        // until none are left. Both lists drop the same index, so each guard stays paired with its
        // run effect.
        while (guardSpines.Count > 0)
        {
            yield return WaitFor.Seconds(Random.Range(0.4f, 0.8f));

            int pick = Random.Range(0, guardSpines.Count);
            Transform guardSpine = guardSpines[pick];
            PlaygroundParticlesC runFx = guardRunFx[pick];

            guardSpines.RemoveAt(pick);
            guardRunFx.RemoveAt(pick);

            // The explosion is moved to the UI layer so it renders with the mini stage. It is
            // added to Particles alongside the other effects this widget owns.
            PlaygroundParticlesC fx = PlaygroundEx.Play("FX_UI_Explosion", guardSpine.transform.position);
            fx.transform.SetLayer("UI", true);
            Particles.Add(fx);

            Runner runner = EntitySystem.GetInstance<Runner>();
            MasterAudio.PlaySound3DAtVector3("Explosion", Coordinates.MapToWorld(runner.Pos, 0));

            // The guard is unregistered and despawned, and its looping run effect is unregistered
            // and stopped.
            Prefabs.Remove(guardSpine);
            Particles.Remove(runFx);
            PrefabPool.Despawn(guardSpine, true);
            PlaygroundEx.Stop(ref runFx);
        }
    }

    float GetOffset()
    {
        // Maps the panel's transparency to a downward shift. Alpha 1 gives 0, alpha 0.5 gives
        // -160, and alpha 0 gives -320.
        const float height = 320;
        const float to = -height;
        float t = 1 - stagePanel.alpha;
        return Mathf.Lerp(0, to, t);
    }

    /// <summary>
    /// Each pass pulses the button and waits for one press. NextStage leaves the flag false when
    /// the player declines to retry fetching a random map, so the loop waits for another press.
    /// </summary>
    IEnumerator WaitNextStage()
    {
        isNextStageProcessed = false;
        while (!isNextStageProcessed)
        {
            Chore nextBtnAnim = Execute(NextStageButtonAnimChore());
            yield return WaitFor.Reply(nextStageButtonWaitReq);
            nextBtnAnim.Cancel();

            if (ExistNextStage(StageNumber))
            {
                yield return NextStage();
            }
            else
            {
                yield return ExitStage();
                isNextStageProcessed = true;
            }
        }
    }

    private IEnumerator NextStage()
    {
        // A random stage needs a fresh map before it can move on. Failures or empty map data show
        // a dialog: accepting retries the fetch, and declining returns without setting
        // isNextStageProcessed.
        if (DB.IsRandomStage(StageNumber))
        {
            Storage.RandomMap = null;
            while (Storage.RandomMap == null)
            {
                yield return NotificationUIModule.ShowLoading(null);
                yield return WaitFor.Update();

                yield return ServerModule.AssureLogin();
                UserMapStorageModule.FetchRandomMapRequest req = new UserMapStorageModule.FetchRandomMapRequest();
                yield return WaitFor.Reply(req);
                NotificationUIModule.Cancel();

                if (!req.Success || req.UserMap == null || string.IsNullOrEmpty(req.UserMap.Data))
                {
                    var dialog = NotificationUIModule.ShowDialog(I17N.GetText("id1615"),
                                                                 acceptOnly: false);
                    yield return dialog;
                    if (dialog.Req.Result)
                        continue;
                    else
                        yield break;
                }

                Storage.RandomMap = req.UserMap;
                yield return WaitFor.Seconds(0.5f);
            }
        }
        
        // From here the move to the next stage is committed. The transition focuses on the
        // runner's viewport position before the celebrations run.
        isNextStageProcessed = true;

        TransitionUIModule.Focus(TransitionDirection.Out, 1.0f,
                                 domain.Stage.GetRunnerViewportPos());
        yield return WaitFor.Message<TransitionUIModule.Ended>();
        GrayScaleEffector.Deactive();

        yield return UnlockContents();

        // domain.Setup is deferred through DPCModule.Reserve instead of being called inside this
        // chore.
        DPCModule.Reserve(0f, () =>
        {
            // 랜덤 스테이지의 경우에는 스테이지 번호 변경 없이 새로운 랜덤 맵을 받는다.
            domain.Setup(DB.IsRandomStage(StageNumber) ? StageNumber :
                                                         StageNumber + 1);
        });
    }

    /// <summary>
    /// Closes the screen toward the viewport origin, runs the unlock celebrations and then leaves
    /// the app state.
    /// </summary>
    private IEnumerator ExitStage()
    {
        TransitionUIModule.Focus(TransitionDirection.Out, 0.7f, new Vector2());
        yield return WaitFor.Message<TransitionUIModule.Ended>();
        GrayScaleEffector.Deactive();

        yield return UnlockContents();

        AppStateModule.Exit();
    }

    /// <summary>
    /// Same transition and celebrations as ExitStage, but switches to the title state afterwards.
    /// </summary>
    private IEnumerator ExitToTitle()
    {
        TransitionUIModule.Focus(TransitionDirection.Out, 0.7f, new Vector2());
        yield return WaitFor.Message<TransitionUIModule.Ended>();
        GrayScaleEffector.Deactive();

        yield return UnlockContents();
        
        AppStateModule.SwitchTo(AppStateModule.State.Title);
    }
    
    /// <summary>
    /// Runs inside a transition: the screen is focused in immediately, and the clear panel is
    /// swapped for the celebration panel. Each celebration waits for a tap on the screen cover
    /// before the next one starts.
    /// </summary>
    IEnumerator UnlockContents()
    {
        yield return WaitFor.Update();
        TransitionUIModule.Focus(TransitionDirection.In, 0);

        gameClearWidget.SetActive(false);
        celebrationWidget.SetActive(true);

        // 일퀘 깼을 때
        if (DB.IsDailyStage(StageNumber) && StageNumber - 2000 == Storage.DailyMap.Count)
            yield return DailyComplete();

        // Any character now in Storage but missing from the snapshot is celebrated in turn. An id
        // not found in the character table is skipped.
        foreach (var unlockCharacter in Storage.UnlockCharacters)
        {
            if (!UnlockCharactersSnapshot.Contains(unlockCharacter))
            {
                CharacterRow character = DB.CharacterTable.Find(unlockCharacter);
                if (character != null) yield return UnlockCharacter(character);
            }
        }

        foreach (var unlockMenu in Storage.UnlockMenus)
        {
            if (!UnlockMenusSnapshot.Contains(unlockMenu))
                yield return UnlockMenu(unlockMenu);
        }

        // 각 모드의 마지막 스테이지를 클리어했을 때..
        if (!ExistNextStage(StageNumber))
        {
            if (DB.IsNormalStage(StageNumber) && !Storage.GuidedTutorials.Contains("Noraml_AllClear"))
            {
                yield return StageAllClear("id1654", "id1657");
                Storage.GuidedTutorials.Add("Noraml_AllClear");
            }
            else if (DB.IsChampionshipStage(StageNumber) && !Storage.GuidedTutorials.Contains("Championship_AllClear"))
            {
                yield return StageAllClear("id1655", "id1657");
                Storage.GuidedTutorials.Add("Championship_AllClear");
            }
            else if (DB.IsClassicStage(StageNumber) && !Storage.GuidedTutorials.Contains("Classic_AllClear"))
            {
                yield return StageAllClear("id1656", "id1657");
                Storage.GuidedTutorials.Add("Classic_AllClear");
            }
        }

        // end

        TransitionUIModule.Focus(TransitionDirection.Out, 0);
        // Waits for the closing transition to finish before the celebration panel is hidden, so
        // the swap happens out of sight.
        yield return WaitFor.Message<TransitionUIModule.Ended>();
        celebrationWidget.SetActive(false);
    }

    /// <summary>
    /// Shows the fixed daily-complete bonus in the gold digits and the ribbon text. Icon and ribbon
    /// grow in with an elastic ease, the ribbon 0.3 seconds later, and shrink back after the tap.
    /// </summary>
    IEnumerator DailyComplete()
    {
        celebrationCharacterIcon.SetActive(false);
        celebrationMenuIcon.SetActive(false);
        celebrationGoldWidget.SetActive(true);
        celebrationRibbon.SetActive(true);
        allClearWidget.SetActive(false);

        UIHelper.SetDigitLabels(cellebrationBonusGoldLabels, ScoreOptions.DailyCompleteBonus);
        celebrationTextLabel.text = string.Format(I17N.GetText("id1645"), ScoreOptions.DailyCompleteBonus);

        celebrationGoldWidget.cachedTransform.localScale = Vector3.zero.OverrideZ(1);
        celebrationRibbon.cachedTransform.localScale = Vector3.one.OverrideY(0);
        MasterAudio.PlaySound("GetNewCharacter");
        UITween.Scale(celebrationGoldWidget, Vector3.one, 0.6f, Easing.ElasticOut);
        UITween.Scale(celebrationRibbon, Vector3.one, 0.6f, Easing.ElasticOut, 0.3f);

        // The one second wait before listening for the tap keeps an early tap from skipping the
        // pop-in animation.
        yield return WaitFor.Seconds(1f);
        yield return WaitFor.Reply(screenCoverWaitReq);

        UITween.Scale(celebrationGoldWidget, Vector3.zero.OverrideZ(1), 0.2f, Easing.CubicIn);
        UITween.Scale(celebrationRibbon, Vector3.one.OverrideY(0), 0.2f, Easing.CubicIn);

        yield return WaitFor.Seconds(0.2f);
        
    }

    IEnumerator UnlockCharacter(CharacterRow character)
    {
        celebrationCharacterIcon.SetActive(true);
        celebrationMenuIcon.SetActive(false);
        celebrationGoldWidget.SetActive(false);
        celebrationRibbon.SetActive(true);
        allClearWidget.SetActive(false);

        // The sprite id is padded to two digits, so id 7 gives "Character_Side_07".
        celebrationCharacterIcon.spriteName = "Character_Side_" + character.SpriteId.ToString("00");
        celebrationTextLabel.text = I17N.GetText("id1626");

        celebrationCharacterIcon.cachedTransform.localScale = Vector3.zero.OverrideZ(1);
        celebrationRibbon.cachedTransform.localScale = Vector3.one.OverrideY(0);
        MasterAudio.PlaySound("GetNewCharacter");
        UITween.Scale(celebrationCharacterIcon, Vector3.one, 0.6f, Easing.ElasticOut);
        UITween.Scale(celebrationRibbon, Vector3.one, 0.6f, Easing.ElasticOut, 0.3f);

        yield return WaitFor.Seconds(1f);
        yield return WaitFor.Reply(screenCoverWaitReq);

        UITween.Scale(celebrationCharacterIcon, Vector3.zero.OverrideZ(1), 0.2f, Easing.CubicIn);
        UITween.Scale(celebrationRibbon, Vector3.one.OverrideY(0), 0.2f, Easing.CubicIn);

        yield return WaitFor.Seconds(0.2f);
    }

    IEnumerator UnlockMenu(string unlockMenu)
    {
        celebrationCharacterIcon.SetActive(false);
        celebrationMenuIcon.SetActive(true);
        celebrationGoldWidget.SetActive(false);
        celebrationRibbon.SetActive(true);
        allClearWidget.SetActive(false);

        celebrationMenuIcon.spriteName = "Mainmenu_" + unlockMenu;
        // Only the four known menu names set a text. Any other name keeps whatever text the label
        // already held.
        switch (unlockMenu)
        {
            case "Champion":
                celebrationTextLabel.text = I17N.GetText("id1627");
                break;
            case "Classic":
                celebrationTextLabel.text = I17N.GetText("id1628");
                break;
            case "Editor":
                celebrationTextLabel.text = I17N.GetText("id1629");
                break;
            case "Creation":
                celebrationTextLabel.text = I17N.GetText("id1630");
                break;
        }

        celebrationMenuIcon.cachedTransform.localScale = Vector3.zero.OverrideZ(1);
        celebrationRibbon.cachedTransform.localScale = Vector3.one.OverrideY(0);
        MasterAudio.PlaySound("GetNewCharacter");
        UITween.Scale(celebrationMenuIcon, Vector3.one, 0.6f, Easing.ElasticOut);
        UITween.Scale(celebrationRibbon, Vector3.one, 0.6f, Easing.ElasticOut, 0.3f);

        yield return WaitFor.Seconds(1f);
        yield return WaitFor.Reply(screenCoverWaitReq);

        UITween.Scale(celebrationMenuIcon, Vector3.zero.OverrideZ(1), 0.2f, Easing.CubicIn);
        UITween.Scale(celebrationRibbon, Vector3.one.OverrideY(0), 0.2f, Easing.CubicIn);

        yield return WaitFor.Seconds(0.2f);
    }

    /// <summary>
    /// The all-clear view has its own logo and text. The logo pops in after one second while the
    /// text fades in, and the whole view fades out over one second after the tap.
    /// </summary>
    IEnumerator StageAllClear(string stageClearMsgId, string additionalMsgId)
    {
        celebrationCharacterIcon.SetActive(false);
        celebrationMenuIcon.SetActive(false);
        celebrationGoldWidget.SetActive(false);
        celebrationRibbon.SetActive(false);
        allClearWidget.SetActive(true);

        allClearTextLabel.text = string.Format("{0} {1}", I17N.GetText(stageClearMsgId), I17N.GetText(additionalMsgId));

        allClearWidget.alpha = 1.0f;
        allClearLogo.cachedTransform.localScale = Vector3.zero.OverrideZ(1);
        allClearTextLabel.alpha = 0f;

        yield return WaitFor.Seconds(1f);

        MasterAudio.PlaySound("GetNewCharacter");
        UITween.Scale(allClearLogo, Vector3.one, 0.6f, Easing.ElasticOut);
        UITween.Fade(allClearTextLabel, true, 1.0f);

        yield return WaitFor.Seconds(1f);
        yield return WaitFor.Reply(screenCoverWaitReq);

        UITween.Fade(allClearWidget, false, 1.0f);
        yield return WaitFor.Seconds(1f);
    }

    /// <summary>
    /// Restores every widget the clear flows may have shown, and hides each child of the
    /// celebration panel so every celebration starts from a known state.
    /// </summary>
    protected override void ResetWidgets()
    {
        ResetWidget(gameClearWidget);
        ResetWidget(textLabel);
        ResetWidget(infoWidget);
        ResetWidget(evaluateWidget);
        ResetWidget(scoreRibbon);
        ResetWidget(scoreDiffRibbon);
        ResetWidget(bonusScoreWidget);
        ResetWidget(bestScoreWidget);
        ResetWidget(rankWidget);
        ResetWidget(rankDiffWidget);
        ResetWidget(nextStageButton);
        ResetWidget(shareButton);
        ResetWidget(backToEditorButton);

        celebrationCharacterIcon.SetActive(false);
        celebrationMenuIcon.SetActive(false);
        celebrationGoldWidget.SetActive(false);
        celebrationRibbon.SetActive(false);
        allClearWidget.SetActive(false);
    }

    /// <summary>
    /// Random stages always have a next one, since a new map is fetched. Daily stages end at 2000
    /// plus the number of daily maps. For example, with 3 maps, 2002 has a next stage and 2003 does
    /// not. Any stage number that matches no known kind has none.
    /// </summary>
    bool ExistNextStage(int stageNumber)
    {
        if (DB.IsRandomStage(stageNumber))
            return true;

        if (DB.IsNormalStage(stageNumber))
            return stageNumber < DB.LastNormalStageNumber;

        if (DB.IsChampionshipStage(stageNumber))
            return stageNumber < DB.LastChampionshipStageNumber;

        if (DB.IsDailyStage(stageNumber))
            return stageNumber < (2000 + Storage.DailyMap.Count);

        if (DB.IsClassicStage(stageNumber))
            return stageNumber < DB.LastClassicStageNumber;

        return false;
    }

    void SpawnRandomTile(List<Transform> tileList, Transform baseTr, float x)
    {
        // Half the columns get a random brick. The other half get the default solid with a random
        // soft cover one layer in front of it.
        if (RandomEx.CoinToss())
        {
            SpawnTile(baseTr, brickTiles[Random.Range(0, brickTiles.Count)].TileName, x, 0, tileList);
        }
        else
        {
            SpawnTile(baseTr, defaultSolid.TileName, x, 0, tileList);
            SpawnTile(baseTr, softCovers[Random.Range(0, softCovers.Count)].TileName, x, 1, tileList);
        }
    }

    void SpawnTile(Transform baseTr, string spriteName, float x, int depth, List<Transform> tileList)
    {
        // Each tile is a pooled unit on the UI layer. Its depth becomes a negative z, so depth 1
        // sits in front of depth 0.
        GameObject gameObj = PrefabPool.Spawn("TileUnit", baseTr, "tile", false);
        Transform tr = gameObj.transform;
        tr.SetLayer("UI", true);
        tk2dSprite sprite = gameObj.GetComponent<tk2dSprite>();
        sprite.SetActive(true);
        sprite.transform.localPosition = new Vector3(x, 0, -1 * depth);
        sprite.SetOrderFromZ(-10f);
        sprite.SetSprite(tilesetCollection, spriteName);
        sprite.color = Color.white;
        sprite.FlipX = false;
        sprite.FlipY = false;

        // The tile is registered in Prefabs and in the list that the floor chore scrolls.
        Prefabs.Add(tr);
        tileList.Add(tr);
    }

    /// <summary>
    /// true shows only the exit icon and false shows only the next stage icon.
    /// </summary>
    void SetNextStageButtonIcon(bool isExit)
    {
        nextStageButtonIcon.SetActive(!isExit);
        nextStageButtonExitIcon.SetActive(isExit);
    }
}
