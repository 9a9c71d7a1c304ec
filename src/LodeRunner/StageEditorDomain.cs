/*
 * Builds the editor's subsystems and loads a map from a user slot or a stage, falling back to an
 * empty 40x30 map when none is found. After deploying the map's entities it picks a starting tile
 * and dispatches Initialized, which lets StageEditor build its preview. Save turns the installed
 * entities into MapData and writes them to the last edited user slot. Cleanup announces CleaningUp
 * and then removes every editor entity.
 */
using System;
using UnityEngine;
using Melvezo;
using LodeRunner.Model;

namespace LodeRunner
{
  public class StageEditorDomain : Melvezo.Domain
  {
    public class Initialized : MessageBase
    {
      public StageEditorDomain Domain;
    }

    public class CleaningUp : MessageBase { }


    [DomainSetup] public EditorOccupancyMap   OccupancyMap = new EditorOccupancyMap();
    [DomainSetup] public EditorMap            Map = new EditorMap();
    [DomainSetup] public EditorCamera         Camera = new EditorCamera();
    [DomainSetup] public EditorFocus          Focus = new EditorFocus();
    [Pulser]
    [DomainSetup] public StageEditor          Editor = new StageEditor();


    public void SetupFromSlot(int slotNumber)
    {
      // slot 이 잘못 설정되어도 신규 맵으로 초기화될 뿐 어떠한 경우에도 에러가 발생하지는 않습니다.
      var mapData = GetMapDataFromUserSlot(slotNumber);
      Setup(mapData);
    }

    public void SetupFromStage(int stageOrder)
    {
      var mapData = GetMapDataFromStage(stageOrder);
      Setup(mapData);
    }

    /// <summary>
    /// Subsystems are set up in a fixed order, with the occupancy map first, before entities are
    /// deployed into it. Initialized is dispatched inside BeginSetup/EndSetup, after deployment and
    /// tile selection.
    /// </summary>
    public void Setup(MapData mapData)
    {
      BeginSetup();

      OccupancyMap.Setup();
      Map.Setup(mapData != null ? mapData.Size : new PointI(40, 30));
      Camera.Setup();
      Focus.Setup();
      Editor.Setup();

      if (mapData != null)
        DeployEditorEntities(mapData);

      // A map that already has a runner start begins with the runner start tile selected;
      // otherwise it begins with the tileset's default brick.
      var runnerStart = EntitySystem.GetInstance<EditorRunnerStart>();
      if (runnerStart != null)
      {
        var tile = DB.FindTile(Map.Tileset, BlockType.RunnerStart);
        Editor.SetSelectedBlockType(tile);
      }
      else
      {
        var tile = DB.FindTileByEditorAttr(Map.Tileset, "DefaultBrick");
        Editor.SetSelectedBlockType(tile);
      }

      new Initialized() { Domain = this }.Dispatch();

      EndSetup();
    }

    /// <summary>
    /// CleaningUp is sent before any entity is removed, and dispatch from the occupancy map is
    /// paused for the bulk cleanup that follows.
    /// </summary>
    protected override void OnCleanup()
    {
      new CleaningUp().Dispatch();

      OccupancyMap.PauseDispatch();
      EntitySystem.Cleanup<EditorEntity>();
    }

    public void Save()
    {
			// Clearing the selection and refreshing discards the preview, so it is not written out
			// as a placed entity.
			Editor.SetSelectedBlockType(null);
			Editor.RefreshSelectedEntity();

      var userSlotNumber = AppStateModule.GetLastEditSlotNumber();

      MapData mapData = null;
      var entities = EntitySystem.GetList<EditorEntity>();
      // With no entities, the slot is saved with zero width and height and empty data instead of a
      // map.
      if (entities.Count > 0)
      {
        mapData = new MapData();
        mapData.SetupForWrite("UserStage_" + userSlotNumber, Map.Size, Map.TilesetCollection);
        foreach (var entity in entities)
          entity.Write(mapData);

        mapData.Parse(false);
      }
      else
      {
        Debug.Log("Removes the map because no entity exists.");
      }

      var userMapStorageModule = GameSystem.FindModule<UserMapStorageModule>();
      // Reuses the stored entry when there is one, so its other fields are kept. The title is
      // "Slot_" plus the slot number and a 14-digit local timestamp.
      var userMap = userMapStorageModule.LoadFrom(userSlotNumber);
      if (userMap == null)
      {
        userMap = new Common.UserMap();
      }

      userMap.Author = Storage.UserName;
      userMap.Title = string.Format("Slot_{0}_{1:yyyyMMddHHmmss}", userSlotNumber, DateTime.Now);
      userMap.Width = mapData != null ? mapData.Size.x : 0;
      userMap.Height = mapData != null ? mapData.Size.y : 0;
      userMap.Data = mapData != null ? MapDataUtility.ToString(mapData) : string.Empty;
      userMap.IsClearable = false;
      userMap.IsUploaded = false;

      userMapStorageModule.SaveTo(userSlotNumber, userMap);

      // SelectedTile is still null at this point, so this refresh leaves the editor without a
      // preview.
      Editor.RefreshSelectedEntity();
    }

    MapData GetMapDataFromUserSlot(int slotNumber)
    {
      var userMapStorageModule = GameSystem.FindModule<UserMapStorageModule>();
      if (userMapStorageModule == null)
        return (null);

      var userMap = userMapStorageModule.LoadFrom(slotNumber);
      if (userMap == null)
        return null;

      // A null result anywhere in this method makes Setup start a new default-size map.
      return (MapDataUtility.Parse(userMap.Data));
    }

    MapData GetMapDataFromStage(int stageOrder)
    {
      var stage = DB.FindStage(stageOrder);
      // Missing or empty map text logs an error and returns null, which also leads to a new empty
      // map.
      var mapText = ResourcesEx.LoadTextResource(stage.TileMap);
      if (mapText.IsNullOrEmpty())
      {
        Debug.LogError($" Can't find the TileMap file:{stage.TileMap}");
        return null;
      }

      return MapDataUtility.Parse(mapText);
    }

    /// <summary>
    /// Scans the map column by column and skips cells that an earlier entity already occupies, so
    /// each multi-cell entity is deployed only once. Dispatch is paused for the whole scan.
    /// </summary>
    void DeployEditorEntities(MapData mapData)
    {
      OccupancyMap.PauseDispatch();

      for (int x = 0; x < mapData.Size.x; x++)
      {
        for (int y = 0; y < mapData.Size.y; y++)
        {
          var pos = new PointI(x, y);
          if (OccupancyMap.GetOccupiedEntityAt(pos) != null)
            continue;

          DeployEditorEntity(mapData, pos);
        }
      }

      OccupancyMap.ResumeDispatch();
    }

    void DeployEditorEntity(MapData mapData, PointI pos)
    {
      // A special layer-2 block at this cell overrides the plain block type there, and Space cells
      // get no entity.
      var deployInfo = mapData.SpecialL2Blocks[pos];
      var blockType = deployInfo == null ? mapData.Blocks[pos] : deployInfo.Block;
      if (blockType == BlockType.Space)
        return;

      var entity = Editor.CreateEntity(blockType);
      if (entity != null)
      {
        // An entity that fails setup from the map is cleaned up instead of being installed.
        if (!entity.SetupFromMap(mapData, pos))
        {
          Debug.LogError("Entity deploy failed. " + blockType + " " + pos);
          entity.Cleanup();
        }
        else
          entity.Install();
      }
    }
  }
}
