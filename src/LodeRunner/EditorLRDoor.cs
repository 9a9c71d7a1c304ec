/*
 * Editor entity for a two-cell door on a horizontal rail, with the door tile in either the left or
 * the right cell. The rail and door tiles are looked up once from the tileset into statics. Setup
 * lays rail on both preview cells, and UpdateMap puts the door on the Ladder2 layer of the chosen
 * cell. Reading recovers the side from the rail to the left, installing an installed door swaps
 * the side, and Write emits rail on the Background layer of both cells plus the door on the Place
 * layer.
 */
using Melvezo;
using LodeRunner.Model;

namespace LodeRunner
{
    [EntityListing(typeof(EditorEntity))]
    public class EditorLRDoor : EditorEntity
    {
        /// <summary>
        /// True when the door sits in the left cell (Pos), false when it sits in Pos.NextRight.
        /// </summary>
        private bool isLeft;

        /// <summary>
        /// Shared by all doors and assigned after railH in InitStatic, so a non-null value here
        /// means both statics are ready.
        /// </summary>
        private static TileRow lrDoor;

        private static TileRow railH;

        public EditorLRDoor()
        {

        }

        protected override bool OnSetup(TileRow tile)
        {

            if (!InitStatic())
            {
                return false;
            }

            // Two cells wide; OnDeploy reports both cells.
            Size = new PointI(2, 1);
            isLeft = true;

            Map.SetTile(this, PointI.Zero, Layer.Place, railH, tk2dTileFlags.None);
            Map.SetTile(this, new PointI(1, 0), Layer.Place, railH, tk2dTileFlags.None);
            UpdateMap();

            return true;
        }

        protected override void OnCleanup()
        {

        }

        protected override bool OnRead(MapData mapData, PointI pos)
        {
            if (!OnSetup(null))
            {
                return false;
            }

            // Rail to the left means the tile being read is the right cell of its own rail, unless
            // that rail belongs to a neighbouring door. For example, a door read in the right cell
            // finds rail at pos.NextLeft, so isLeft becomes false and Pos moves one cell left.
            isLeft = (mapData.GetTileRow(Layer.Background, pos.NextLeft) != railH || IsThereEntity<EditorLRDoor>(pos.NextLeft));
            Pos = (isLeft) ? pos : pos.NextLeft;

            UpdateMap();
            return true;
        }

        protected override void OnMovePostprocess()
        {
            SetValid(IsInstallable());
        }

        protected override void OnDeploy(PointIList points)
        {
            points.Add(Pos);
            points.Add(Pos.NextRight);
        }

        public override bool IsInstallable()
        {
            if (!Editor.IsInStock(BlockType.LRDoor, null))
            {
                return false;
            }

            return base.IsInstallable();
        }

        protected override void OnInstall()
        {
            // Installing an already installed door moves the door to the other cell, refreshes the
            // preview and clears IsInstalled.
            if (IsInstalled)
            {
                isLeft = !isLeft;
                UpdateMap();
                IsInstalled = false;
            }
        }

        public override void Write(MapData mapData)
        {
            mapData.SetTile(Pos, Layer.Background, railH);
            mapData.SetTile(Pos.NextRight, Layer.Background, railH);
            mapData.SetTile((isLeft) ? Pos : Pos.NextRight, Layer.Place, lrDoor);
        }

        public override bool IsFixed(PointI pos)
        {
            return false;
        }

        [Handler]
        private void Handler(EditorOccupancyMap.OccupancyStateChanged msg)
        {
            if (IsInstalled)
            {
                return;
            }

            SetValid(IsInstallable());
        }

        private bool InitStatic()
        {
            if (lrDoor != null)
            {
                return true;
            }

            railH = DB.FindTileByEditorAttr(Map.Tileset, "RailH");
            if (railH == null)
            {
                return false;
            }

            lrDoor = DB.FindTile(Map.Tileset, BlockType.LRDoor);
            if (lrDoor == null)
            {
                return false;
            }

            return true;
        }

        private void UpdateMap()
        {
            // Only the chosen cell gets the door tile; the other cell is given null, so a swap
            // does not leave a door showing on both sides.
            Map.SetTile(this, PointI.Zero, Layer.Ladder2, (isLeft) ? lrDoor : null);
            Map.SetTile(this, new PointI(1, 0), Layer.Ladder2, (isLeft) ? null : lrDoor);
        }
    }
}
