/*
 * Editor entity for a one-cell bar whose tile variant depends on its neighbours. The variant tiles
 * are looked up once from the tileset and shared by all bars. After each move the bar checks stock
 * and picks its variant from the cells beside and above it. Installed bars pick again when a
 * reservation changes within a taxi distance below 2. The chosen tile is drawn on layer 2 of the
 * editor map and written to layer 1 of the map data. Two of the variants also need a back stand
 * tile underneath.
 */
using Melvezo;
using LodeRunner.Model;
using tk2dRuntime.TileMap;
using UnityEngine;


namespace LodeRunner
{
    [EntityListing(typeof(EditorEntity))]
    public class EditorBar : EditorEntity
    {
        /// <summary>
        /// Shared across instances; InitStatic uses bar alone to tell whether the statics are
        /// loaded.
        /// </summary>
        static TileRow bar;
        static TileRow barR;
        static TileRow barLr;
        static TileRow barRu;
        static TileRow barLru;

        static TileRow defaultBackStand;


        /// <summary>
        /// The variant and mirror flag currently shown; fixBackStand is recomputed in UpdateMap.
        /// </summary>
        TileRow selectedBar;
        bool flipX;
        bool fixBackStand;


        protected override bool OnSetup(TileRow tile)
        {
            InitStatic();
            Size = PointI.One;
            return true;
        }

        protected override void OnCleanup()
        {
            selectedBar = null;
        }

        protected override bool OnRead(MapData mapData, PointI pos)
        {
            // Reuses OnSetup to load the statics and set the size.
            if (!OnSetup(null))
                return false;

            Pos = pos;
            // A bar loaded from the map keeps its stored variant and flip instead of picking again
            // from its neighbours.
            selectedBar = mapData.GetTileRow(1, pos);
            flipX = ((mapData.GetFlag(1, pos) & tk2dTileFlags.FlipX) != 0);
            UpdateMap();
            return true;
        }

        protected override void OnMovePostprocess()
        {
            SetValid(IsInstallable());
            RefreshBar();
        }

        public override bool IsInstallable()
        {
            if (!Editor.IsInStock(BlockType.Bar))
                return false;

            return base.IsInstallable();
        }

        public override void Write(MapData mapData)
        {
            // The back stand goes to layer 0 only for the variants that need one.
            if (fixBackStand)
                mapData.SetTile(Pos, 0, defaultBackStand, tk2dTileFlags.None);
            mapData.SetTile(Pos, 1, selectedBar, flipX ? tk2dTileFlags.FlipX : tk2dTileFlags.None);
        }

        public override bool IsFixed(PointI pos)
        {
            // Bars are never fixed, so a neighbouring bar counts through the EditorBar check
            // rather than the fixed-entity check.
            return false;
        }


        [Handler]
        void Handler(EditorOccupancyMap.ReservationStateChanged msg)
        {
            if (!IsInstalled)
                return;

            foreach (var point in msg.Points)
                if (point.TaxiDistance(Pos) < 2)
                {
                    RefreshBar();
                    return;
                }
        }

        [Handler]
        void Handler(EditorOccupancyMap.OccupancyStateChanged msg)
        {
            // Only the bar still being placed rechecks its validity when occupancy changes.
            if (!IsInstalled)
                SetValid(IsInstallable());
        }

        void InitStatic()
        {
            if (bar != null)
                return;

            bar = DB.FindTileByEditorAttr(Map.Tileset, "Bar");
            barR = DB.FindTileByEditorAttr(Map.Tileset, "BarR");
            barLr = DB.FindTileByEditorAttr(Map.Tileset, "BarLR");
            barRu = DB.FindTileByEditorAttr(Map.Tileset, "BarRU");
            barLru = DB.FindTileByEditorAttr(Map.Tileset, "BarLRU");

            defaultBackStand = DB.FindTileByEditorAttr(Map.Tileset, "DefaultBackStand");
        }

        void RefreshBar()
        {
            var leftPos = Pos.NextLeft;
            var rightPos = Pos.NextRight;

            // && binds tighter than ||, so a side is joined when it holds another bar, or a fixed
            // entity that is not an EditorUDDoor.
            var isLeftAlone = !(this.IsThereEntity<EditorBar>(leftPos) ||
                                IsThereFixedEntity(leftPos) && !this.IsThereEntity<EditorUDDoor>(leftPos));
            var isRightAlone = !(this.IsThereEntity<EditorBar>(rightPos) ||
                                 IsThereFixedEntity(rightPos) && !this.IsThereEntity<EditorUDDoor>(rightPos));
            var isTopFilled = IsThereFixedEntity(Pos.NextTop);

            flipX = false;
            // Both sides free gives LR, or LRU with a fixed entity above. Both sides joined gives
            // the plain bar. One joined side gives R or RU, mirrored when the right side is the
            // joined one: a wall on the left only gives barR unflipped, and a wall on the right
            // only gives barR flipped.
            if (isLeftAlone && isRightAlone)
            {
                if (isTopFilled)
                    selectedBar = barLru;
                else
                    selectedBar = barLr;
            }
            else if (!isLeftAlone && !isRightAlone)
            {
                selectedBar = bar;
            }
            else
            {
                flipX = !isRightAlone;
                if (isTopFilled)
                    selectedBar = barRu;
                else
                    selectedBar = barR;
            }

            UpdateMap();
            DispatchRefreshed();
        }

        void UpdateMap()
        {
            Map.SetTile(this, PointI.Zero, 2, selectedBar, flipX ? tk2dTileFlags.FlipX : tk2dTileFlags.None);

            // barLr and barR are the variants drawn over the default back stand.
            fixBackStand = IsFixBackStandTile(selectedBar);
            if (fixBackStand)
                Map.SetTile(this, PointI.Zero, 1, defaultBackStand, tk2dTileFlags.None);
        }

        bool IsFixBackStandTile(TileRow tile)
        {
            return (tile == barLr) || (tile == barR);
        }
    }
}
