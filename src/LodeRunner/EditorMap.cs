/*
 * Draws the stage editor's grid as pooled tk2d sprites under 2DRoot/MapBase: up to three tile
 * layers per cell, from tile data that entities store through SetTile, plus colour covers that
 * mark previews, overlapped entities and invalid entities. Occupancy, reservation and
 * entity-refresh messages only queue dirty cells in refreshPoints; the Moved, Installed and
 * CleaningUp handlers, run at late priority, redraw those cells and then the covers. Most handlers
 * do nothing until StageEditorDomain.Initialized draws the whole map and sets isReady, and
 * OnCleanup clears it again. The map starts locked after setup, and SetTile writes only while it
 * is unlocked.
 */
using System;
using System.Collections.Generic;
using Melvezo;
using UnityEngine;

namespace LodeRunner
{
	public class EditorMap : ResettableEntity<PointI>
	{
		//------------------------------------------------------------------------------
		//  Injected members
		//------------------------------------------------------------------------------

		[Injection]
		private EditorOccupancyMap occupancyMap;

		//------------------------------------------------------------------------------
		//  Messages
		//------------------------------------------------------------------------------

		public class SizeChanged : MessageBase
		{
			public PointI Size;
		}

		/// <summary>
		/// Dispatched only when RegisterInvalidEntity adds an entity it did not already hold; the
		/// one instance is reused with Entity overwritten on each dispatch.
		/// </summary>
		public class RegisteredInvalid : MessageBase
		{
			public EditorEntity Entity;
		}

		/// <summary>
		/// Dispatched only when UnregisterInvalidEntity actually removes an entity; reused like the
		/// registration message.
		/// </summary>
		public class UnregisteredInvalid : MessageBase
		{
			public EditorEntity Entity;
		}

		//------------------------------------------------------------------------------
		//  Properties
		//------------------------------------------------------------------------------

		public PointI Size { get; protected set; }

		public string Tileset { get; protected set; }
		
		public tk2dSpriteCollectionData TilesetCollection { get; protected set; }

		/// <summary>
		/// True after OnSetup; SetTile refuses edits while set, and Lock and Unlock toggle it.
		/// </summary>
		public bool IsLocked { get; protected set; }

		//------------------------------------------------------------------------------
		//  Member variables
		//------------------------------------------------------------------------------

		private Transform mapBaseTr;

		/// <summary>
		/// False until Initialized has drawn the whole map; while false the queueing, refresh and
		/// invalid-entity methods do nothing.
		/// </summary>
		private bool isReady = false;

		/// <summary>
		/// Sprites keyed by cell, then by layer; ClearTile empties a cell's inner dictionary but
		/// leaves its key in place.
		/// </summary>
		private Dictionary<PointI, int, tk2dSprite> tiles = new Dictionary<PointI, int, tk2dSprite>(PointIEqualityComparer.Default, null);

		private Dictionary<PointI, tk2dSprite> covers = new Dictionary<PointI, tk2dSprite>(PointIEqualityComparer.Default);

		/// <summary>
		/// Tile records keyed by entity and by cell relative to that entity's Pos, written by
		/// SetTile and read back in RefreshTile.
		/// </summary>
		private Dictionary<EditorEntity, PointI, EntityTile> entityTiles = new Dictionary<EditorEntity, PointI, EntityTile>(null, PointIEqualityComparer.Default);

		/// <summary>
		/// The uncovered, covered and preview lists are filled by RefreshTile and emptied at the
		/// end of each RefreshCovers; invalidEntities persists until unregistration, the entity's
		/// cleanup or OnCleanup.
		/// </summary>
		private List<EditorEntity> uncoveredEntities = new List<EditorEntity>();

		private List<EditorEntity> coveredEntities = new List<EditorEntity>();

		private List<EditorEntity> previewEntities = new List<EditorEntity>();

		private List<EditorEntity> invalidEntities = new List<EditorEntity>();

		/// <summary>
		/// Cells queued by the state-change handlers; AddIfNotExist holds each cell once until
		/// RefreshNow empties the list.
		/// </summary>
		private PointIList refreshPoints = new PointIList();

		private RegisteredInvalid registeredInvalidMsg = new RegisteredInvalid();

		private UnregisteredInvalid unregisteredInvalidMsg = new UnregisteredInvalid();

		/// <summary>
		/// Up to three tile rows and their flip flags for one cell of one entity; a null row means
		/// that layer is not drawn.
		/// </summary>
		private class EntityTile
		{
			public TileRow Layer1;

			public TileRow Layer2;

			public TileRow Layer3;

			public tk2dTileFlags Layer1Flags;

			public tk2dTileFlags Layer2Flags;

			public tk2dTileFlags Layer3Flags;
		}

		//------------------------------------------------------------------------------
		//  Override methods
		//------------------------------------------------------------------------------

		protected override bool OnSetup(PointI size)
		{
			// SetSize dispatches SizeChanged; the map then starts locked, so tiles are written
			// only after Unlock is called.
			SetSize(size);

			mapBaseTr = TransformEx.Find("2DRoot/MapBase") ?? TransformEx.Create("MapBase", "2DRoot");
			Tileset = "Tileset01EditorSprites";
			TilesetCollection = tk2dSystem.LoadResourceByName<tk2dSpriteCollectionData>(Tileset);
			IsLocked = true;

			return true;
		}

		protected override void OnCleanup()
		{
			// Clearing isReady first makes later messages no-ops until the next Initialized;
			// pooled sprites are despawned before their dictionaries are cleared.
			isReady = false;

			foreach (var kv0 in tiles.Raw)
			{
				foreach (var kv1 in kv0.Value)
					PrefabPool.Despawn(kv1.Value);
			}

			foreach (var kv in covers)
				PrefabPool.Despawn(kv.Value);

			tiles.Clear();
			covers.Clear();

			entityTiles.Clear();

			uncoveredEntities.Clear();
			coveredEntities.Clear();
			previewEntities.Clear();
			invalidEntities.Clear();

			refreshPoints.Clear();
		}

		//------------------------------------------------------------------------------
		//  Handlers
		//------------------------------------------------------------------------------

		[Handler]
		private void Handler(StageEditorDomain.Initialized msg)
		{
			// The whole map is drawn once here; only after this do the queueing and refresh
			// handlers start acting.
			RefreshAll();
			isReady = true;
		}

		[Handler]
		private void Handler(EditorOccupancyMap.ReservationStateChanged msg)
		{
			if (!isReady)
				return;

			foreach (var point in msg.Points)
				refreshPoints.AddIfNotExist(point);
		}

		[Handler]
		private void Handler(EditorOccupancyMap.OccupancyStateChanged msg)
		{
			if (!isReady)
				return;

			foreach (var point in msg.Points)
				refreshPoints.AddIfNotExist(point);
		}

		[Handler]
		private void Handler(EditorEntity.Refreshed msg)
		{
			if (!isReady)
				return;

			// An entity's own refresh queues every cell it reserves or occupies; a null result
			// means nothing is queued.
			var points = occupancyMap.GetReservedOrOccupiedPoints(msg.Entity);
			if (points == null)
				return;

			foreach (var point in points)
				refreshPoints.AddIfNotExist(point);
		}

		/// <summary>
		/// Runs at late priority, so cells queued by earlier handlers of the same message are part
		/// of this redraw.
		/// </summary>
		[Handler(HandlerPriority.Late)]
		private void Handler(EditorEntity.Moved msg)
		{
			if (isReady)
				RefreshNow();
		}

		[Handler(HandlerPriority.Late)]
		private void Handler(EditorEntity.Installed msg)
		{
			if (isReady)
				RefreshNow();
		}

		[Handler(HandlerPriority.Late)]
		private void Handler(EditorEntity.CleaningUp msg)
		{
			// The entity's tile records are dropped even before the map is ready, so none outlive
			// the entity.
			entityTiles.Raw.Remove(msg.Entity);

			if (!isReady)
				return;

			// Removed from the invalid list directly, without UnregisteredInvalid, before the
			// redraw.
			invalidEntities.Remove(msg.Entity);
			RefreshNow();
		}

		//------------------------------------------------------------------------------
		//  Methods
		//------------------------------------------------------------------------------

		public void SetSize(PointI size)
		{
			Size = size;
			new SizeChanged() { Size = size }.Dispatch();
		}

		public bool IsInside(PointI pos)
		{
			// Bounds are half-open: with Size (10, 8), valid cells are x 0 to 9 and y 0 to 7.
			return pos.x >= 0 && pos.y >= 0 && pos.x < Size.x && pos.y < Size.y;
		}
		
		/// <summary>
		/// pos is relative to the entity's Pos; the record for (e, pos) is created on first use,
		/// and a layer outside 1 to 3 throws ArgumentOutOfRangeException.
		/// </summary>
		public void SetTile(EditorEntity e, PointI pos, int layer, TileRow tile, tk2dTileFlags flag = tk2dTileFlags.None)
		{
			if (IsLocked)
			{
				Debug.LogWarning("Editing attempt detected while EditorMap is locked: You can edit the map only in the OnRead and OnMovePostprocess methods of EditorEntity.");
				return;
			}

			EntityTile entityTile;
			if (!entityTiles.TryGetValue(e, pos, out entityTile))
			{
				entityTile = new EntityTile();
				entityTiles.Add(e, pos, entityTile);
			}

			switch (layer)
			{
				case 1: entityTile.Layer1 = tile; entityTile.Layer1Flags = flag; break;
				case 2: entityTile.Layer2 = tile; entityTile.Layer2Flags = flag; break;
				case 3: entityTile.Layer3 = tile; entityTile.Layer3Flags = flag; break;
				default: throw new ArgumentOutOfRangeException();
			}
		}
		
		/// <summary>
		/// Returns false with a null tile and default flags when no record exists; with a record, a
		/// layer outside 1 to 3 throws, and an unset layer returns false.
		/// </summary>
		public bool GetTile(EditorEntity e, PointI pos, int layer, out TileRow tile, out tk2dTileFlags flag)
		{
			EntityTile entityTile;
			if (!entityTiles.TryGetValue(e, pos, out entityTile))
			{
				tile = null;
				flag = default(tk2dTileFlags);
				return false;
			}

			switch (layer)
			{
				case 1: tile = entityTile.Layer1; flag = entityTile.Layer1Flags; break;
				case 2: tile = entityTile.Layer2; flag = entityTile.Layer2Flags; break;
				case 3: tile = entityTile.Layer3; flag = entityTile.Layer3Flags; break;
				default: throw new ArgumentOutOfRangeException();
			}

			return tile != null;
		}
		
		/// <summary>
		/// The entity leaves the uncovered list even if it was already invalid; covers change only
		/// at the next RefreshCovers.
		/// </summary>
		public bool RegisterInvalidEntity(EditorEntity entity)
		{
			if (!isReady)
				return false;

			var result = invalidEntities.AddIfNotExist(entity);

			uncoveredEntities.Remove(entity);

			if (result)
			{
				registeredInvalidMsg.Entity = entity;
				registeredInvalidMsg.Dispatch();
			}

			return result;
		}
		
		/// <summary>
		/// In every ready call the entity goes back to the uncovered list, even if it was not
		/// invalid.
		/// </summary>
		public bool UnregisterInvalidEntity(EditorEntity entity)
		{
			if (!isReady)
				return false;

			var result = invalidEntities.Remove(entity);

			uncoveredEntities.AddIfNotExist(entity);

			if (result)
			{
				unregisteredInvalidMsg.Entity = entity;
				unregisteredInvalidMsg.Dispatch();
			}

			return result;
		}

		public bool IsInvalidEntity(EditorEntity entity)
		{
			return invalidEntities.Contains(entity);
		}
		
		/// <summary>
		/// Redraws every cell within Size, then the covers; unlike RefreshNow it neither reads nor
		/// empties refreshPoints.
		/// </summary>
		public void RefreshAll()
		{
			for (int x = 0; x < Size.x; ++x)
			{
				for (int y = 0; y < Size.y; ++y)
				{
					var point = new PointI(x, y);
					RefreshTile(point);
				}
			}

			RefreshCovers();
		}

		/// <summary>
		/// RefreshTile fills the category lists that RefreshCovers consumes, so the tiles must be
		/// redrawn before the covers.
		/// </summary>
		public void RefreshNow()
		{
			foreach (var point in refreshPoints)
				RefreshTile(point);

			RefreshCovers();

			refreshPoints.Clear();
		}

		/// <summary>
		/// A repeated Lock only warns and leaves the state as it is; Unlock below behaves the same
		/// way.
		/// </summary>
		public void Lock()
		{
			if (IsLocked)
			{
				Debug.LogWarning("EditorMap is already locked: This may be the wrong approach.");
				return;
			}

			IsLocked = true;
		}

		public void Unlock()
		{
			if (!IsLocked)
			{
				Debug.LogWarning("EditorMap is already unlocked: You may have missed a call to the Lock method.");
				return;
			}

			IsLocked = false;
		}

		private void RefreshTile(PointI point)
		{
			// An empty cell loses its tiles and cover and shows the background sprite on layer 1.
			if (occupancyMap.IsEmpty(point))
			{
				ClearTile(point);
				ClearCover(point);
				DrawTile(point, 1, "EditorBackground");
			}
			else
			{
				// Categorize the entities that occupy this point
				var reservedEntity = occupancyMap.GetEntityAt(point);
				// usingEntity is whose tiles get drawn: the reserved entity, or the occupying one
				// when IsEqual matches them. An installed entity is marked uncovered; a
				// reservation over a different occupant becomes a preview and marks the occupant
				// covered; a reservation over nothing is a preview.
				var usingEntity = reservedEntity;

				if (reservedEntity.IsInstalled)
				{
					uncoveredEntities.AddIfNotExist(reservedEntity);
				}
				else
				{
					var occupiedEntity = occupancyMap.GetOccupiedEntityAt(point);
					if (occupiedEntity != null)
					{
						if (occupiedEntity.IsEqual(reservedEntity))
						{
							usingEntity = occupiedEntity;
						}
						else
						{
							previewEntities.AddIfNotExist(reservedEntity);
							coveredEntities.AddIfNotExist(occupiedEntity);
						}
					}
					else
					{
						previewEntities.AddIfNotExist(reservedEntity);
					}
				}

				// Draw tiles
				ClearTile(point);
				ClearCover(point);

				TileRow tile;
				tk2dTileFlags flag;
				// Tile records are relative to the entity, so an entity at (4,2) drawn at cell
				// (5,3) reads its record at (1,1).
				var pointInTile = point - usingEntity.Pos;

				for (int l = 1; l <= 3; ++l)
				{
					if (GetTile(usingEntity, pointInTile, l, out tile, out flag))
						DrawTile(point, l, tile.TileName, flag);
				}
			}
		}

		/// <summary>
		/// Order matters: covered and invalid entities get the multiply cover and are struck from
		/// the uncovered list before uncovered covers are cleared, so their covers survive. Invalid
		/// entities are also struck from previews. Previews come last and replace any cover on a
		/// shared cell, since DrawCover clears first. The three per-refresh lists are then emptied,
		/// but invalidEntities is kept.
		/// </summary>
		private void RefreshCovers()
		{
			foreach (var entity in coveredEntities)
			{
				var points = occupancyMap.GetOccupiedPoints(entity);
				foreach (var point in points)
					DrawCover(point, new Color32(255, 117, 90, 255), true);
				uncoveredEntities.Remove(entity);
			}

			foreach (var entity in invalidEntities)
			{
				var points = occupancyMap.GetReservedOrOccupiedPoints(entity);
				if (points != null)
				{
					foreach (var point in points)
						DrawCover(point, new Color32(255, 117, 90, 255), true);
				}
				uncoveredEntities.Remove(entity);
				previewEntities.Remove(entity);
			}

			foreach (var entity in uncoveredEntities)
			{
				var points = occupancyMap.GetOccupiedPoints(entity);
				if (points != null)
				{
					foreach (var point in points)
						ClearCover(point);
				}
			}

			foreach (var entity in previewEntities)
			{
				var points = occupancyMap.GetReservedPoints(entity);
				foreach (var point in points)
					DrawCover(point, new Color32(49, 48, 58, 153), false);
			}

			uncoveredEntities.Clear();
			coveredEntities.Clear();
			previewEntities.Clear();
		}

		/// <summary>
		/// Clearing first means SpawnCover normally builds a fresh cover; covers sit at depth layer
		/// 5, past tile layers 1 to 3.
		/// </summary>
		private void DrawCover(PointI point, Color color, bool multiply)
		{
			ClearCover(point);

			var sprite = SpawnCover(point, multiply);
			sprite.color = color;
			SetSpritePos(sprite, point, 5);
		}

		private tk2dSprite SpawnCover(PointI point, bool multiply)
		{
			if (covers.ContainsKey(point))
			{
				Debug.LogWarning("Another cover already exists. Reuse the cover.");
				return covers[point];
			}

			// multiply selects the MultiplyTileCover prefab; the object is named by cell, e.g.
			// Cover03x07 for (3,7).
			var coverGo = PrefabPool.Spawn(multiply ? "MultiplyTileCover" : "TileCover", mapBaseTr, string.Format("Cover{0:D2}x{1:D2}", point.x, point.y));
			var cover = coverGo.GetComponent<tk2dSprite>();
			cover.SetActive(true);

			covers.Add(point, cover);
			return cover;
		}

		private void ClearCover(PointI point)
		{
			if (!covers.ContainsKey(point))
				return;

			PrefabPool.Despawn(covers[point]);
			covers.Remove(point);
		}

		private void DrawTile(PointI point, int layer, string tileName, tk2dTileFlags flag = tk2dTileFlags.None)
		{
			var sprite = SpawnTile(point, layer);
			sprite.SetSprite(TilesetCollection, tileName);
			sprite.color = Color.white;
			sprite.FlipX = (flag & tk2dTileFlags.FlipX) != tk2dTileFlags.None;
			sprite.FlipY = (flag & tk2dTileFlags.FlipY) != tk2dTileFlags.None;
			SetSpritePos(sprite, point, layer);
		}

		private tk2dSprite SpawnTile(PointI point, int layer)
		{
			// An existing sprite for the cell and layer is reused, so redrawing a cell does not
			// spawn duplicates.
			if (tiles.Contains(point, layer))
				return tiles.Raw[point][layer];

			// Named by cell and layer, e.g. Tile03x07(2) for layer 2 at (3,7).
			var tileGo = PrefabPool.Spawn("TileUnit", mapBaseTr, string.Format("Tile{0:D2}x{1:D2}({2})", point.x, point.y, layer));
			tileGo.SetLayer("2D");
			var tileSprite = tileGo.GetComponent<tk2dSprite>();
			tileSprite.SetActive(true);
			tileSprite.SetOrderFromZ(-10); // Locates it at the backmost.

			tiles.Add(point, layer, tileSprite);
			return tileSprite;
		}

		private void ClearTile(PointI point)
		{
			// Despawns every layer of the cell; the cell's emptied inner dictionary stays in
			// tiles.
			if (!tiles.Raw.ContainsKey(point))
				return;

			var dict = tiles.Raw[point];
			if (dict == null || dict.Count == 0)
				return;

			foreach (var kv in dict)
				PrefabPool.Despawn(kv.Value);

			dict.Clear();
		}

		private void ClearTile(PointI point, int layer)
		{
			// Removes one layer's sprite and leaves the cell's other layers in place.
			if (!tiles.Raw.ContainsKey(point))
				return;

			var dict = tiles.Raw[point];
			if (dict == null || dict.Count == 0)
				return;

			if (dict.ContainsKey(layer))
			{
				PrefabPool.Despawn(dict[layer]);
				dict.Remove(layer);
			}
		}

		private void SetSpritePos(tk2dSprite sprite, PointI point, int layer)
		{
			// An offset from the untrimmed bounds' extents and center is added to the cell's
			// position from Coordinates.TileToWorld, and the depth is the negated layer, e.g. -2
			// for layer 2 and -5 for covers.
			var bounds = sprite.GetUntrimmedBounds();
			var pivotOffset = bounds.extents.OverrideY(-bounds.extents.y) - bounds.center;
			sprite.transform.localPosition = Coordinates.TileToWorld(point.x, point.y, layer * -1.0f) + pivotOffset;
			sprite.SetOrderFromZ(-10); // Locates it at the backmost.
		}
	}
}
