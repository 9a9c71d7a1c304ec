/*
 * Editor entity for the runner's start point, drawn with the "Runner" Spine animation. Reading
 * accepts only RunnerStart blocks from mapData.SpecialL2Blocks and positions the Spine at the read
 * cell. The message handlers compare this start with other RunnerStart entities: on
 * initialisation, moves and cleanup they set its validity, and when another is installed it cleans
 * up its own reservation.
 */
using Melvezo;
using LodeRunner.Model;
using System.Collections.Generic;
using UnityEngine;

namespace LodeRunner
{
    [EntityListing(typeof(EditorEntity))]
    public class EditorRunnerStart : EditorSpineEntity
    {
        public EditorRunnerStart()
        {

        }

        private Vector3 SpineOffset
        {
            get
            {
                return (IsInstalled) ? Vector3.zero : new Vector3(0.08f, 0f, 0f);
            }
        }

        protected override bool OnSetup(TileRow tile)
        {
            // Passes the fixed animation name rather than the tile's PlayAttr and, unlike
            // EditorGuardStart, does not check the tile's block here.
            return SetupInternal(tile, "Runner", true);
        }

        protected override bool OnRead(MapData mapData, PointI pos)
        {
            var tile = mapData.SpecialL2Blocks[pos].Row;
            if (tile.Block != BlockType.RunnerStart)
            {
                return false;
            }

            if (!SetupInternal(tile, "Runner", true))
            {
                return false;
            }

            Pos = pos;
            SetSpinePosition(pos);
            return true;
        }

        [Handler]
        private void Handler(EditorEntity.Initialized msg)
        {
            EditorEntity entity = msg.Entity;
            if ((entity == this) || (entity.GetType() != typeof(EditorRunnerStart)))
            {
                return;
            }

            if (!entity.IsInstallable())
            {
                return;
            }

            // Only a new installable start on this same cell makes this one invalid; one elsewhere
            // makes it valid. For example, a new start at this Pos gives SetValid(false).
            SetValid(entity.Pos != Pos);
        }

        [Handler]
        private void Handler(EditorEntity.Moved msg)
        {
            if (!IsInstalled)
            {
                return;
            }

            if ((msg.Entity == this) || (msg.Entity.GetType() != typeof(EditorRunnerStart)))
            {
                return;
            }

            List<EditorRunnerStart> list = EntitySystem.GetList<EditorRunnerStart>();
            int installableCount = 0;
            foreach (EditorRunnerStart editorPortalIn in list)
            {
                // Counts other installable starts that are not on this one's cell.
                if ((editorPortalIn == this) || (editorPortalIn.Pos == Pos) || (!editorPortalIn.IsInstallable()))
                {
                    continue;
                }

                ++installableCount;
            }

            // For example, one other installable start elsewhere gives a count of 1, so this start
            // becomes invalid even if it is installable itself.
            SetValid((installableCount == 0) && IsInstallable());
        }

        [Handler]
        private void Handler(EditorEntity.CleaningUp msg)
        {
            if ((msg.Entity == this) || (msg.Entity.GetType() != typeof(EditorRunnerStart)))
            {
                return;
            }

            List<EditorRunnerStart> list = EntitySystem.GetList<EditorRunnerStart>();
            int installableCount = 0;
            foreach (EditorRunnerStart editorPortalIn in list)
            {
                // The start being cleaned up is skipped, so it does not count against this one.
                if ((editorPortalIn == msg.Entity) || (editorPortalIn == this) || (!editorPortalIn.IsInstallable()))
                {
                    continue;
                }

                ++installableCount;
            }

            // Only ever sets valid, and also runs when this start is not installed.
            if ((installableCount == 0) && IsInstallable())
            {
                SetValid(true);
            }
        }

        [Handler]
        private void Handler(EditorEntity.Installed msg)
        {
            // Installing any other RunnerStart makes this one call CleanupReserve.
            if ((msg.Entity != this) && (msg.Entity.GetType() == typeof(EditorRunnerStart)))
            {
                CleanupReserve();
            }
        }
    }
}
