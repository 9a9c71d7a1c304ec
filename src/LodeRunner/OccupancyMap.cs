/*
 * Tracks which entities stand on which tile of the injected TileMap and answers the tile questions
 * that movement, digging, respawning and path finding depend on. A per-tile entity list and an
 * entity-to-tile dictionary are kept in step by Occupy and Unoccupy, so an entity registered
 * through them sits in exactly one cell list. Most queries combine the block type at a tile, the
 * block beneath it (rows grow downward, NextBottom is y + 1) and the entities present there.
 * OnSetup must size the grid from the map before any Occupy or lookup, and OnCleanup empties both
 * structures.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using Melvezo;

namespace LodeRunner
{

public class OccupancyMap : ResettableEntity
{
	[Injection]
	TileMap map;

	[Injection]
	Moderator moderator;

	/// <summary>
	/// One entity list per tile, sized to the map's blocks so the same PointI indexes both;
	/// entityToPos is its reverse index and must never disagree with it.
	/// </summary>
	List2D<List<EntityBase>> occupancy = new List2D<List<EntityBase>>();
	Dictionary<EntityBase, PointI> entityToPos = new Dictionary<EntityBase, PointI>();
	/// <summary>
	/// Scratch buffers reused across calls and cleared at the start of each search, so their
	/// contents only mean something during the call that filled them.
	/// </summary>
	List<int> rebornPosSearches = new List<int>();
	PointIList revivePosSearches = new PointIList();
	PointIList floorPosSearches = new PointIList();

	public OccupancyMap()
	{
	}

	protected override bool OnSetup()
	{
		occupancy.SetSize(map.Blocks.Width, map.Blocks.Height);
		occupancy.FillNew();
		return true;
	}

	protected override void OnCleanup()
	{
		// Lists are emptied before the grid is shrunk to 0x0, and the dictionary is cleared with
		// them so no stale tile survives a reset.
		for (int i = 0; i < occupancy.Count; ++i)
			occupancy[i].Clear();

		occupancy.SetSize(0, 0);
		entityToPos.Clear();
	}

	public void Occupy(EntityBase e, Vector2 pos)
	{
		// Rounds the continuous position to its nearest tile before registering it.
		Occupy(e, Coordinates.ToTile_Round(pos));
	}

	public void Occupy(EntityBase e, PointI pos)
	{
		// First registration: record the tile and add to that cell only.
		if (!entityToPos.ContainsKey(e))
		{
			entityToPos[e] = pos;
			occupancy[pos].Add(e);
			return;
		}

		PointI old = entityToPos[e];
		// Staying on the same tile changes nothing, so the cell list keeps a single entry.
		if (old == pos)
			return;

		entityToPos[e] = pos;
		// Removing from the old cell before adding to the new one keeps the entity in exactly one
		// list.
		occupancy[old].Remove(e);
		occupancy[pos].Add(e);
	}

	public void Unoccupy(EntityBase e)
	{
		// Unknown entities are ignored, so a double Unoccupy is harmless.
		if (!entityToPos.ContainsKey(e))
			return;

		PointI old = entityToPos[e];
		entityToPos.Remove(e);
		occupancy[old].Remove(e);
	}

	/// <summary>
	/// Scans rows from y = 0 downward and, in the first row holding any empty Space tile with no
	/// guard or runner, returns a random such column; throws if no row qualifies.
	/// </summary>
	public PointI FindRebornPosition_Old()
	{
		for (int y = 0; y < map.Blocks.Height; ++y)
		{
			rebornPosSearches.Clear();
			// Leaves two columns of margin at each side; for width 28 the scan covers x = 2..25.
			for (int x = 2; x < map.Blocks.Width - 2; ++x)
			{
				PointI pos = new PointI(x, y);
				if (map.Blocks[pos] == BlockType.Space && !IsThere<Guard>(pos) && !IsThere<Runner>(pos))
				{
					rebornPosSearches.Add(x);
				}
			}

			if (rebornPosSearches.Count > 0)
			{
				// Integer Random.Range excludes its maximum, so pick runs 0..Count-1.
				int pick = UnityEngine.Random.Range(0, rebornPosSearches.Count);
				return new PointI(rebornPosSearches[pick], y);
			}
		}
		throw new Exception("Unreachable");
	}

	/// <summary>
	/// Gathers every revivable tile at taxi distance 5 or more from the runner's destination tile,
	/// over rows 0..Height-2 and columns 3..Width-4, and returns one via Range(); with none it
	/// warns and falls back to the older row scan.
	/// </summary>
	public PointI FindRevivePosition()
	{
		revivePosSearches.Clear();

		Runner runner = EntitySystem.GetInstance<Runner>();
		PointI pos = runner.DestPos;

		for (int y = 0; y < map.Blocks.Height - 1; ++y)
		{
			for (int x = 3; x < map.Blocks.Width - 3; ++x)
			{
				PointI curPos = new PointI(x, y);
				// With the runner heading to (10,5), tile (12,7) is 4 away and skipped, while
				// (13,7) is 5 away and kept.
				if (curPos.TaxiDistance(pos) < 5)
					continue;

				if (!IsRevivable(curPos))
					continue;

				revivePosSearches.Add(curPos);
			}
		}

		if (revivePosSearches.Count > 0)
			return revivePosSearches.Range();

		Debug.LogWarning("OccupancyMap.FindRevivePosition(): No proper position");
		return FindRebornPosition_Old();
	}

	public bool FindRevivePosition(PointIList pos, out PointI revivePos)
	{
		revivePosSearches.Clear();

		for (int i = 0; i < pos.Count; ++i)
		{
			PointI curPos = pos[i];
			// These bounds match the other overload's loops: y in 0..Height-2, x in 3..Width-4.
			if (curPos.y < 0 || curPos.y > map.Blocks.Height - 2)
				continue;

			if (curPos.x < 3 || curPos.x > map.Blocks.Width - 3 - 1)
				continue;

			if (!IsRevivable(curPos))
				continue;

			revivePosSearches.Add(curPos);
		}

		if (revivePosSearches.Count > 0)
		{
			revivePos = revivePosSearches.Range();
			return true;
		}

		// With no candidate the out value is Zero and the result false; callers must test the
		// return value.
		revivePos = PointI.Zero;
		return false;
	}

	/// <summary>
	/// Flood-fills sideways from pos, collecting the connected row of passable tiles that are
	/// standable or holes; a tile failing either test is not added and stops growth in that
	/// direction.
	/// </summary>
	public void GetFloorPoints(PointIList points, PointI pos)
	{
		if (points == null)
			return;

		points.Clear();

		// The bottom row yields an empty list.
		if (pos.y == map.Data.Size.y - 1)
			return;

		floorPosSearches.Clear();
		floorPosSearches.Add(pos);
		// The list grows while it is iterated; AddIfNotExist keeps each tile from being queued
		// twice, so the loop ends once no new neighbour is added.
		for (int i = 0; i < floorPosSearches.Count; ++i)
		{
			var cur = floorPosSearches[i];
			if (!IsPassable(cur))
				continue;

			if (!IsStandable(cur) && !map.IsHole(cur))
				continue;

			points.Add(cur);
			floorPosSearches.AddIfNotExist(cur.NextLeft);
			floorPosSearches.AddIfNotExist(cur.NextRight);
		}
	}

	public bool IsThere<T>(PointIList pos) where T : class
	{
		for (int i = 0; i < pos.Count; ++i)
		{
			if (IsThere<T>(pos[i]))
				return true;
		}
		return false;
	}

	public bool IsThere<T>(PointI pos) where T : class
	{
		return GetEntityAt<T>(pos) != null;
	}

	/// <summary>
	/// Returns the first entity on the tile that casts to T, or null outside the grid or when none
	/// does.
	/// </summary>
	public T GetEntityAt<T>(PointI pos) where T : class
	{
		if (!occupancy.IsInside(pos))
			return null;

		List<EntityBase> entities = occupancy[pos];
		for (int i = 0; i < entities.Count; ++i)
		{
			var target = entities[i] as T;
			if (target != null)
				return target;
		}
		return null;
	}

	/// <summary>
	/// Only Brick and Solid block; there is no bounds check, so pos must lie inside the map.
	/// </summary>
	public bool IsPassable(PointI pos)
	{
		BlockType type = map.Blocks[pos];
		if (type == BlockType.Brick || type == BlockType.Solid)
			return false;

		return true;
	}

	/// <summary>
	/// Gordo and runner can walk on this block.
	/// </summary>
	public bool IsStandable(PointI pos)
	{
		// The block below decides: Brick, Solid or Ladder, or a guard there, gives footing; tiles
		// in the bottom row count as not standable because nothing below is inside the map.
		if (!IsInsideMap(pos))
			return false;

		PointI p = pos.NextBottom;
		if (map.Blocks.Height <= p.y)
			return false;

		BlockType type = map.Blocks[p];
		if (type == BlockType.Brick || type == BlockType.Solid || type == BlockType.Ladder)
			return true;

		return IsThere<Guard>(p);
	}

	/// <summary>
	/// Runner and guard can get bar here
	/// </summary>
	public bool IsHoldable(PointI pos, MoveAspect aspect, bool withoutGrab = false)
	{
		// Grabbing the Bar or Ladder at pos counts unless withoutGrab; otherwise it needs support
		// below like IsStandable, except the map floor counts as support and a Hole counts when
		// aspect has HoldableAboveHole.
		if (!IsInsideMap(pos))
			return false;

		BlockType curType = map.Blocks[pos];

		bool about_ladder_or_bar = (curType == BlockType.Bar || curType == BlockType.Ladder);
		if (!withoutGrab && about_ladder_or_bar)
			return true;

		PointI p = pos.NextBottom;
		if (map.Blocks.Height <= p.y)
			return true;

		BlockType type = map.Blocks[p];
		if (type == BlockType.Brick || type == BlockType.Solid)
			return true;

		if (type == BlockType.Ladder)
			return !withoutGrab || curType != BlockType.Ladder;

		if (type == BlockType.Hole && (aspect & MoveAspect.HoldableAboveHole) != 0)
			return true;

		return IsThere<Guard>(p);
	}

	/// <summary>
	/// Counts tiles dropped until a holdable tile. Hanging on a bar at y=3 over Space at 4 and 5
	/// and Brick at 6: bar is holdable but not standable, so step to 4 (1); 4 is not holdable, step
	/// to 5 (2); 5 rests on Brick, so the result is 2.
	/// </summary>
	public int GetFallDistance(PointI pos, MoveAspect aspect, bool withoutGrab = false)
	{
		int distance = 0;
		if (IsHoldable(pos, aspect, withoutGrab))
		{
			if (IsStandable(pos))
				return 0;

			pos = pos.NextBottom;
			distance += 1;
		}

		// For a start inside the map this ends at the bottom row at the latest, since IsHoldable
		// treats the floor beyond the map as support.
		while (!IsHoldable(pos, aspect, withoutGrab))
		{
			pos = pos.NextBottom;
			distance += 1;
		}
		return distance;
	}

	/// <summary>
	/// True only for a guard below standing in open Space, not one trapped in a hole.
	/// </summary>
	public bool IsAboveActiveGuard(PointI pos)
	{
		PointI next = pos.NextBottom;
		if (!IsInsideMap(next))
			return false;

		return IsThere<Guard>(next) && map.Blocks[next] == BlockType.Space;
	}

	/// <summary>
	/// Blocked means outside the map, Brick or Solid, a Hole without MovableInHole, any guard when
	/// guardAware, or a Hole with a guard in it.
	/// </summary>
	public bool IsPathBlocked(PointI pos, MoveAspect aspect, bool guardAware = false)
	{
		if (!IsInsideMap(pos))
			return true;

		BlockType type = map.Blocks[pos];
		if (type == BlockType.Brick || type == BlockType.Solid)
			return true;

		if ((aspect & MoveAspect.MovableInHole) == 0 && type == BlockType.Hole)
			return true;

		bool thereGuard = IsThere<Guard>(pos);
		if (guardAware && thereGuard)
			return true;

		if (type == BlockType.Hole && thereGuard)
			return true;

		return false;
	}

	/// <summary>
	/// Not the negation of IsPathBlocked: only Space, Ladder, Bar and empty holes are open, and
	/// block types not listed here count as closed.
	/// </summary>
	public bool IsPathOpened(PointI pos, MoveAspect aspect, bool guardAware = false)
	{
		if (!IsInsideMap(pos))
			return false;

		bool thereGuard = IsThere<Guard>(pos);
		if (guardAware && thereGuard)
			return false;

		BlockType type = map.Blocks[pos];

		if ((aspect & MoveAspect.MovableInHole) == 0 && type == BlockType.Hole)
			return false;

		if (type == BlockType.Hole && !thereGuard)
			return true;

		if (type == BlockType.Space || type == BlockType.Ladder || type == BlockType.Bar)
			return true;

		return false;
	}

	public bool IsAbleToMoveUp(Vector2 curPos)
	{
		PointI curTopTile = Coordinates.ToTopTile(curPos);
		PointI topTopTile = curTopTile.NextBottom;

		if (!IsInsideMap(curTopTile))
			return false;

		if (!IsInsideMap(topTopTile))
			return false;

		// case 1: curTopTile is passable and topTopTile is ladder
		if (!IsPassable(curTopTile))
			return false;

		if (IsLadder(topTopTile))
			return true;

		// case 2: ladder here
		PointI curTile = Coordinates.ToTile_Round(curPos);
		if (IsLadder(curTopTile) && IsLadder(curTile))
			return true;

		return false;
	}

	/// <summary>
	/// Returns None if either tile is outside the map, the bottom tile is solid or holds a guard;
	/// Ladder if it or its NextTop is a ladder; Falling if NextTop is a bar.
	/// </summary>
	public DownMoveAction GetDownMoveAction(Vector2 curPos)
	{
		PointI curBottomTile = Coordinates.ToBottomTile(curPos);
		PointI toBottomTile = curBottomTile.NextTop;

		if (!IsInsideMap(curBottomTile))
			return DownMoveAction.None;

		if (!IsInsideMap(toBottomTile))
			return DownMoveAction.None;

		if (!IsPassable(curBottomTile))
			return DownMoveAction.None;

		if (IsThere<Guard>(curBottomTile))
			return DownMoveAction.None;

		if (IsLadder(toBottomTile) || IsLadder(curBottomTile))
			return DownMoveAction.Ladder;

		if (IsBar(toBottomTile))
			return DownMoveAction.Falling;

		return DownMoveAction.None;
	}

	public bool IsAbleToMoveDown(Vector2 curPos)
	{
		DownMoveAction action = GetDownMoveAction(curPos);
		return action != DownMoveAction.None;
	}

	public bool IsAbleToMoveLeft(Vector2 curPos, MoveAspect aspect)
	{
		return IsAbleToMoveLR(curPos, Coordinates.ToLeftTile(curPos), aspect);
	}

	public bool IsAbleToMoveRight(Vector2 curPos, MoveAspect aspect)
	{
		return IsAbleToMoveLR(curPos, Coordinates.ToRightTile(curPos), aspect);
	}

	/// <summary>
	/// Only an interior Brick below the top row can be dug, and only when the tile above is not
	/// Brick or Solid, no Hole entity is on it, and no active entity other than Gold stands on it
	/// or above it.
	/// </summary>
	public bool IsDiggable(PointI pos)
	{
		if (!IsInsideMap(pos))
			return false;

		if (map.Blocks[pos] != BlockType.Brick)
			return false;

		if (pos.y == 0)
			return false;

		PointI next = pos.NextTop;
		if (IsInsideMap(next))
		{
			BlockType type = map.Blocks[next];
			if (type == BlockType.Brick || type == BlockType.Solid)
				return false;
		}

		if (IsThere<Hole>(pos))
			return false;

		if (IsThereExceptGold<IActiveMapEntity>(pos))
			return false;

		if (IsThereExceptGold<IActiveMapEntity>(next))
			return false;

		return true;
	}

	bool IsInsideMap(PointI pos)
	{
		return map.Blocks.IsInside(pos);
	}

	/// <summary>
	/// These block lookups skip the bounds check; every caller tests IsInsideMap first.
	/// </summary>
	bool IsLadder(PointI pos)
	{
		return map.Blocks[pos] == BlockType.Ladder;
	}

	bool IsBar(PointI pos)
	{
		return map.Blocks[pos] == BlockType.Bar;
	}

	bool IsHole(PointI pos)
	{
		return map.Blocks[pos] == BlockType.Hole;
	}

	/// <summary>
	/// A sideways move needs a hold at the current rounded tile and a passable target; entities on
	/// the target are not checked.
	/// </summary>
	bool IsAbleToMoveLR(Vector2 curPos, PointI toPos, MoveAspect aspect)
	{
		PointI curTile = Coordinates.ToTile_Round(curPos);

		if (!IsInsideMap(curTile))
			return false;

		if (!IsInsideMap(toPos))
			return false;

		if (!IsHoldable(curTile, aspect, false))
			return false;

		if (!IsPassable(toPos))
			return false;

		return true;
	}

	/// <summary>
	/// Like IsThere, but entities that are Gold are ignored even when they also match T.
	/// </summary>
	bool IsThereExceptGold<T>(PointI pos) where T : class
	{
		if (!occupancy.IsInside(pos))
			return false;

		List<EntityBase> entities = occupancy[pos];
		for (int i = 0; i < entities.Count; ++i)
		{
			var target = entities[i] as T;
			var gold = entities[i] as Gold;
			if (target != null && gold == null)
				return true;
		}
		return false;
	}

	/// <summary>
	/// A revive tile must be empty Space with no guard or gold, have footing, not sit above a free
	/// guard, not be claimed for a guard by the moderator, and have no active entity directly
	/// below.
	/// </summary>
	bool IsRevivable(PointI pos)
	{
		if (map.Blocks[pos] != BlockType.Space)
			return false;

		if (IsThere<Guard>(pos))
			return false;

		if (IsThere<Gold>(pos))
			return false;

		if (!IsStandable(pos))
			return false;

		if (IsAboveActiveGuard(pos))
			return false;

		if (moderator.IsOccupiedByGuard(pos))
			return false;

		PointI down = pos.NextBottom;
		if (GetEntityAt<IActiveMapEntity>(down) != null)
			return false;

		return true;
	}
}
}
