/*
 * Directs the timed parts of a stage through message handlers and coroutine chores. When the
 * runner first moves, it reads the stage's PunisherType and starts the hurry-banner chore, plus
 * the punisher-spawn chore when the punisher count is positive. Collecting all gold plays the
 * exit-door camera sequence, and Stage.Finished cancels the chores. The IsHurry and IsTimeout
 * flags are shared between chores to decide which music playlist is allowed to change. Reset runs
 * on StageDomain.Initialized, because the Exit and DirectingCameraController instances it caches
 * only exist once the domain has deployed them.
 */
using Melvezo;
using DarkTonic.MasterAudio;
using UnityEngine;
using LodeRunner;
using Random = UnityEngine.Random;
using System.Collections;
using Model = LodeRunner.Model;

public class StageDirector : Module
{
  [SceneObject("2DRoot/Camera")]
  tk2dCamera camera;
  [SceneObject("UIRoot/StagePanel/HurryMessage")]
  UISprite hurryMessage;
  [SceneObject("UIRoot/StagePanel/HurryMessage/HurryText")]
  UILabel hurryText;

  [Injection] TileMap map;
  [Injection] OccupancyMap occupancyMap;
  [Injection] Stage stage;
  [Injection] StagePanelController stagePanelController;

  Exit exit;
  DirectingCameraController directCam;
  CharacterRow timePunisherCharacter;
  Chore doorOpenChore;
  Chore hurryMessageDisplayChore;
  Chore timePunisherSpawnChore;
  /// <summary>
  /// These four timing values are overwritten from Model.StageOptions by the MoveStarted handler
  /// before the chores that read them are started.
  /// </summary>
  float hurryMessageDisplayTime;
  float timePunisherSpawnTime;
  float timePunisherSpawnInterval;
  int timePunisherCount;

  public bool IsHurry { get; protected set; }
  public bool IsTimeout { get; protected set; }

  public class ExitDirectionCompleted : MessageBase {}

  public class CueAlarm : MessageBase
  {
    public bool MuteSound = false;
  }

  /// <summary>
  /// The chores are created once per registration; Reset is called here and again on every
  /// StageDomain.Initialized.
  /// </summary>
  public override void OnRegistered()
  {
    timePunisherCharacter = Model.DB.CharacterTable.Find("TimePunisher");
    doorOpenChore = Chore.Create(DoorOpenChore);
    hurryMessageDisplayChore = Chore.Create(HurryMessageDisplayChore);
    timePunisherSpawnChore = Chore.Create(TimePunisherSpawnChore);
    Reset();
  }

  public override void OnUnregistering()
  {
    Smart.Cleanup(ref doorOpenChore);
    Smart.Cleanup(ref hurryMessageDisplayChore);
    Smart.Cleanup(ref timePunisherSpawnChore);
  }

  [Handler]
  void Handler(StageDomain.Initialized msg)
  {
    Reset();
  }

  [Handler]
  void Handler(Stage.Finished msg)
  {
    stage.ResetTimeScale(this);
    doorOpenChore.Cancel();
    // Once IsHurry is set, the banner chore is left running so its animation can finish after the
    // stage ends.
    if (IsHurry == false) hurryMessageDisplayChore.Cancel();
    timePunisherSpawnChore.Cancel();
  }

  [Handler]
  void Handler(RunnerControllerBase.MoveStarted msg)
  {
    var stageData = Model.DB.FindStage(stage.Number);
    // A missing stage record or PunisherType.None starts neither chore.
    if (stageData == null || stageData.PunisherType == PunisherType.None) return;
    switch (stageData.PunisherType)
    {
      case PunisherType.Set1:
        hurryMessageDisplayTime = Model.StageOptions.HurryMessageDisplayTimeForSet1;
        timePunisherSpawnTime = Model.StageOptions.TimePunisherSpawnTimeForSet1;
        timePunisherSpawnInterval = Model.StageOptions.TimePunisherSpawnIntervalForSet1;
        timePunisherCount = Model.StageOptions.TimePunisherCountForSet1;
        break;
      case PunisherType.Set2:
        hurryMessageDisplayTime = Model.StageOptions.HurryMessageDisplayTimeForSet2;
        timePunisherSpawnTime = Model.StageOptions.TimePunisherSpawnTimeForSet2;
        timePunisherSpawnInterval = Model.StageOptions.TimePunisherSpawnIntervalForSet2;
        timePunisherCount = Model.StageOptions.TimePunisherCountForSet2;
        break;
      case PunisherType.Set3:
        hurryMessageDisplayTime = Model.StageOptions.HurryMessageDisplayTimeForSet3;
        timePunisherSpawnTime = Model.StageOptions.TimePunisherSpawnTimeForSet3;
        timePunisherSpawnInterval = Model.StageOptions.TimePunisherSpawnIntervalForSet3;
        timePunisherCount = Model.StageOptions.TimePunisherCountForSet3;
        break;
      case PunisherType.Set4:
        hurryMessageDisplayTime = Model.StageOptions.HurryMessageDisplayTimeForSet4;
        timePunisherSpawnTime = Model.StageOptions.TimePunisherSpawnTimeForSet4;
        timePunisherSpawnInterval = Model.StageOptions.TimePunisherSpawnIntervalForSet4;
        timePunisherCount = Model.StageOptions.TimePunisherCountForSet4;
        break;
      case PunisherType.Set5:
        hurryMessageDisplayTime = Model.StageOptions.HurryMessageDisplayTimeForSet5;
        timePunisherSpawnTime = Model.StageOptions.TimePunisherSpawnTimeForSet5;
        timePunisherSpawnInterval = Model.StageOptions.TimePunisherSpawnIntervalForSet5;
        timePunisherCount = Model.StageOptions.TimePunisherCountForSet5;
        break;
      default:
        Debug.LogWarning("Unknown PunisherType");
        return;
    }
    // Any known set starts the hurry banner, but punishers are spawned only when the set's count
    // is above 0.
    hurryMessageDisplayChore.Execute();
    if (timePunisherCount > 0) timePunisherSpawnChore.Execute();
  }

  [Handler]
  void Handler(Stage.AllGoldCollected msg)
  {
    doorOpenChore.Execute();
  }

  /// <summary>
  /// Fades out the music, slows stage time to 0.01 and pauses control. It then records the current
  /// controller type, zoom and camera position, zooms the directing camera onto the exit and waits
  /// until the exit reports Opened. Finally it flies back, restores the recorded controller and
  /// undoes the slowdown and pause.
  /// </summary>
  IEnumerator DoorOpenChore()
  {
    yield return WaitFor.Seconds(0.1f);

    MasterAudio.FadePlaylistToVolume(0f, 0.4f);
    stage.SetTimeScale(this, 0.01f);
    ControlModeModule.PauseControlMode();
    yield return WaitFor.Seconds(0.5f);

    var cameraType = CameraController.GetCurrentController().GetType();
    var cameraZoom = camera.ZoomFactor;
    // Converted to map coordinates because directCam.Move is driven in map units here, as the exit
    // target shows.
    var cameraOrigin = Coordinates.WorldToMap(camera.transform.localPosition);
    CameraController.Activate<DirectingCameraController>();
    directCam.Zoom(2.6f, 0.4f, Easing.CircInOut);
    directCam.Move(exit.Pos.ToVector2() + Coordinates.TILE_CENTER_OFFSET, 0.4f, Easing.CircInOut);
    yield return WaitFor.Seconds(0.2f);

    exit.Open();
    while (exit.CurrentState != Exit.State.Opened) yield return WaitFor.OnDisplaying();
    yield return WaitFor.Seconds(0.1f);

    directCam.Move(cameraOrigin, 0.4f, Easing.CircInOut);
    directCam.Zoom(cameraZoom, 0.4f, Easing.CircInOut);
    yield return WaitFor.Seconds(0.4f);
    CameraController.Activate(cameraType);
    stage.ResetTimeScale(this);
    ControlModeModule.ResumeControlMode();

    // A playlist already switched by the hurry or timeout chores is not replaced; either way the
    // music fades back up.
    if (IsHurry == false && IsTimeout == false) MasterAudio.ChangePlaylistByName("Alarm");
    MasterAudio.FadePlaylistToVolume(1f, 0.4f);
  }

  IEnumerator HurryMessageDisplayChore()
  {
    // This wait is measured in game seconds, while the banner animation below uses a TimeTracker
    // created with ClockType.DateTime.
    yield return WaitFor.GameSeconds(hurryMessageDisplayTime);

    IsHurry = true;
    if (stage.IsAllGoldCollected() == false) MasterAudio.ChangePlaylistByName("Alarm");
    MasterAudio.PlaySound("Hurry");
    hurryText.alpha = 1f;
    hurryText.SetActive(false);
    hurryMessage.SetActive(true);
    // The banner starts with zero height and springs to full size over 0.25s with BackOut easing.
    hurryMessage.cachedTransform.localScale = Vector3.one.OverrideY(0f);
    yield return UITween.Scale(hurryMessage, Vector3.one, 0.25f, Easing.BackOut);

    // Half the banner width plus half the text width puts the text fully outside each edge. For
    // example, a 400-wide banner and 200-wide text slide from -300 to 0 and later out to 300.
    var xFrom = -hurryMessage.width / 2 - hurryText.width / 2;
    var xTo = hurryMessage.width / 2 + hurryText.width / 2;
    hurryText.SetActive(true);

    var tracker = TimeTracker.Create(0.7f, ClockType.DateTime);
    while (!tracker.IsIntervalOver && !stagePanelController.IsPaused)
    {
      var t = Easing.ElasticOut(tracker.IntervalRate01);
      var x = Mathf.Lerp(xFrom, 0f, t);
      hurryText.cachedTransform.localPosition = hurryText.cachedTransform.localPosition.OverrideX(x);
      yield return WaitFor.Update();
    }

    tracker.Reset(1f);
    // Blinks for one second: the cosine runs through three full cycles over the interval. Each
    // phase ends early if the stage panel is paused, and this one also ends when the stage leaves
    // Playing.
    while (!tracker.IsIntervalOver && !stagePanelController.IsPaused && stage.StageState == StageState.Playing)
    {
      var t = (Mathf.Cos(tracker.IntervalRate01 * Mathf.PI * 2f * 3) + 1f) / 2f;
      var alpha = Mathf.RoundToInt(t);
      hurryText.alpha = Number.Proportion(0f, t, 1f, 0f, alpha);
      yield return WaitFor.Update();
    }

    tracker.Reset(0.3f);
    while (!tracker.IsIntervalOver && !stagePanelController.IsPaused)
    {
      var t = Easing.BackIn(tracker.IntervalRate01);
      var x = Mathf.Lerp(0f, xTo, t);
      hurryText.cachedTransform.localPosition = hurryText.cachedTransform.localPosition.OverrideX(x);
      yield return WaitFor.Update();
    }

    yield return UITween.Scale(hurryMessage, Vector3.one.OverrideY(0f), 0.15f, Easing.CubicIn);
    hurryMessage.SetActive(false);
  }

  /// <summary>
  /// After the spawn delay, sets IsTimeout, cues the alarm and switches to the TimeOut playlist.
  /// While the stage is Playing it tries to spawn a punisher and waits the set's interval after a
  /// spawn, or 1s when no spot was free. While the live punisher count is at the cap, it sleeps
  /// until a Guard.Exiled message arrives.
  /// </summary>
  IEnumerator TimePunisherSpawnChore()
  {
    yield return WaitFor.GameSeconds(timePunisherSpawnTime);
    IsTimeout = true;
    new CueAlarm { MuteSound = false }.Dispatch(null);
    MasterAudio.ChangePlaylistByName("TimeOut");

    while (stage.StageState == StageState.Playing)
    {
      var spawned = SpawnTimePunisher();
      if (spawned) MasterAudio.PlaySound("PunisherAppear");
      var interval = spawned ? timePunisherSpawnInterval : 1f;

      while (GetTimePunisherCount() >= timePunisherCount)
      {
        yield return WaitFor.Message<Guard.Exiled>();
      }
      yield return WaitFor.GameSeconds(interval);
    }
  }

  void Reset()
  {
    IsHurry = false;
    IsTimeout = false;
    exit = EntitySystem.GetInstance<Exit>();
    directCam = EntitySystem.GetInstance<DirectingCameraController>();
    doorOpenChore.Reset();
    hurryMessageDisplayChore.Reset();
    timePunisherSpawnChore.Reset();
    hurryMessage.SetActive(false);
  }

  /// <summary>
  /// Returns false without creating anything when no spot qualifies. Otherwise it picks a random
  /// spot and sets up a guard as if a GuardStart tile with the TimePunisher tile row stood there,
  /// choosing the class by skeleton as StageDomain does.
  /// </summary>
  bool SpawnTimePunisher()
  {
    var spawnPoints = GetTimePunisherSpawnPoints();
    if (spawnPoints.Count == 0) return false;

    Guard guard;
    switch (timePunisherCharacter.Skeleton)
    {
      case "Quadruped":
        guard = new QuadrupedGuard();
        break;
      default:
        guard = new HumanGuard();
        break;
    }

    var pos = spawnPoints[Random.Range(0, spawnPoints.Count)];
    var tileRow = GetTimePunisherTileRow();
    guard.Setup(new Model.MapData.DeployInfo
    {
      Block = BlockType.GuardStart,
      Flags = tk2dTileFlags.None,
      Pos = pos,
      Row = tileRow
    });
    return true;
  }

  /// <summary>
  /// Scans a square of ±SpawnRangeMax tiles around the runner's tile and keeps points inside the
  /// map whose distance from runner.Pos lies between the min and max range. The point must also
  /// hold no entity and be passable and standable. With min 3 and max 5 and the runner exactly on
  /// its tile, offset (5,0) at distance 5 is kept, but (4,4) at about 5.66 is dropped.
  /// </summary>
  PointIList GetTimePunisherSpawnPoints()
  {
    var spawnPoints = new PointIList();
    var runner = EntitySystem.GetInstance<Runner>();
    var spawnRangeMin = Model.StageOptions.TimePunisherSpawnRangeMin;
    var spawnRangeMax = Model.StageOptions.TimePunisherSpawnRangeMax;

    for (var x = -spawnRangeMax; x <= spawnRangeMax; x++)
    {
      for (var y = -spawnRangeMax; y <= spawnRangeMax; y++)
      {
        var point = runner.TilePos + new PointI(x, y);
        if (map.Blocks.IsInside(point) == false) continue;
        var dist = Vector2.Distance(runner.Pos, point.ToVector2());
        if (dist < spawnRangeMin || dist > spawnRangeMax) continue;
        if (occupancyMap.IsThere<EntityBase>(point)) continue;
        if (occupancyMap.IsPassable(point) == false) continue;
        if (occupancyMap.IsStandable(point) == false) continue;
        spawnPoints.Add(point);
      }
    }

    return spawnPoints;
  }

  /// <summary>
  /// Returns the first tile row whose PlayAttr is "TimePunisher", or null if there is none.
  /// </summary>
  TileRow GetTimePunisherTileRow()
  {
    var tileRows = Model.DB.TileTable.Rows;
    for (var i = 0; i < tileRows.Count; i++)
    {
      if (tileRows[i].PlayAttr == "TimePunisher")
      {
        return tileRows[i];
      }
    }
    return null;
  }

  /// <summary>
  /// Counts guards built from the TimePunisher character. An exiled guard is left out only when its
  /// character has the Destructible specialty; otherwise it still counts toward the cap.
  /// </summary>
  int GetTimePunisherCount()
  {
    var count = 0;
    var guards = EntitySystem.GetList<Guard>();
    for (var i = 0; i < guards.Count; i++)
    {
      var guard = guards[i];
      if (guard.Character != timePunisherCharacter) continue;
      if ((guard.Character.Specialty & CharacterSpecialty.Destructible) != 0)
      {
        if (guard.IsExiled) continue;
      }
      count++;
    }
    return count;
  }
}
