/*
 * Editor entity for a one-cell brick. Brick variants come from the tileset once, with those whose
 * editor attribute is "Tutorial" removed. While the brick is being moved it shows a random
 * variant. Installing a brick that is already installed cycles to the next variant. Bricks report
 * themselves as fixed, and are saved with a melted-brick tile under the chosen variant.
 */
using System.Collections.Generic;
using Melvezo;
using LodeRunner.Model;
using tk2dRuntime.TileMap;
using UnityEngine;


namespace LodeRunner
{
    [EntityListing(typeof(EditorEntity))]
    public class EditorBrick : EditorEntity
    {
        static List<TileRow> brickTiles;
        static TileRow meltedBrick;

        TileRow selectedBrick;

        public EditorBrick()
        {
        }

        protected override bool OnSetup(TileRow tile)
        {
            InitStatic();
            Size = PointI.One;
            return true;
        }

        protected override void OnCleanup()
        {
            selectedBrick = null;
        }

        protected override bool OnRead(MapData mapData, PointI pos)
        {
            // Reuses OnSetup to load the statics and set the size.
            if (!OnSetup(null))
                return false;

            Pos = pos;
            // The stored variant is shown on preview layer 2 as it is.
            selectedBrick = mapData.GetTileRow(1, pos);
            Map.SetTile(this, PointI.Zero, 2, selectedBrick, tk2dTileFlags.None);
            return true;
        }

        protected override void OnMovePostprocess()
        {
            SetValid(IsInstallable());
            SelectRandomBrick();
        }

        public override bool IsInstallable()
        {
            if (!Editor.IsInStock(BlockType.Brick))
                return false;

            return base.IsInstallable();
        }

        protected override void OnInstall()
        {
            // Installing again on an installed brick cycles its variant and clears the flag. The
            // base Install then sets the flag again and dispatches Installed once more.
            if (IsInstalled)
            {
                SelectNextBrick();
                IsInstalled = false;
            }
        }

        public override void Write(MapData mapData)
        {
            mapData.SetTile(Pos, 0, meltedBrick, tk2dTileFlags.None);
            mapData.SetTile(Pos, 1, selectedBrick, tk2dTileFlags.None);
        }

        public override bool IsFixed(PointI pos)
        {
            // Every cell counts as fixed, so neighbouring bars treat a brick as something to
            // attach to.
            return true;
        }

        [Handler]
        void Handler(EditorOccupancyMap.OccupancyStateChanged msg)
        {
            if (!IsInstalled)
                SetValid(IsInstallable());
        }

        void InitStatic()
        {
            if (brickTiles != null)
                return;

            brickTiles = DB.FindTiles(Map.Tileset, BlockType.Brick);
            meltedBrick = DB.FindTileByEditorAttr(Map.Tileset, "MeltedBrick");

            // Iterating backwards keeps the indices of unvisited entries valid after each
            // RemoveAt.
            for (int i = brickTiles.Count - 1; i >= 0; --i)
                if (brickTiles[i].EditorAttr == "Tutorial")
                    brickTiles.RemoveAt(i);
        }

        void SelectRandomBrick()
        {
            // The int overload of Random.Range excludes the maximum, so any index from 0 to
            // Count-1 can be chosen.
            selectedBrick = brickTiles[Random.Range(0, brickTiles.Count)];
            Map.SetTile(this, PointI.Zero, 2, selectedBrick, tk2dTileFlags.None);
        }

        void SelectNextBrick()
        {
            var index = brickTiles.IndexOf(selectedBrick);
            // RotateInc is given the list count to step to the following variant.
            index = index.RotateInc(brickTiles.Count);
            selectedBrick = brickTiles[index];
            Map.SetTile(this, PointI.Zero, 2, selectedBrick, tk2dTileFlags.None);
        }
    }
}
