/*
 * Holds one instance of each per-stage subsystem and builds a stage from its number. Setup checks
 * that the stage exists, sets up the subsystems in a fixed order and creates the runner and camera
 * entities. It then creates entities for the map's special blocks and custom objects and
 * dispatches Initialized. OnCleanup dispatches CleaningUp and then tears down the entity groups.
 * Map.Setup has to run before the deploy steps, because they read Map.Blocks and Map.Data.
 */
using Melvezo;

namespace LodeRunner
{
  public class StageDomain : Domain
  {
    [DomainSetup]
    public LightEnv LightEnv = new LightEnv();

    [DomainSetup]
    public SoundEnv SoundEnv = new SoundEnv();

    [DomainSetup]
    public TileMap Map = new TileMap();

    [DomainSetup]
    public Moderator Moderator = new Moderator();

    [DomainSetup]
    public OccupancyMap OccupancyMap = new OccupancyMap();

    [DomainSetup]
    public PathFinder PathFinder = new PathFinder();

    [DomainSetup]
    public TurnLimitPathFinder TurnLimitPathFinder = new TurnLimitPathFinder();

    [DomainSetup]
    public StepLimitPathFinder StepLimitPathFinder = new StepLimitPathFinder();

    [DomainSetup]
    public Judge Judge = new Judge();

    [DomainSetup]
    public SoundListener SoundListener = new SoundListener();

    [DomainSetup]
    public Spotlight Spotlight = new Spotlight();

    [DomainSetup]
    public Background Background = new Background();

    [DomainSetup]
    public TextPanel TextPanel = new TextPanel();

    [DomainSetup]
    public TutorialDirector TutorialDirector = new TutorialDirector();

    [DomainSetup, Pulser]
    public Stage Stage = new Stage();

    [DomainSetup]
    public ScoreCalculator ScoreCalculator = new ScoreCalculator();

    [DomainSetup]
    public Annals Annals = new Annals();

    /// <summary>
    /// Carries the finished domain to listeners. It is dispatched only after every subsystem and
    /// entity is in place, so StageDirector's handler can look up Exit and
    /// DirectingCameraController.
    /// </summary>
    public class Initialized : MessageBase
    {
      public StageDomain Domain;
    }

    /// <summary>
    /// Dispatched at the start of OnCleanup, before any entity group is torn down.
    /// </summary>
    public class CleaningUp : MessageBase
    {
    }

    /// <summary>
    /// The whole build is bracketed by BeginSetup and EndSetup. A stage number with no database
    /// record calls RevokeSetup and returns before any subsystem is touched, so EndSetup is never
    /// reached on that path.
    /// </summary>
    public void Setup(int stageNumber)
    {
      BeginSetup();

      if (CheckStage(stageNumber) == false)
      {
        RevokeSetup();
        return;
      }

      LightEnv.Setup(stageNumber);
      SoundEnv.Setup();
      Map.Setup(stageNumber);
      Moderator.Setup();
      OccupancyMap.Setup();
      PathFinder.Setup();
      TurnLimitPathFinder.Setup();
      StepLimitPathFinder.Setup();
      Judge.Setup();
      // Creates the runner and camera entities between Judge and SoundListener, so subsystems set
      // up later see them.
      SetupForMode();
      SoundListener.Setup();
      Spotlight.Setup(stageNumber);
      Background.Setup(stageNumber);
      TextPanel.Setup();
      TutorialDirector.Setup();
      Stage.Setup(stageNumber);
      ScoreCalculator.Setup();
      Annals.Setup();
      // Both deploy steps come after Map.Setup(stageNumber) because they walk Map.Blocks, Map.Data
      // and Map.Data.CustomObjects.
      DeployMapEntity();
      DeployBackgroundEntity();

      // Sent last, after every entity exists, so handlers that fetch instances by type find them.
      new Initialized { Domain = this }.Dispatch();

      EndSetup();
    }

    /// <summary>
    /// Listeners hear CleaningUp while entities are still alive. The groups are then cleaned in a
    /// fixed order, background and map entities first, runner controllers and cameras near the end,
    /// and the Runner last.
    /// </summary>
    protected override void OnCleanup()
    {
      new CleaningUp().Dispatch();
      EntitySystem.Cleanup<IBackgroundEntity>();
      EntitySystem.Cleanup<IPassiveMapEntity>();
      EntitySystem.Cleanup<IActiveMapEntity>();
      EntitySystem.Cleanup<Hole>();
      EntitySystem.Cleanup<Guard>();
      EntitySystem.Cleanup<CameraShakeController>();
      EntitySystem.Cleanup<RunnerControllerBase>();
      EntitySystem.Cleanup<CameraController>();
      EntitySystem.Cleanup<Runner>();
    }

    /// <summary>
    /// True only when Model.DB.FindStage returns a non-null record for the number.
    /// </summary>
    bool CheckStage(int stageNumber)
    {
      var stageData = Model.DB.FindStage(stageNumber);
      return stageData != null;
    }

    /// <summary>
    /// Creates one BasicRunner, four camera controllers and a RunnerController. Only
    /// CameraController01 is marked Active here; the generic helper returns it so the flag can be
    /// set.
    /// </summary>
    void SetupForMode()
    {
      Setup<BasicRunner>();

      var camCnt01 = Setup<CameraController01>();
      camCnt01.Active = true;
      Setup<CameraController02>();
      Setup<DirectingCameraController>();
      Setup<CameraShakeController>();

      Setup<RunnerController>();
    }

    /// <summary>
    /// Visits every cell, row by row with y outer and x inner. At each cell the L1 special block is
    /// deployed before the L2 one. Single-guard mode runs only after the loop, once every
    /// GuardStart has produced its guard.
    /// </summary>
    void DeployMapEntity()
    {
      for (int y = 0; y < Map.Blocks.Height; y++)
      {
        for (int x = 0; x < Map.Blocks.Width; x++)
        {
          var info = Map.Data.SpecialL1Blocks[x, y];
          if (info != null) DeployEntity(info);

          info = Map.Data.SpecialL2Blocks[x, y];
          if (info != null) DeployEntity(info);
        }
      }

      ApplySingleGuardMode();
    }

    /// <summary>
    /// Maps a block type to a new entity and its Setup call. Exit receives the whole DeployInfo,
    /// plates and guard starts go to helpers, and the rest get only the position. Block types not
    /// listed create nothing.
    /// </summary>
    void DeployEntity(Model.MapData.DeployInfo info)
    {
      switch (info.Block)
      {
        case BlockType.Exit:
          var exit = new Exit();
          exit.Setup(info);
          break;

        case BlockType.Swapper:
          var swapper = new Swapper();
          swapper.Setup(info.Pos);
          break;

        case BlockType.PortalIn:
          var portalIn = new PortalIn();
          portalIn.Setup(info.Pos);
          break;

        case BlockType.PortalOut:
          var portalOut = new PortalOut();
          portalOut.Setup(info.Pos);
          break;

        case BlockType.UDDoor:
          var udDoor = new UDDoor();
          udDoor.Setup(info.Pos);
          break;

        case BlockType.UDDoorSwitch:
          var udDoorSwitch = new UDDoorSwitch();
          udDoorSwitch.Setup(info.Pos);
          break;

        case BlockType.LRDoor:
          var lrDoor = new LRDoor();
          lrDoor.Setup(info.Pos);
          break;

        case BlockType.LRDoorSwitch:
          var lrDoorSwitch = new LRDoorSwitch();
          lrDoorSwitch.Setup(info.Pos);
          break;

        case BlockType.BigGoldSwitch:
          var bgSwitch = new BigGoldSwitch();
          bgSwitch.Setup(info.Pos);
          break;

        case BlockType.TextPlate:
        case BlockType.GuidePlate:
          DeplayPlate(info);
          break;

        case BlockType.Gold:
          var gold = new Gold();
          gold.Setup(info.Pos);
          break;

        case BlockType.SpeedBuff:
          var speedBuff = new SpeedBuff();
          speedBuff.Setup(info.Pos);
          break;

        case BlockType.GuardStart:
          DeployGuard(info);
          break;
      }
    }

    /// <summary>
    /// Plates need the tile's extra info, looked up with a first argument of 0 and the block
    /// position. A missing record logs an error and skips the plate, and an empty TextId skips it
    /// silently.
    /// </summary>
    void DeplayPlate(Model.MapData.DeployInfo info)
    {
      var extra = Map.Data.FindTileExtraInfo(0, info.Pos);
      if (extra == null)
      {
        UnityEngine.Debug.LogError("StageDomain.DeplayPlate(): No tile extra info: " + info.Pos);
        return;
      }

      if (extra.TextId.IsNullOrEmpty()) return;

      switch (info.Block)
      {
        case BlockType.TextPlate:
          var textPlate = new TextPlate();
          textPlate.Setup(info.Pos, extra);
          break;

        case BlockType.GuidePlate:
          var guidePlate = new GuidePlate();
          guidePlate.Setup(info.Pos, extra);
          break;
      }
    }

    /// <summary>
    /// The guard subclass follows the Skeleton string of the character row found by the tile row's
    /// PlayAttr. "Quadruped" gives QuadrupedGuard and any other value gives HumanGuard.
    /// </summary>
    void DeployGuard(Model.MapData.DeployInfo info)
    {
      var charRow = Model.DB.CharacterTable.Find(info.Row.PlayAttr);

      Guard guard;
      switch (charRow.Skeleton)
      {
        case "Quadruped":
          guard = new QuadrupedGuard();
          break;
        default:
          guard = new HumanGuard();
          break;
      }

      guard.Setup(info);
    }

    /// <summary>
    /// Only custom objects whose prefab name is exactly "CustomObject/Wire" become Wire entities.
    /// Any other name logs a warning and is skipped.
    /// </summary>
    void DeployBackgroundEntity()
    {
      for (var i = 0; i < Map.Data.CustomObjects.Count; i++)
      {
        var customObj = Map.Data.CustomObjects[i];
        if (customObj.PrefabName == "CustomObject/Wire")
        {
          var wire = new Wire();
          wire.Setup(customObj);
        }
        else
        {
          UnityEngine.Debug.LogWarning("StageDomain.DeployBackgroundEntity(): Unknown Prefab: " + customObj.PrefabName);
        }
      }
    }

    void ApplySingleGuardMode()
    {
      // The config value counts from 1, and the default 0 turns the mode off. For example,
      // SingleGuardMode=3 gives index 2 and keeps the guard at that position in the list, while 0
      // gives -1 and keeps all guards.
      int guardIndex = GameSystem.Config.GetInt("SingleGuardMode", 0) - 1;
      if (0 <= guardIndex) RemoveAllGuardsButOne(guardIndex);
    }

    /// <summary>
    /// Cleans up every guard whose position in the list differs from guardIndex. An index past the
    /// end of the list removes all guards.
    /// </summary>
    void RemoveAllGuardsButOne(int guardIndex)
    {
      var guards = EntitySystem.GetNewList<Guard>();
      for (int i = 0; i < guards.Count; i++)
      {
        if (i != guardIndex) guards[i].Cleanup();
      }
    }

    /// <summary>
    /// Generic create-and-setup used by SetupForMode. It returns the entity so the caller can
    /// adjust it afterwards, as with CameraController01.Active.
    /// </summary>
    T Setup<T>() where T : ResettableEntity, new()
    {
      var entity = new T();
      entity.Setup();
      return entity;
    }
  }
}
