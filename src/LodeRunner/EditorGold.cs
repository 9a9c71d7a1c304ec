/*
 * Editor entity for a gold tile. Setup loads its light and tile through the base class.
 * Placeability is rechecked after each move, and on occupancy changes until the gold is installed.
 * Write emits the gold tile into map data, first putting the default back-stand tile at the same
 * cell when the cell below holds neither a fixed entity nor a ladder.
 */
using Melvezo;
using LodeRunner.Model;

namespace LodeRunner
{
    [EntityListing(typeof(EditorEntity))]
    public class EditorGold : EditorLightSingleEntity
    {
        public EditorGold()
        {

        }

        protected override bool OnSetup(TileRow tile)
        {
            return SetupInternal(BlockType.Gold);
        }

        protected override void OnMovePostprocess()
        {
            SetValid(IsInstallable());
        }

        public override bool IsInstallable()
        {
            if (!Editor.IsInStock(BlockType.Gold, null))
            {
                return false;
            }

            return base.IsInstallable();
        }

        public override void Write(MapData mapData)
        {
            if (!IsThereFixedEntity(Pos.NextBottom))
            {
                // ラダーが下にあるならば、落下地面埋めブロックは作らない.
                if(!IsThereEntity<EditorLadder>(Pos.NextBottom))
                {
                    mapData.SetTile(Pos, Layer.Place, DefaultBackStand);
                }
            }

            mapData.SetTile(Pos, Layer.Place, Tile);
        }

        /// <summary>
        /// Gold never reports itself as fixed, so it does not block an entity that tests this cell
        /// with IsFixed, such as EditorLadder.OnBottomChanged.
        /// </summary>
        public override bool IsFixed(PointI pos)
        {
            return false;
        }

        [Handler]
        private void Handler(EditorOccupancyMap.OccupancyStateChanged msg)
        {
            // Once the gold is installed, occupancy changes no longer touch its validity.
            if (IsInstalled)
            {
                return;
            }

            SetValid(IsInstallable());
        }
    }
}
