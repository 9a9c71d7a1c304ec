/*
 * Editor entity for a one-cell ladder. It loads the ladder tile once into a static, shows it on
 * the Ladder2 layer, and Write emits it on the Place layer. Before installation, occupancy changes
 * recheck placeability. After installation, reservation or occupancy changes at the cell below run
 * OnBottomChanged, which decides whether the ladder stays valid, turns invalid or has its
 * reservation cleaned up.
 */
using Melvezo;
using LodeRunner.Model;

namespace LodeRunner
{
    [EntityListing(typeof(EditorEntity))]
    public class EditorLadder : EditorEntity
    {
        private static TileRow ladder;

        public EditorLadder()
        {

        }

        protected override bool OnSetup(TileRow tile)
        {
            // Setup succeeds even if the ladder tile is not found; InitStatic then leaves the
            // static null.
            InitStatic();

            Size = PointI.One;
            Map.SetTile(this, PointI.Zero, Layer.Ladder2, ladder);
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

            Pos = pos;
            return true;
        }

        protected override void OnMovePostprocess()
        {
            SetValid(IsInstallable());
        }

        public override bool IsInstallable()
        {
            if (!Editor.IsInStock(BlockType.Ladder, null))
            {
                return false;
            }

            return base.IsInstallable();
        }

        public override void Write(MapData mapData)
        {
            mapData.SetTile(Pos, Layer.Place, ladder);
        }

        public override bool IsFixed(PointI pos)
        {
            return false;
        }

        [Handler]
        private void Handler(EditorOccupancyMap.ReservationStateChanged msg)
        {
            if (!IsInstalled)
            {
                return;
            }

            // Only the cell directly below matters, and the break makes OnBottomChanged run at
            // most once per message.
            foreach (var point in msg.Points)
            {
                if (point != Pos.NextBottom)
                {
                    continue;
                }

                OnBottomChanged();
                break;
            }
        }

        [Handler]
        private void Handler(EditorOccupancyMap.OccupancyStateChanged msg)
        {
            if (!IsInstalled)
            {
                SetValid(IsInstallable());
                return;
            }

            foreach (var point in msg.Points)
            {
                if (point != Pos.NextBottom)
                {
                    continue;
                }

                OnBottomChanged();
                break;
            }
        }

        private void InitStatic()
        {
            if (ladder != null)
            {
                return;
            }

            ladder = DB.FindTile(Map.Tileset, BlockType.Ladder);
        }

        private void OnBottomChanged()
        {
            PointI below = Pos.NextBottom;
            EditorEntity entity2 = GetEntityAt(below);
            // A fixed entity below blocks the ladder unless its exact type is EditorSolid or
            // EditorBrick, so subclasses of those two still block. An installed blocker makes the
            // ladder clean up its reservation, a blocker still being placed only marks it invalid,
            // and an empty or non-fixed cell below makes it valid again.
            if (entity2 != null && entity2.IsFixed(below) && entity2.GetType() != typeof(EditorSolid) && entity2.GetType() != typeof(EditorBrick))
            {
                if (entity2.IsInstalled)
                {
                    CleanupReserve();
                }
                else
                {
                    SetValid(false);
                }
            }
            else
            {
                SetValid(true);
            }
        }
    }
}
