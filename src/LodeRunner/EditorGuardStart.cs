/*
 * Editor entity for a guard start point, drawn as a Spine animation that can face either way.
 * Setup accepts only GuardStart tiles. Reading from map data also recovers the facing from the
 * Place layer's FlipX flag. Installing a guard that is already installed toggles its facing and
 * clears IsInstalled, and Write stores the facing back as FlipX.
 */
using Melvezo;
using LodeRunner.Model;

namespace LodeRunner
{
    [EntityListing(typeof(EditorEntity))]
    public class EditorGuardStart : EditorSpineEntity
    {
        /// <summary>
        /// True for the flipped facing, saved as tk2dTileFlags.FlipX. Both places here that update
        /// the skeleton set its FlipX to the inverse of this field.
        /// </summary>
        private bool flipX;

        public EditorGuardStart()
        {

        }

        protected override bool OnSetup(TileRow tile)
        {
            if (tile.Block != BlockType.GuardStart)
            {
                return false;
            }

            flipX = false;
            return SetupInternal(tile, tile.PlayAttr, true);
        }

        protected override bool OnRead(MapData mapData, PointI pos)
        {
            TileRow tile = mapData.SpecialL2Blocks[pos].Row;
            if (tile.Block != BlockType.GuardStart)
            {
                return false;
            }

            if (!SetupInternal(tile, tile.PlayAttr, true))
            {
                return false;
            }

            // The flag is read from the Place layer, the same layer Write stores it in, so saving
            // and reading back keeps the facing.
            flipX = ((mapData.GetFlag(Layer.Place, pos) & tk2dTileFlags.FlipX) != tk2dTileFlags.None);
            Anim.Skeleton.FlipX = !flipX;

            Pos = pos;
            SetSpinePosition(pos);
            return true;
        }

        public override bool IsInstallable()
        {
            if (!Editor.IsInStock(BlockType.GuardStart, Tile.PlayAttr))
            {
                return false;
            }

            return base.IsInstallable();
        }

        protected override void OnInstall()
        {
            // Installing an already installed guard flips it instead. For example, flipX false
            // becomes true, IsInstalled is cleared and the skeleton's FlipX becomes false.
            if (IsInstalled)
            {
                flipX = !flipX;
                IsInstalled = false;
            }

            Anim.Skeleton.FlipX = !flipX;
        }

        public override void Write(MapData mapData)
        {
            mapData.SetTile(Pos, Layer.Place, Tile, flipX ? tk2dTileFlags.FlipX : tk2dTileFlags.None);
        }
    }
}
