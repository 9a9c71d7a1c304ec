/*
 * Debug tools for a running stage: function keys toggle AI options, restart the stage, mark all
 * gold collected or reload the DB, and a sliding panel offers buttons that jump between stages,
 * force a clear and rewrite saved progress, unlocks, likes and gold. Stage actions go through the
 * injected StageDomain, while storage changes are written with StorageModule.SaveAll and reported
 * in errorMessageLabel. One Chore made in OnRegistered runs SlidingChore, which slides the panel
 * in if hidden and out if shown; the open button and Close both drop the request while a slide is
 * running. GoToStage validates a number before setting that stage up.
 */
using System;
using System.Collections;
using Melvezo;
using DG.Tweening;
using DarkTonic.MasterAudio;
using LodeRunner;
using LodeRunner.Common;
using static LodeRunner.Exit;
using LodeRunner.Model;
using static LodeRunner.Stage;
using UnityEngine;
using Model = LodeRunner.Model;

/// <summary>
/// 디버그 패널 관리
/// </summary>
public class DebugPanelController : Module
{
    /// <summary>
    /// [F1] 가드 타겟 표시를 토글합니다.
    /// </summary>
    [Handler(KeyCode.F1)]
    private void Handler_KeyCodeF1(InputModule.KeyDowned msg)
    {
        Model.AIOptions.ShowGuardTarget = !Model.AIOptions.ShowGuardTarget;
    }

    /// <summary>
    /// [F2] AI를 토글합니다.
    /// </summary>
    [Handler(KeyCode.F2)]
    private void Handler_KeyCodeF2(InputModule.KeyDowned msg)
    {
        Model.AIOptions.EnableAI = !Model.AIOptions.EnableAI;
    }

    /// <summary>
    /// [F3] 스테이지를 재시작 합니다.
    /// </summary>
    [Handler(KeyCode.F3)]
    private void Handler_KeyCodeF3(InputModule.KeyDowned msg)
    {
        // Restarts by running setup again with the current stage number.
        domain.Setup(domain.Stage.Number);
    }

    /// <summary>
    /// [F4] 모든 골드를 먹은 걸로 처리
    /// </summary>
    [Handler(KeyCode.F4)]
    private void Handler_KeyCodeF4(InputModule.KeyDowned msg)
    {
        // The stage's collected count and the event both carry the map's GoldCount, so the count
        // already matches the total when AllGoldCollected is dispatched.
        domain.Stage.CollectedGold = domain.Map.GoldCount;
        new AllGoldCollected {
            TotalGold = domain.Map.GoldCount,
        }.Dispatch();
    }

    /// <summary>
    /// [F7] DB 테이블을 다시 불러들입니다.
    /// </summary>
    [Handler(KeyCode.F7)]
    private void Handler_KeyCodeF7(InputModule.KeyDowned msg)
    {
        Model.DB.Reload();
    }

    #region 패널 개폐 핸들러

    /// <summary>
    /// "디버그 패널 열기" 버튼
    /// </summary>
    [Handler("StagePanel/DebugPanelButton")]
    private void Handler_DebugPanelButton(UIAssistant.Clicked msg)
    {
        // Presses during a running slide are ignored so the open or close direction cannot flip
        // mid-tween.
        if(slidingChore.IsExecuting)
            return;
        slidingChore.Execute();
    }

    /// <summary>
    /// 패널 닫기 버튼
    /// </summary>
    [Handler("DebugPanel/CloseButton")]
    private void Handler_CloseButton(UIAssistant.Clicked msg)
    {
        Close();
    }
    #endregion

    /// <summary>
    /// 디버그 패널의 열림/닫힘 애니메이션 제어
    /// </summary>
    private IEnumerator SlidingChore()
    {
        // The panel's own active flag decides direction: hidden means activate and slide in from x
        // = 1280, shown means slide out from x = 0 and deactivate only after the tween ends.
        bool active = panel.GetActiveSelf();
        if (!active)
        {
            panel.SetActive(true);
            this.widget.SetAnchor((GameObject)null);
            this.widget.transform.SetLocalPositionX(1280);
            yield return WaitFor.Chore(UITween.Move(widget, this.widget.transform.localScale.OverrideX(0), SLIDING_TIME, Easing.ExpoOut, 0));
            // The input box is filled with the current stage number once the slide-in finishes.
            this.stageNumberInput.value = domain.Stage.Number.ToString();
        }
        else
        {
            this.widget.transform.SetLocalPositionX(0);
            yield return WaitFor.Chore(UITween.Move(widget, this.widget.transform.localScale.OverrideX(1280), SLIDING_TIME, Easing.ExpoIn, 0));
            panel.SetActive(false);
        }
    }

    /// <summary>
    /// 이전 스테이지 가기 버튼
    /// </summary>
    [Handler("DebugPanel/PrevStageButton")]
    private void Handler_PrevStageButton(UIAssistant.Clicked msg)
    {
        // Prev and Next step from the number typed in the input box, not from the running stage;
        // GoToStage rejects results below 1.
        int stageNumber = this.stageNumberInput.value.ToInt(0) - 1;
        GoToStage(stageNumber);
    }

    /// <summary>
    /// 다음 스테이지 가기 버튼
    /// </summary>
    [Handler("DebugPanel/NextStageButton")]
    private void Handler_NextStageButton(UIAssistant.Clicked msg)
    {
        int stageNumber = this.stageNumberInput.value.ToInt(0) + 1;
        GoToStage(stageNumber);
    }

    /// <summary>
    /// 스테이지 번호 입력후 엔터
    /// </summary>
    [Handler("DebugPanel/StageNumberInput")]
    private void Handler_StageNumberInput(UIAssistant.InputSubmited msg)
    {
        // The panel closes after the jump attempt even when GoToStage rejects the number.
        GoToStage(msg.Value.ToInt(1));
        Close();
    }

    /// <summary>
    /// 스테이지 클리어 버튼 핸들러
    /// </summary>
    [Handler("DebugPanel/StageClearButton")]
    private void Handler_StageClear(UIAssistant.Clicked msg)
    {
        // A paused stage is resumed first, then all gold is marked collected before RunnerArrived
        // is dispatched.
        if(domain.Stage.IsPaused)
            domain.Stage.Resume();
        domain.Stage.CollectedGold = domain.Map.GoldCount;
        // The score is read before the dispatch and written back after it, so the forced clear
        // ends with the score held before the event.
        var score = domain.ScoreCalculator.Score;
        new RunnerArrived().Dispatch();
        domain.ScoreCalculator.Score = score;
        // 하트비트 중지
        MasterAudio.StopAllOfSound("SlowHeartBeat");
        Close();
    }

    /// <summary>
    /// 스테이지 클리어 & 최고기록 갱신 버튼 핸들러
    /// </summary>
    [Handler("DebugPanel/StageClearWithBestButton")]
    private void Handler_StageClearWithBest(UIAssistant.Clicked msg)
    {
        if (domain.Stage.IsPaused)
            domain.Stage.Resume();
        domain.Stage.CollectedGold = domain.Map.GoldCount;
        new RunnerArrived().Dispatch();
        // Unlike the plain clear, the score is set after arrival to one above the stored best for
        // this map's name, so it exceeds that best.
        var record = Model.Storage.GetStageRecord(domain.Map.Data.Name);
        domain.ScoreCalculator.Score = record.BestScore + 1;
        // 하트비트 중지
        MasterAudio.StopAllOfSound("SlowHeartBeat");
        Close();
    }

    /// <summary>
    /// 모든 스테이지를 클리어한 상태로 초기화
    /// </summary>
    [Handler("DebugPanel/AllStageClearButton")]
    private void Handler_AllStageClear(UIAssistant.Clicked msg)
    {
        // Each reached value is set one past the last stage number in the DB, while the daily one
        // is set to the fixed 2021.
        Model.Storage.NormalStageReached = Model.DB.LastNormalStageNumber + 1;
        Model.Storage.ChampionshipStageReached = Model.DB.LastChampionshipStageNumber + 1;
        Model.Storage.DailyStageReached = 2021;
        Model.Storage.ClassicStageReached = Model.DB.LastClassicStageNumber + 1;
        StorageModule.SaveAll();
        errorMessageLabel.text = "모든 스테이지가 클리어된 것으로 설정됨";
    }

    /// <summary>
    /// 스테이지 클리어 기록 초기화
    /// </summary>
    [Handler("DebugPanel/ResetStageReachedButton")]
    private void Handler_ResetStageReached(UIAssistant.Clicked msg)
    {
        // Reached values return to their starting orders 1, 1001, 2001 and 3001; 2001 is also the
        // daily start used by DailyStageList.
        Model.Storage.NormalStageReached = 1;
        Model.Storage.ChampionshipStageReached = 1001;
        Model.Storage.DailyStageReached = 2001;
        Model.Storage.ClassicStageReached = 3001;
        StorageModule.SaveAll();
        errorMessageLabel.text = "스테이지 클리어 기록 초기화됨";
    }

    /// <summary>
    /// 튜토리얼 가이드 진행 기록 초기화
    /// </summary>
    [Handler("DebugPanel/ResetTutorialButton")]
    private void Handler_ResetTutorial(UIAssistant.Clicked msg)
    {
        Model.Storage.GuidedTutorials.Clear();
        StorageModule.SaveAll();
        errorMessageLabel.text = "튜토리얼 기록 초기화됨";
    }

    /// <summary>
    /// 크리에이터 레벨 초기화
    /// </summary>
    [Handler("DebugPanel/ResetCreatorLevelButton")]
    private void Handler_ResetCreatorLevel(UIAssistant.Clicked msg)
    {
        Model.Storage.AccLikeCount = 0;
        Model.Storage.LastAccLikeCount = 0;
        Model.Storage.CreatorLevel = 1;
        StorageModule.SaveAll();
        errorMessageLabel.text = "크리에이터 레벨 초기화됨";
    }

    /// <summary>
    /// 좋아요 갯수 증가
    /// </summary>
    [Handler("DebugPanel/AddLikeButton")]
    private void Handler_AddLike(UIAssistant.Clicked msg)
    {
        Model.Storage.AccLikeCount += 5;
        StorageModule.SaveAll();
        errorMessageLabel.text = "좋아요 횟수 증가됨 : " + Model.Storage.AccLikeCount;
    }

    /// <summary>
    /// 모든 캐릭터를 잠금해제
    /// </summary>
    [Handler("DebugPanel/UnlockAllCharacterButton")]
    private void Handler_UnlockAllCharacter(UIAssistant.Clicked msg)
    {
        // The unlock list is rebuilt from scratch, and only rows with SpriteId above 0 are added,
        // so rows without a sprite stay locked.
        Model.Storage.UnlockCharacters.Clear();
        for (int i = 0; i < Model.DB.CharacterTable.Count; i++)
        {
            CharacterRow row = Model.DB.CharacterTable[i];
            if (row.SpriteId > 0)
                Model.Storage.UnlockCharacters.Add(row.Id);
        }
        StorageModule.SaveAll();
        errorMessageLabel.text = "모든 캐릭터 잠금해제됨";
    }

    /// <summary>
    /// 모든 메뉴를 잠금해제
    /// </summary>
    [Handler("DebugPanel/UnlockAllMenuButton")]
    private void Handler_UnlockAllMenu(UIAssistant.Clicked msg)
    {
        // Clearing first leaves exactly these four menu entries, with no duplicates from earlier
        // unlocks.
        Model.Storage.UnlockMenus.Clear();
        Model.Storage.UnlockMenus.Add("Champion");
        Model.Storage.UnlockMenus.Add("Creation");
        Model.Storage.UnlockMenus.Add("Classic");
        Model.Storage.UnlockMenus.Add("Editor");
        StorageModule.SaveAll();
        errorMessageLabel.text = "모든 메뉴 잠금해제됨";
    }

    /// <summary>
    /// 잠금 해제 여부 정리
    /// </summary>
    [Handler("DebugPanel/ValidateUnlockStateButton")]
    private void Handler_ValidateUnlockState(UIAssistant.Clicked msg)
    {
        Model.Storage.ValidateUnlocks();
        errorMessageLabel.text = "잠금 해제 여부 정리됨";
    }

    /// <summary>
    /// 골드 증가
    /// </summary>
    [Handler("DebugPanel/AddGoldButton")]
    private void Handler_AddGoldButton(UIAssistant.Clicked msg)
    {
        Model.Storage.AccGoldCollected += 5000;
        StorageModule.SaveAll();
        errorMessageLabel.text = "골드 증가됨 : " + Model.Storage.AccGoldCollected;
    }

    /// <summary>
    /// 맵 상의 가드 모두 제거
    /// </summary>
    [Handler("DebugPanel/RemoveAllGuardButton")]
    private void Handler_RemoveAllGuard(UIAssistant.Clicked msg)
    {
        EntitySystem.Cleanup<Guard>();
        errorMessageLabel.text = "모든 가드 제거됨";
    }

    /// <summary>
    /// 피버 모드
    /// </summary>
    [Handler("DebugPanel/FeverModeButton")]
    private void Handler_FeverMode(UIAssistant.Clicked msg)
    {
        // Label_Activate is shown while fever mode is off and Label_Deactivate while it is on.
        Model.StageOptions.FeverMode = !Model.StageOptions.FeverMode;
        TransformEx.Find("DebugPanel/FeverModeButton/Label_Activate").SetActive(!Model.StageOptions.FeverMode);
        TransformEx.Find("DebugPanel/FeverModeButton/Label_Deactivate").SetActive(Model.StageOptions.FeverMode);
        errorMessageLabel.text = Model.StageOptions.FeverMode ? "피버 모드 활성화됨" : "피버 모드 비활성화됨";
    }

    /// <summary>
    /// 가비지 컬렉터
    /// </summary>
    [Handler("DebugPanel/GarbageCollectButton")]
    private void Handler_GarbageCollect(UIAssistant.Clicked msg)
    {
        // Reports managed memory in MiB (1048576 bytes) before and after a forced full collection;
        // GetTotalMemory(true) also collects before it measures.
        float memoryBefore = GC.GetTotalMemory(true) / 1048576f;
        GC.Collect(2, GCCollectionMode.Forced);
        float memoryAfter = GC.GetTotalMemory(true) / 1048576f;
        errorMessageLabel.text = string.Format("{0:F2} => {1:F2}", memoryBefore, memoryAfter);
    }

    /// <summary>
    /// 특정 스테이지로 이동
    /// </summary>
    void GoToStage(int stageNumber)
    {
        // Checks run in order: numbers below 1, then numbers FindStage does not know, then, unless
        // the DebugMenu config is on, numbers beyond the reached value of their category.
        if (stageNumber < 1)
        {
            errorMessageLabel.text = "스테이지 번호가 올바르지 않습니다.";
            return;
        }
        if (Model.DB.FindStage(stageNumber) == null)
        {
            errorMessageLabel.text = "존재하지 않는 스테이지입니다: " + stageNumber;
            return;
        }
        if (!GameSystem.IsConfigOn("DebugMenu"))
        {
            // A stage matching none of the three category checks counts as not cleared. Example:
            // with NormalStageReached 5, normal stage 5 passes and 6 is refused.
            var isClear = Model.DB.IsNormalStage(stageNumber) ? stageNumber <= Model.Storage.NormalStageReached :
                          Model.DB.IsChampionshipStage(stageNumber) ? stageNumber <= Model.Storage.ChampionshipStageReached :
                          Model.DB.IsClassicStage(stageNumber) ? stageNumber <= Model.Storage.ClassicStageReached : false;
            if (!isClear)
            {
                errorMessageLabel.text = "클리어한 스테이지까지만 갈 수 있습니다.";
                return;
            }
        }
        // Only after every check passes is the stage set up and the input box synced to it.
        domain.Setup(stageNumber);
        this.stageNumberInput.value = stageNumber.ToString();
    }

    [Injection]
    StageDomain domain = null;
    [SceneObject("UIRoot/DebugPanel")]
    UIPanel panel = null;
    [SceneObject("UIRoot/DebugPanel/DebugWidget")]
    UIWidget widget = null;
    [SceneObject("UIRoot/DebugPanel/StageNumberInput")]
    UIInput stageNumberInput = null;
    [SceneObject("UIRoot/DebugPanel/ErrorMessageLabel")]
    UILabel errorMessageLabel = null;
    [SceneObject("UIRoot/DebugPanel/ContentsToggleButtons")]
    GameObject contentsToggleButtons = null;

    /// <summary>
    /// 패널 등장/퇴장 시 슬라이딩 시간
    /// </summary>
    const float SLIDING_TIME = 0.25f;
    /// <summary>
    /// Created once in OnRegistered and shared by the open button and Close, so only one slide runs
    /// at a time.
    /// </summary>
    Chore slidingChore;

    #region 초기화 및 업데이트

    /// <summary>
    /// 컨트롤러 등록 시
    /// </summary>
    public override void OnRegistered()
    {
        panel.SetActive(false);
        errorMessageLabel.text = string.Empty;
        this.slidingChore = Chore.Create(SlidingChore);
        // The contents toggle buttons are shown only when the DebugFullMenu config is on.
        contentsToggleButtons.SetActive(GameSystem.IsConfigOn("DebugFullMenu"));
    }

    /// <summary>
    /// 컨트롤러 업데이트
    /// </summary>
	public override void Update()
    {
    }

    /// <summary>
    /// 컨트롤러 삭제 시
    /// </summary>
    public override void OnUnregistering()
    {
        panel.SetActive(false);
    }

    /// <summary>
    /// Close runs the same toggling SlidingChore as the open button, so it slides the panel out
    /// when it is shown; requests during a running slide are dropped.
    /// </summary>
    void Close()
    {
        if(slidingChore.IsExecuting)
            return;
        slidingChore.Execute();
    }
    #endregion
}
