/*
 * Drives the daily challenge view of a stage selection panel built on StageListBase.
 * InitializeList wipes stored daily progress when the saved date string differs from today's
 * yyyyMMdd or ForceUpdate is set, then shows progress and starts a background fetch of daily maps
 * if none are stored. That fetch lives in the shared dailyMapUpdateChore field: the play handler
 * waits on it or restarts it when the list is still empty, and cleanup and list selection end it.
 * Daily stage orders count from 2001, so DailyStageReached minus 2001 is compared against
 * DailyMap.Count as the cleared count.
 */
using System;
using System.Collections;
using Melvezo;
using DG.Tweening;
using LodeRunner.Common;
using LodeRunner.Model;
using UnityEngine;

/// <summary>
/// 데일리 챌린지용 스테이지 창을 관리합니다.
/// </summary>
public class DailyStageList : StageListBase
{
    /// <summary>
    /// 서버에서 랜덤 맵 불러오기
    /// </summary>
    [Handler("StageSelectionPanel/RandomStageBox/PlayButton")]
    private IEnumerator Handler_RandomStage_PlayButton(UIAssistant.Clicked msg)
    {
        // Loops until a random map is stored: each pass shows loading, makes sure of login and
        // asks the server for one. A failed or empty reply shows a dialog, and the loop retries
        // only when the dialog's result is true; otherwise the handler exits without opening a
        // stage.
        while (Storage.RandomMap == null)
        {
            yield return NotificationUIModule.ShowLoading();
            yield return WaitFor.Update();
            yield return ServerModule.AssureLogin();
            var request = new UserMapStorageModule.FetchRandomMapRequest();
            yield return WaitFor.Reply(request);
            NotificationUIModule.Cancel();
            if(!request.Success || request.UserMap == null || string.IsNullOrEmpty(request.UserMap.Data))
            {
                var chore = NotificationUIModule.ShowDialog(I17N.GetText("id1615"), false);
                yield return chore;
                if (!chore.Req.Result)
                    yield break;
            }
            else
            {
                // Storing the map ends the loop, and the half-second wait runs before the entrance
                // panel opens.
                Storage.RandomMap = request.UserMap;
                yield return WaitFor.Seconds(0.5f);
            }
        }
        new StageEntrancePanelController.OpenCall {
            StageOrder = 7002,
        }.Dispatch();
    }

    /// <summary>
    /// 데일리 스테이지의 “도전하기” 버튼 핸들러
    /// </summary>
    [Handler("StageSelectionPanel/DailyChallengeStageBox/PlayButton")]
    private IEnumerator Handler_DailyChallengeStage_PlayButton(UIAssistant.Clicked msg)
    {
        // If a daily map fetch is still running, waits for it behind a loading indicator so the
        // count checks below see its result.
        if (dailyMapUpdateChore != null && dailyMapUpdateChore.IsExecuting)
        {
            yield return NotificationUIModule.ShowLoading(I17N.GetText("id1648"));
            yield return WaitFor.Update();
            yield return dailyMapUpdateChore;
            NotificationUIModule.Cancel();
        }
        // Still no daily maps: shows a notice and starts a new background fetch, so a later press
        // may succeed, but no stage opens this time.
        if(Storage.DailyMap.Count == 0)
        {
            yield return NotificationUIModule.ShowNotice(
                I17N.GetText("id1649")
            );
            dailyMapUpdateChore = Chore.Execute(DailyMapUpdateChore);
            yield break;
        }
        // Example: with 20 daily maps, DailyStageReached 2021 gives 20 cleared, equal to the
        // count, so every map is done and nothing opens.
        if(Storage.DailyStageReached - 2001 == Storage.DailyMap.Count)
        {
            yield return NotificationUIModule.ShowNotice(
                I17N.GetText("id1644")
            );
            yield break;
        }
        // Otherwise opens the next uncleared daily stage, whose order is DailyStageReached itself.
        new StageEntrancePanelController.OpenCall {
            StageOrder = Storage.DailyStageReached
        }.Dispatch();
    }

    [SceneObject("UIRoot/StageSelectionPanel/CreationWidget")]
    UIWidget creationWidget = null;
    [SceneObject("UIRoot/StageSelectionPanel/CreationWidget/DailyChallengeStageBox/SubtitleRibbon/Label")]
    UILabel dailyChallengeDateLabel = null;
    [SceneObject("UIRoot/StageSelectionPanel/CreationWidget/DailyChallengeStageBox/PlayButton/BG_Inner")]
    UISprite dailyChallengePlayButtonBg = null;
    [SceneObject("UIRoot/StageSelectionPanel/CreationWidget/DailyChallengeStageBox/PlayButton/InfoText")]
    UILabel dailyChallengeProgressLabel = null;
    [SceneObject("UIRoot/StageSelectionPanel/CreationWidget/DailyChallengeStageBox/DescLabel")]
    UILabel dailyChallengeDescLabel = null;

    protected override Color BackgroundColor => new Color32(126, 98, 195, 255);

    protected override void InitializeList()
    {
        QuickScrollWidget.SetActive(false);
        SubtitleWidget.SetActive(false);
        GoldInfoWidget.SetActive(false);
        ExpInfoWidget.SetActive(false);
        ExpMaxInfoWidget.SetActive(false);
        creationWidget.SetActive(true);
        // 로컬에 저장된 맵 데이터에서 날짜를 확인하여 갱신할 것인지 확인한다
        var dailyMapDate = DateTime.Now.ToString("yyyyMMdd");
        // A change of calendar date from the stored one, or ForceUpdate, resets daily progress:
        // reached order back to 2001, cached maps cleared and stage records matched by "Daily_"
        // removed.
        if (Storage.DailyMapUpdateDate != dailyMapDate || DailyMapOptions.ForceUpdate)
        {
            Storage.DailyMapUpdateDate = dailyMapDate;
            Storage.DailyStageReached = 2001;
            Storage.DailyMap.Clear();
            Storage.ClearStageRecords("Daily_");
        }
        // The random map is dropped on every open, so the random play button fetches a new one;
        // these changes are saved right away.
        Storage.RandomMap = null;
        StorageModule.SaveAllNow();
        // 진행률 업데이트
        bool allDone = false;
        int percent = 0;
        // With no stored maps progress stays 0% and not done, which also avoids dividing by zero.
        // Example: reached 2006 with 20 maps gives 5 * 100 / 20 = 25% by integer division.
        if(Storage.DailyMap.Count > 0)
        {
            allDone = Storage.DailyStageReached - 2001 == Storage.DailyMap.Count;
            percent = (Storage.DailyStageReached - 2001) * 100 / Storage.DailyMap.Count;
        }
        dailyChallengeProgressLabel.text = percent + "%";
        // A finished challenge gets a grey button background, otherwise a blue one.
        dailyChallengePlayButtonBg.color = allDone ? new Color32(191, 207, 214, 255) : new Color32(  0, 206, 253, 255);
        dailyChallengeDateLabel.text = DateTime.Now.ToString(I17N.GetText("id1008"));
        dailyChallengeDescLabel.text = string.Format(I17N.GetText("id1632"), 20);
        // Fetches maps only when none are cached; the play handler waits on this chore if it is
        // still running.
        if (Storage.DailyMap.Count == 0)
            dailyMapUpdateChore = Chore.Execute(DailyMapUpdateChore);
        HelpButton.SetActive(true);
        ShowGuideOnce("Creation_Tutorial", tutorialIds);
    }

    protected override void OnCleanup()
    {
        creationWidget.SetActive(false);
        // Ends the fetch chore tracked in dailyMapUpdateChore before the base cleanup runs.
        Smart.Cleanup(ref dailyMapUpdateChore);
        base.OnCleanup();
    }

    protected override void ListOnSelected(int index, object data)
    {
        // Only UserMap entries open a stage, and the list index maps to order 2001 + index, so
        // index 0 is the first daily map; any running fetch is ended first.
        if (!(data is UserMap))
            return;
        Smart.Cleanup(ref dailyMapUpdateChore);
        new StageEntrancePanelController.OpenCall {
            StageOrder = 2001 + index
        }.Dispatch();
    }

    string[] tutorialIds = new string[] { "id1643", "id1652" };

    [Handler("StageSelectionPanel/HelpButton")]
    private void Handler_HelpButton(UIAssistant.Clicked msg)
    {
        ShowGuide(tutorialIds);
    }

    Chore dailyMapUpdateChore = null;

    /// <summary>
    /// Fetches the daily maps after login; on failure or a null list the stored maps are left
    /// unchanged, so callers recheck DailyMap.Count afterwards.
    /// </summary>
    IEnumerator DailyMapUpdateChore()
    {
        yield return ServerModule.AssureLogin();
        var req = new UserMapStorageModule.FetchDailyMapRequest();
        yield return WaitFor.Reply(req);
        if(req.Success && req.DailyMap != null)
        {
            Storage.DailyMap = req.DailyMap;
        }
    }
}
