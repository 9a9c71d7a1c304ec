/*
 * Runs the interactive stage editor: it holds the tile chosen from the palette and a floating
 * preview entity built from it, and commits, erases or shifts entities against the occupancy map.
 * Entity lifecycle messages keep the occupancy map in step. Visual and sound effects play only
 * after the domain's Initialized message has set IsReady. Changes that arrive during a commit are
 * queued in two reservation lists and applied by ProcessReserved. OnSetup must run before any
 * count query, because creatorLevel supplies the per-type limits.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Melvezo;
using DarkTonic.MasterAudio;
using LodeRunner.Common;
using LodeRunner.Model;

namespace LodeRunner
{
  public class StageEditor : Melvezo.ResettableEntity
  {
    public class Started : MessageBase { }


    [Injection] EditorMap             map;
    [Injection] EditorOccupancyMap    occupancyMap;
    [Injection] MapCamera             mapCamera;
    [Injection] EditorFocus           editorFocus;


    /// <summary>
    /// Per-type placement limits, loaded in OnSetup and read only by GetMaxEntityCount.
    /// </summary>
    protected CreatorLevelRow   creatorLevel;


    /// <summary>
    /// Becomes true in the Initialized handler; until then installs and cleanups update occupancy
    /// silently, so entities deployed while the map loads get no effects or sounds.
    /// </summary>
    public bool IsReady;
    public TileRow SelectedTile { get; protected set; }
    /// <summary>
    /// The preview entity that follows the cursor; right after initialization it can instead be an
    /// already installed EditorRunnerStart.
    /// </summary>
    public EditorEntity Entity { get; protected set; }


    /// <summary>
    /// Loads the limits for the current creator level and starts with no tile selected; the first
    /// preview is built later by the Initialized handler.
    /// </summary>
    protected override bool OnSetup()
    {
      creatorLevel = DB.GetCreatorLevel(Storage.CreatorLevel);

      SetSelectedBlockType(null);
      return (true);
    }

    protected override void OnCleanup()
    {
      if (Entity != null)
        Entity.Cleanup();

      installReserved.Clear();
      cleanupReserved.Clear();
    }

    public override void Update()
    {
      editorFocus.Update();
    }

    /// <summary>
    /// Late priority lets other Initialized handlers run first. Passing false means the existing
    /// runner start is only used for its centre and is not cleaned up before the new preview
    /// replaces it.
    /// </summary>
    [Handler(HandlerPriority.Late)]
    void Handler(StageEditorDomain.Initialized msg)
    {
      Entity = EntitySystem.GetInstance<EditorRunnerStart>();

      RefreshSelectedEntity(false);
      IsReady = true;

      new Started().Dispatch();
    }

    [Handler]
    void Handler(EditorEntity.Installed msg)
    {
      // Occupancy is recorded even before IsReady, so entities deployed during load are placed on
      // the occupancy map.
      occupancyMap.Occupy(msg.Entity);

      if (!IsReady)
        return;

      // Plays one install effect per occupied cell, so a 2x1 entity gets two, each at the bottom
      // offset of its tile.
      var points = occupancyMap.GetOccupiedPoints(msg.Entity);
      foreach (var point in points)
        PlaygroundEx.Play("FX_Editor_TileInstall", Coordinates.MapToWorld(point.ToVector2() + Coordinates.TILE_BOTTOM_OFFSET));

      var sndName = msg.Entity.GetInstallSound();
      if (!String.IsNullOrEmpty(sndName))
        MasterAudio.PlaySound3DAtVector3(sndName, mapCamera.Pos);
    }

    [Handler]
    void Handler(EditorEntity.Uninstalled msg)
    {
      var entity = msg.Entity;
      // The points are read before Unoccupy clears them, then kept as a reservation for the same
      // entity.
      var points = occupancyMap.GetOccupiedPoints(entity);
      occupancyMap.Unoccupy(entity);

      occupancyMap.Reserve(entity, points);
    }

    [Handler]
    void Handler(EditorEntity.CleaningUp msg)
    {
      var entity = msg.Entity;
      // An entity holding a reservation only has that reservation cancelled; it plays no remove
      // effect and needs no Unoccupy.
      if (occupancyMap.GetReservedPoints(entity) != null)
      {
        occupancyMap.Cancel(entity);
        return;
      }

      var points = occupancyMap.GetOccupiedPoints(entity);
      if (points != null)
      {
        if (IsReady)
        {
          foreach (var point in points)
            PlaygroundEx.Play("FX_Editor_TileRemove", Coordinates.MapToWorld(point.ToVector2() + Coordinates.TILE_BOTTOM_OFFSET));
        }

        occupancyMap.Unoccupy(msg.Entity);
      }
    }

    public void SetSelectedBlockType(TileRow tile)
    {
      SelectedTile = tile;
    }

    /// <summary>
    /// Maps each placeable block type to its editor entity; any other type logs an error and yields
    /// null, which callers must check.
    /// </summary>
    public EditorEntity CreateEntity(BlockType blockType)
    {
      switch (blockType)
      {
        case BlockType.Brick:           return (new EditorBrick());
        case BlockType.Solid:           return (new EditorSolid());
        case BlockType.Ladder:          return (new EditorLadder());
        case BlockType.Bar:             return (new EditorBar());
        case BlockType.Gold:            return (new EditorGold());
        case BlockType.SpeedBuff:       return (new EditorSpeedBuff());
        case BlockType.LRDoor:          return (new EditorLRDoor());
        case BlockType.LRDoorSwitch:    return (new EditorLRDoorSwitch());
        case BlockType.UDDoor:          return (new EditorUDDoor());
        case BlockType.UDDoorSwitch:    return (new EditorUDDoorSwitch());
        case BlockType.BigGoldSwitch:   return (new EditorBigGoldSwitch());
        case BlockType.Swapper:         return (new EditorSwapper());
        case BlockType.PortalIn:        return (new EditorPortalIn());
        case BlockType.PortalOut:       return (new EditorPortalOut());
        case BlockType.RunnerStart:     return (new EditorRunnerStart());
        case BlockType.GuardStart:      return (new EditorGuardStart());
        case BlockType.Exit:            return (new EditorExit());
      }

      UnityEngine.Debug.LogError("Unknown block type. " + blockType);
      return (null);
    }

    /// <summary>
    /// If an equal entity already sits at the preview's position, that one is installed and no new
    /// preview is made. Otherwise the preview is committed when installable, the queues are
    /// flushed, and a new preview for the same tile is built at the same centre; false keeps the
    /// just-installed entity from being cleaned up.
    /// </summary>
    public void Install()
    {
      if (Entity == null)
        return;

      var entity = occupancyMap.GetOccupiedEntityAt(Entity.Pos);
      if (entity != null && entity.IsEqual(Entity))
      {
        entity.Install();
        return;
      }

      if (Entity != null)
      {
        if (!Entity.IsInstallable())
          return;

        Entity.Install();
      }

      ProcessReserved();
      RefreshSelectedEntity(false);
    }

    public void Erase()
    {
      if (Entity == null)
        return;

      // Visits every cell of the preview's footprint and cleans up whatever occupies it, so the
      // preview erases an area as large as itself.
      for (var x = 0; x < Entity.Size.x; x++)
      {
        for (var y = 0; y < Entity.Size.y; y++)
        {
          var point = Entity.Pos + new PointI(x, y);
          var entity = occupancyMap.GetOccupiedEntityAt(point);
          if (entity != null)
            entity.Cleanup();
        }
      }

      ProcessReserved();
    }

    /// <summary>
    /// Dispatch is paused around the bulk cleanup, and the whole map is refreshed once afterwards.
    /// </summary>
    public void EraseAll()
    {
      occupancyMap.PauseDispatch();

      var entities = EntitySystem.GetList<EditorEntity>();
      // Walks from the end, which keeps the remaining indices valid if Cleanup removes the entity
      // from this list.
      for (var i = entities.Count - 1; i >= 0; i--)
        entities[i].Cleanup();

      occupancyMap.ResumeDispatch();

      map.RefreshAll();
    }

    public void RefreshSelectedEntity()
    {
      RefreshSelectedEntity(true);
    }

    /// <summary>
    /// All-or-nothing check: a single entity that cannot move by delta blocks the whole shift.
    /// </summary>
    public bool IsStageShiftable(Melvezo.PointI delta)
    {
      var entities = EntitySystem.GetList<EditorEntity>();
      foreach (var entity in entities)
      {
        if (!entity.IsAbleToMove(entity.Pos + delta))
          return (false);
      }

      return (true);
    }

    /// <summary>
    /// Every entity is checked before any is moved, so a refused shift leaves the stage unchanged.
    /// Each entity's occupancy moves before the entity itself.
    /// </summary>
    public bool StageShift(Melvezo.PointI delta)
    {
      if (!IsStageShiftable(delta))
        return (false);

      occupancyMap.PauseDispatch();

      var entities = EntitySystem.GetList<EditorEntity>();
      foreach (var entity in entities)
      {
        occupancyMap.Shift(entity, delta);
        entity.Shift(delta);
      }

      occupancyMap.ResumeDispatch();

      map.RefreshAll();

      return (true);
    }
    
    /// <summary>
    /// True as soon as one entity of type T is both initialized and installed; a null list counts
    /// as none.
    /// </summary>
    public bool IsInstalled<T>() where T : EditorEntity
    {
      var list = EntitySystem.GetList<T>();
      if (list == null)
        return (false);

      foreach (var entity in list)
      {
        if (!entity.IsInitialized)
          continue;
        if (!entity.IsInstalled)
          continue;

        return (true);
      }

      return (false);
    }

    public void InstallReserve(EditorEntity entity)
    {
      installReserved.AddIfNotExist(entity);
    }

    public void CleanupReserve(EditorEntity entity)
    {
      cleanupReserved.AddIfNotExist(entity);
    }

		/// <summary>
		/// In stock means the installed count is below the limit, e.g. 1 installed RunnerStart
		/// against its fixed limit of 1 gives false. Types missing from either switch log an error
		/// and give 0, so they are never in stock.
		/// </summary>
		public bool IsInStock(BlockType blockType, string playAttr = null)
		{
      var installed = GetInstalledEntityCount(blockType, playAttr);
      var max = GetMaxEntityCount(blockType, playAttr);
			return (installed < max);
		}

		public int GetInstalledEntityCount(BlockType blockType, string playAttr = null)
		{
      switch (blockType)
      {
        case BlockType.Brick: 			      return (GetInstalledEntityCount<EditorBrick>());
        case BlockType.Solid: 			      return (GetInstalledEntityCount<EditorSolid>());
        case BlockType.Ladder:                return (GetInstalledEntityCount<EditorLadder>());
        case BlockType.Bar:					        return (GetInstalledEntityCount<EditorBar>());
        case BlockType.Exit:					        return (GetInstalledEntityCount<EditorExit>());
        case BlockType.PortalIn:			        return (GetInstalledEntityCount<EditorPortalIn>());
        case BlockType.PortalOut: 		        return (GetInstalledEntityCount<EditorPortalOut>());
        case BlockType.UDDoor:					      return (GetInstalledEntityCount<EditorUDDoor>());
        case BlockType.UDDoorSwitch:          return (GetInstalledEntityCount<EditorUDDoorSwitch>());
        case BlockType.LRDoor:                return (GetInstalledEntityCount<EditorLRDoor>());
        case BlockType.LRDoorSwitch:          return (GetInstalledEntityCount<EditorLRDoorSwitch>());
        case BlockType.Gold:                  return (GetInstalledEntityCount<EditorGold>());
        case BlockType.GuardStart:            return (GetInstalledEntityCount<EditorGuardStart>(playAttr));
        case BlockType.RunnerStart:           return (GetInstalledEntityCount<EditorRunnerStart>());
        default:
          UnityEngine.Debug.LogError("GetInstalledEntityCount - UnKnown tile: " + blockType);
          return (0);
      }
		}

    /// <summary>
    /// Counts only entities that are initialized and installed. playAttr filters EditorGuardStart
    /// entities alone; other types ignore it, and null counts every guard start.
    /// </summary>
    public int GetInstalledEntityCount<T>(string playAttr = null) where T : EditorEntity
    {
      var list = EntitySystem.GetList<T>();
      if (list == null)
        return (0);

      var count = 0;
      foreach (var entity in list)
      {
        if (!entity.IsInitialized)
          continue;
        if (!entity.IsInstalled)
          continue;

        if (playAttr != null)
        {
          var guardStart = entity as EditorGuardStart;
          if (guardStart != null)
          {
            if (guardStart.Tile.PlayAttr != playAttr)
              continue;
          }
        }

        count++;
      }

      return (count);
    }

    public int GetMaxEntityCount(BlockType blockType, string playAttr = null)
    {
			switch (blockType)
			{
        case BlockType.Brick:			      return (creatorLevel.Brick);
        case BlockType.Solid:				      return (creatorLevel.Solid);
        case BlockType.Ladder:			      return (creatorLevel.Ladder);
        case BlockType.Bar:					      return (creatorLevel.Bar);
        case BlockType.Exit:					    return (creatorLevel.Exit);
        case BlockType.PortalIn:			    return (creatorLevel.PortalIn);
        case BlockType.PortalOut:		      return (creatorLevel.PortalOut);
        case BlockType.UDDoor:				    return (creatorLevel.UDDoor);
        case BlockType.UDDoorSwitch:      return (creatorLevel.UDDoorSwitch);
        case BlockType.LRDoor:            return (creatorLevel.LRDoor);
        case BlockType.LRDoorSwitch:      return (creatorLevel.LRDoorSwitch);
        case BlockType.Gold:              return (creatorLevel.Gold);
				// Guard limits depend on playAttr. An unlisted or null value breaks out to the
				// error log and returns 0.
				case BlockType.GuardStart:
				{
					switch (playAttr)
					{
						case "DullHead":		    return (creatorLevel.Guard1);
						case "Dog":				      return (creatorLevel.Guard2);
						case "Chaser":			    return (creatorLevel.Guard3);
						case "Cat":				      return (creatorLevel.Guard4);
						case "TrapPass":		    return (creatorLevel.Guard5);
						case "TrapJumper":	    return (creatorLevel.Guard6);
					}
				} break;
        case BlockType.RunnerStart:		  return (1);
      }

			UnityEngine.Debug.LogError("GetMaxEntityCount - UnKnown tile: " + blockType);
			return (0);
		}

		#region Privates
		/// <summary>
		/// Keeps the preview's centre, or uses the camera position clamped to the map if there is
		/// none. When cleanup is true it discards the old preview and flushes the queues, then
		/// builds a new preview for SelectedTile. For example, centre (10.5, 7.5) with a 2x1 entity
		/// gives offset (9.5, 7.0). This is rounded to a tile, then clamped on a 40x30 map to x in
		/// 0..38 and y in 0..29 so the entity stays inside.
		/// </summary>
		void RefreshSelectedEntity(bool cleanup)
    {
      UnityEngine.Vector2 center = Entity != null ? Entity.Center : mapCamera.MapPos;
      if (Entity == null)
      {
        center.x = Mathf.Clamp(center.x, 0f, map.Size.x);
        center.y = Mathf.Clamp(center.y, 0f, map.Size.y);
      }

      if (cleanup && Entity != null)
      {
        Entity.Cleanup();
        ProcessReserved();
      }

      // Cleared before the null-tile check, so with no selected tile the editor has no preview.
      Entity = null;

      if (SelectedTile == null)
        return;

      Entity = CreateEntity(SelectedTile.Block);
      if (Entity == null || !Entity.Setup(SelectedTile))
      {
        UnityEngine.Debug.LogError("Entity setup failed.");
        return;
      }

      var offset = center - (Entity.Size.ToVector2() / 2f);
      var tile = Coordinates.ToTile_Round(offset);
      tile.x = Mathf.Clamp(tile.x, 0, map.Size.x - Entity.Size.x);
      tile.y = Mathf.Clamp(tile.y, 0, map.Size.y - Entity.Size.y);

      if (!Entity.IsAbleToMove(tile) || !Entity.Move(tile))
        UnityEngine.Debug.LogError("Entity deployment failed.");
    }

    /// <summary>
    /// Cleanups run before installs, so queued installs are checked after the queued removals are
    /// gone. Uninitialized entities are skipped, uninstallable ones are dropped, and both lists are
    /// emptied afterwards.
    /// </summary>
    void ProcessReserved()
    {
      foreach (var entity in cleanupReserved)
      {
        if (entity.IsInitialized)
          entity.Cleanup();
      }

      cleanupReserved.Clear();

      foreach (var entity in installReserved)
      {
        if (entity.IsInstallable())
          entity.Install();
      }

      installReserved.Clear();
    }

    /// <summary>
    /// Filled through InstallReserve and CleanupReserve, which ignore duplicates, and emptied only
    /// by ProcessReserved or OnCleanup.
    /// </summary>
    List<EditorEntity> installReserved = new List<EditorEntity>();
    List<EditorEntity> cleanupReserved = new List<EditorEntity>();
    #endregion
  }
}
