/*
 * A development module for exercising user-map and champion server requests. The F9 key handler
 * first waits for login, then requests a download of all user maps. Each helper coroutine builds a
 * request object, waits for its reply, and then checks Success. On failure it logs an error; on
 * success a few helpers log the returned data. FillUsermapSlot writes a map into local storage and
 * saves it immediately, and UploadUsermap relies on that local slot before it sends its request.
 */
using System.Collections;
using System.Collections.Generic;
using Melvezo;
using LodeRunner;
using LodeRunner.Common;
using LodeRunner.Protocol;
using LodeRunner.Model;
using DG.Tweening;
using UnityEngine;

public class SelvirenRuntimeDevModule : Module
{
    [Injection]
    private SSEModule sse = null;

    [Injection]
    private ServerModule serverModule = null;

    [Injection]
    private UserMapStorageModule userMapModule = null;

    public SelvirenRuntimeDevModule()
    {
    }

    public override void OnRegistered()
    {
    }

    public override void Update()
    {
    }

    public override void OnUnregistering()
    {
    }

    #region Handlers

    [Handler(KeyCode.F9)]
    IEnumerator Handler_KeyDown_F9(InputModule.KeyDowned notUsing)
    {
        Debug.Log("ExpBegin");

        // The login coroutine must finish before the download request is sent.
        yield return ServerModule.AssureLogin();

        yield return DownloadAllUsermap();

        Debug.Log("ExpEnd: ");
    }

    [Handler(KeyCode.F12)]
    void Handler_KeyCodeF12(InputModule.KeyDowned msg)
    {
    }

    #endregion

    void FillAllSlot()
    {
        // Slot numbers run from 1 to 20, not from 0, because each index is shifted by one.
        for (int i = 0; i < 20; ++i)
        {
            FillUsermapSlot(i + 1);
        }
    }

    void FillUsermapSlot(int slotNumber)
    {
        // Every slot gets the same map data from UploadTest.json; only the title differs, for
        // example "selviren-slot-3".
        var uploadData = new UserMap
        {
            Author = "selviren-pc",
            Title = "selviren-slot-" + slotNumber,
            Width = 26,
            Height = 14,
            Data = UnityPath.PlatformCombine(Application.persistentDataPath, "UserStages/UploadTest.json").ReadAllText(),
            IsClearable = true,
        };

        // The slot is written to storage and saved at once, so the saved data already holds this
        // map.
        Storage.UserMaps.AddOrUpdate(slotNumber, uploadData);
        StorageModule.SaveAllNow();
    }

    IEnumerator UploadUsermap(int slotNumber)
    {
        // The upload request carries only the slot number, so the slot is filled and saved locally
        // before the request is built.
        FillUsermapSlot(slotNumber);

        var req = new UserMapStorageModule.UploadRequest();
        req.SlotNumber = slotNumber;

        // Execution resumes here only after a reply arrives, so Success is read after the reply.
        yield return WaitFor.Reply(req);
        if (!req.Success)
        {
            Debug.LogError("UploadUsermap(): Failed");
        }
    }

    IEnumerator DownloadAllUsermap()
    {
        var req = new UserMapStorageModule.DownloadAllRequest();

        yield return WaitFor.Reply(req);
        if (!req.Success)
        {
            Debug.LogError("DownloadAllUsermap(): Failed");
        }
    }

    IEnumerator FetchDailyMap()
    {
        var req = new UserMapStorageModule.FetchDailyMapRequest();

        yield return WaitFor.Reply(req);
        if (req.Success)
        {
            foreach (var map in req.DailyMap)
            {
                Debug.Log($"{map.UserMapId} / Like: {map.LikeCount} / Dislike: {map.DislikeCount} / Play: {map.PlayCount} / Clear: {map.ClearCount}");
            }
        }
        else
        {
            Debug.LogError("FetchDailyMap(): Failed");
        }
    }

    IEnumerator ReportPlayResult(UserMap map, int value, bool isCleared = true)
    {
        var req = new UserMapStorageModule.ReportPlayResultRequest();
        req.Usermap = map;
        req.Value = value;
        req.IsCleared = isCleared;
        // Unlike the earlier user-map requests, this one passes "ToServer" as a second argument to
        // WaitFor.Reply.
        yield return WaitFor.Reply(req, "ToServer");
        if (!req.Success)
        {
            Debug.LogError("ReportPlayResult() : Failed");
        }
    }


    IEnumerator FetchChampionRanks(int stageNumber)
    {
        var req = new FetchChampionRanksReq
        {
            MaxStageNumber = stageNumber,
        };

        yield return WaitFor.Reply(req, "ToServer");
        if (!req.Success)
        {
            Debug.LogError("FetchChampionRanks: Failed.");
            // Stops here on failure so that Ranks is never read.
            yield break;
        }


        // Each entry's key is logged first, followed by the Rank and Score of every rank in that
        // entry's list.
        foreach (var pair in req.Ranks)
        {
            Debug.Log(pair.Key);

            foreach (var rank in pair.Value)
            {
                Debug.Log($" Rank: {rank.Rank} / {rank.Score}");
            }
        }
    }

    IEnumerator ReportChampionPlay(int stageNumber, int score)
    {
        // The character id is always "Runner", whatever the stage.
        var reportReq = new ReportChampionPlayReq
        {
            StageNumber = stageNumber,
            Score = score,
            CharacterId = "Runner",
        };

        yield return WaitFor.Reply(reportReq, "ToServer");
        if (!reportReq.Success)
        {
            Debug.LogError("ReportChampionPlay(): Failed");
            yield break;
        }
    }
}
