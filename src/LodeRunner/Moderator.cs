/*
 * Tracks which guard holds which grid cell. It keeps a cell-to-guard grid and a guard-to-cell
 * dictionary in step, so a cell has at most one guard and a guard at most one cell. OnSetup sizes
 * the grid to the injected TileMap's Blocks, so occupancy calls belong between setup and cleanup.
 */
using System.Collections.Generic;
using Melvezo;
using LodeRunner.Model;
using UnityEngine;

namespace LodeRunner
{
    public class Moderator : ResettableEntity
    {
        [Injection]
        TileMap map;

        List2D<LodeRunner.Guard> posToGuard = new List2D<Guard>();
        Dictionary<LodeRunner.Guard, PointI> guardToPos = new Dictionary<Guard, PointI>();

        public Moderator() {}

        protected override bool OnSetup()
        {
            posToGuard.SetSize(map.Blocks.Size);
            return true;
        }

        protected override void OnCleanup()
        {
            posToGuard.SetSize(0, 0);
            guardToPos.Clear();
        }

        /// <summary>
        /// Fails only when a different guard holds pos. Otherwise it frees the guard's previous
        /// cell first, so moving to the same cell still leaves the guard on it.
        /// </summary>
        public bool OccupyGuardPosition(Guard guard, PointI pos)
        {
            Guard occupiedGuard = posToGuard[pos];
            if (occupiedGuard != null && occupiedGuard != guard)
            {
                return false;
            }

            if (guardToPos.ContainsKey(guard))
            {
                PointI beforePos = guardToPos[guard];
                posToGuard[beforePos] = null;
            }

            posToGuard[pos] = guard;
            guardToPos.AddOrUpdate(guard, pos);
            return true;
        }

        public void UnoccupyGuardPosition(Guard guard)
        {
            if (!guardToPos.ContainsKey(guard)) return;

            PointI pos = guardToPos[guard];
            posToGuard[pos] = null;
            guardToPos.Remove(guard);
        }

        public PointI GetGuardPosition(Guard guard)
        {
            // An unknown guard gets TileMap.INVALID_POS.
            if (!guardToPos.ContainsKey(guard)) return TileMap.INVALID_POS;
            return guardToPos[guard];
        }

        public bool IsOccupiedByGuard(PointI pos)
        {
            return posToGuard[pos] != null;
        }

        public Guard GetOccupiedGuard(PointI pos)
        {
            return posToGuard[pos];
        }
    }
}
