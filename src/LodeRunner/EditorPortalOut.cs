/*
 * Exit portal with only the base effect, whose validity depends on the other exit portals. A newly
 * initialised installable exit makes this one invalid. When another exit moves, an installed one
 * stays valid only if no other exit on a different cell is installable. Another exit being cleaned
 * up can make it valid again, and another being installed makes this one clean up its reservation.
 */
using Melvezo;
using LodeRunner.Model;
using System.Collections.Generic;

namespace LodeRunner
{
    [EntityListing(typeof(EditorEntity))]
    public class EditorPortalOut : EditorPortalEntity<EditorPortalOut>
    {
        public EditorPortalOut()
        {

        }

        [Asset("PortalOut")]
        protected override UnityEngine.Transform Prefab
        {
            get;
            set;
        }

        protected override bool OnSetup(TileRow tile)
        {
            return InitEffect() && InitTile(BlockType.PortalOut);
        }

        [Handler]
        private void Handler(EditorEntity.Initialized msg)
        {
            EditorEntity entity = msg.Entity;
            // Exact type comparison: only other EditorPortalOut instances count, not subclasses.
            if ((entity == this) || (entity.GetType() != typeof(EditorPortalOut)))
            {
                return;
            }

            if (!entity.IsInstallable())
            {
                return;
            }

            SetValid(false);
        }

        [Handler]
        private void Handler(EditorEntity.Moved msg)
        {
            if (!IsInstalled)
            {
                return;
            }

            if ((msg.Entity == this) || (msg.Entity.GetType() != typeof(EditorPortalOut)))
            {
                return;
            }

            List<EditorPortalOut> list = EntitySystem.GetList<EditorPortalOut>();
            int installableCount = 0;
            foreach (EditorPortalOut editorPortalIn in list)
            {
                // Counts other installable exits, skipping any on this one's own cell.
                if ((editorPortalIn == this) || (editorPortalIn.Pos == Pos) || (!editorPortalIn.IsInstallable()))
                {
                    continue;
                }

                ++installableCount;
            }

            // For example, one other installable exit elsewhere gives a count of 1, and this exit
            // becomes invalid.
            SetValid((installableCount == 0) && IsInstallable());
        }

        [Handler]
        private void Handler(EditorEntity.CleaningUp msg)
        {
            if ((msg.Entity == this) || (msg.Entity.GetType() != typeof(EditorPortalOut)))
            {
                return;
            }

            List<EditorPortalOut> list = EntitySystem.GetList<EditorPortalOut>();
            int installableCount = 0;
            foreach (EditorPortalOut editorPortalIn in list)
            {
                // The exit being cleaned up is skipped explicitly, so the count ignores it whether
                // or not it is still listed.
                if ((editorPortalIn == msg.Entity) || (editorPortalIn == this) || (!editorPortalIn.IsInstallable()))
                {
                    continue;
                }

                ++installableCount;
            }

            // This handler only ever sets valid, and unlike the Moved handler it also runs when
            // this exit is not installed.
            if ((installableCount == 0) && IsInstallable())
            {
                SetValid(true);
            }
        }

        [Handler]
        private void Handler(EditorEntity.Installed msg)
        {
            // Any other exit being installed makes this one call CleanupReserve.
            if ((msg.Entity != this) && (msg.Entity.GetType() == typeof(EditorPortalOut)))
            {
                CleanupReserve();
            }
        }
    }
}
