/*
 * Editor entity for the stage exit: a 3×2 block with the door tile in the middle and a light above
 * the base class. The cell at offset (1,2) from Pos, called DoorBottom, must be inside the map.
 * While the exit is placed, an EditorSolid is created there if none exists, and that solid is
 * installed along with the exit. The handlers for Initialized, Moved, CleaningUp and Installed
 * compare this exit with other exits. They mark it invalid or reserve its cleanup, so at most one
 * installable exit stays valid.
 */
using Melvezo;
using LodeRunner.Model;
using tk2dRuntime.TileMap;


namespace LodeRunner
{
    [EntityListing(typeof(EditorEntity))]
    public class EditorExit : EditorLightEntity
    {
        static TileRow exitDoor;
        static TileRow defaultBackStand;

        /// <summary>
        /// The solid created under the door during placement; it is handed over on install or
        /// removed on cleanup.
        /// </summary>
        EditorSolid bottomSolid;


        public EditorExit()
        {
        }

        PointI DoorBottom { get { return Pos + new PointI(1, 2); } }

        protected override bool OnSetup(TileRow tile)
        {
            // InitLight comes before InitStatic because InitStatic reads LightSpriteName and sets
            // the Light sprite.
            InitLight(BlockType.Exit);
            
            InitStatic();
            Size = new PointI(3, 2);

            // Six back stand tiles fill preview layer 1, and the door sits at (1,1) on layer 2.
            for (var y = 0; y < 2; ++y)
                for (var x = 0; x < 3; ++x)
                    Map.SetTile(this, new PointI(x, y), 1, defaultBackStand, tk2dTileFlags.None);

            Map.SetTile(this, new PointI(1, 1), 2, exitDoor, tk2dTileFlags.None);
            SetLightPosition(Pos + PointI.One);
            return true;
        }

        protected override void OnCleanup()
        {
            if (bottomSolid != null)
            {
                bottomSolid.CleanupReserve();
                bottomSolid = null;
            }
        }

        protected override bool OnRead(MapData mapData, PointI pos)
        {
            if (!OnSetup(null))
                return false;

            // Orientation is fixed so it does not have any data.
            Pos = pos - PointI.One;
            SetLightPosition(pos);
            return true;
        }

        protected override void OnMovePreprocess()
        {
            // The old solid is removed before the move so a new one can be made at the new
            // position.
            if (bottomSolid != null)
            {
                bottomSolid.Cleanup();
                bottomSolid = null;
            }
        }

        protected override void OnMove()
        {
            SetLightPosition(Pos + PointI.One);
        }

        protected override void OnMovePostprocess()
        {
            SetValid(IsInstallable());

            // The bottom tile entity should be resolved first.
            if (Map.IsInside(DoorBottom) &&
                !OccupancyMap.IsThere<EditorSolid>(DoorBottom))
            {
                // Move runs this hook with the map unlocked. Locking here lets the nested Setup
                // and Move run their own Unlock/Lock pairs, and the map is then unlocked again.
                Map.Lock();

                bottomSolid = new EditorSolid();
                bottomSolid.Setup();
                bottomSolid.Move(DoorBottom);

                Map.Unlock();
            }
        }

        protected override void OnDeploy(PointIList points)
        {
            // The reserved footprint is all six cells, not only Pos.
            for (var y = 0; y < 2; ++y)
                for (var x = 0; x < 3; ++x)
                    points.Add(Pos + new PointI(x, y));
        }

        public override bool IsInstallable()
        {
            // An exit that is already installed always counts as installable.
            if (IsInstalled)
                return true;

            if (!Map.IsInside(DoorBottom))
                return false;

            return base.IsInstallable();
        }

        protected override void OnInstall()
        {
            // Installing an exit that is already installed does nothing here.
            if (IsInstalled)
                return;

            if (bottomSolid != null)
            {
                Map.Lock();

                // Once installed, the solid is a normal entity; the reference is dropped so
                // OnCleanup will not remove it.
                bottomSolid.Install();
                bottomSolid = null;

                Map.Unlock();
            }
        }

        public override void Write(MapData mapData)
        {
            for (var y = 0; y < 2; ++y)
                for (var x = 0; x < 3; ++x)
                    mapData.SetTile(Pos + new PointI(x, y), 0, defaultBackStand, tk2dTileFlags.None);

            mapData.SetTile(Pos + PointI.One, 1, exitDoor, tk2dTileFlags.None);
        }

        public override bool IsFixed(PointI pos)
        {
            // The exit is never fixed, so neighbouring bars do not attach to it.
            return false;
        }

        [Handler]
        void Handler(EditorOccupancyMap.ReservationStateChanged msg)
        {
            if (!IsInstalled)
                return;

            foreach (var point in msg.Points)
                if (point == DoorBottom)
                {
                    var entity = GetEntityAt(point);
                    // The exit is valid only when DoorBottom is empty or holds an EditorSolid.
                    SetValid(entity == null || entity.GetType() == typeof(EditorSolid));
                }
        }

        [Handler]
        void Handler(EditorOccupancyMap.OccupancyStateChanged msg)
        {
            if (!IsInstalled)
                return;

            foreach (var point in msg.Points)
            {
                if (point != DoorBottom)
                    continue;

                var entity = GetEntityAt(point);
                // Anything other than a solid occupying DoorBottom makes the installed exit ask
                // for its own cleanup.
                if (entity != null && entity.GetType() != typeof(EditorSolid))
                {
                    CleanupReserve();
                    return;
                }
            }
        }

        // If there is another installable exit, this one becomes invalid.
        [Handler]
        void Handler(EditorEntity.Initialized msg)
        {
            var other = msg.Entity;
            // A newly initialized exit that is installable makes this one invalid.
            if (other != this && other.GetType() == typeof(EditorExit) && other.IsInstallable())
                SetValid(false);
        }

        [Handler]
        void Handler(EditorEntity.Moved msg)
        {
            if (!IsInstalled)
                return;

            if (msg.Entity == this || msg.Entity.GetType() != typeof(EditorExit))
                return;

            // Counts other installable exits at a different position. This exit stays valid only
            // when there are none and it is installable itself.
            var exitList = EntitySystem.GetList<EditorExit>();
            var count = 0;
            foreach (var exit in exitList)
                if (exit != this && exit.Pos != Pos && exit.IsInstallable())
                    count++;
            
            SetValid(count == 0 && IsInstallable());
        }

        [Handler]
        void Handler(EditorEntity.CleaningUp msg)
        {
            if (msg.Entity == this || msg.Entity.GetType() != typeof(EditorExit))
                return;

            var exitList = EntitySystem.GetList<EditorExit>();
            var count = 0;
            // The exit being cleaned up is left out of the count. This exit becomes valid again
            // when no other installable exit remains.
            foreach (var exit in exitList)
                if (exit != msg.Entity && exit != this && exit.IsInstallable())
                    count++;

            if (count == 0 && IsInstallable())
                SetValid(true);
        }

        [Handler]
        void Handler(EditorEntity.Installed msg)
        {
            // Installing any other exit reserves cleanup of this one.
            if (msg.Entity != this && msg.Entity.GetType() == typeof(EditorExit))
                CleanupReserve();
        }

        void InitStatic()
        {
            // exitDoor shows whether the statics are loaded, so the light sprite swap from the
            // Close name to the Open name also runs only on that first load.
            if (exitDoor != null)
                return;

            exitDoor = DB.FindTile(Map.Tileset, "T01_L2_Exit01");
            defaultBackStand = DB.FindTileByEditorAttr(Map.Tileset, "DefaultBackStand");

            var lightSpriteName = LightSpriteName;
            if (!string.IsNullOrEmpty(lightSpriteName))
            {
                lightSpriteName = lightSpriteName.Replace("Close", "Open");
                Light.SetSprite(lightSpriteName);
                LightSpriteName = lightSpriteName;
            }
        }
    }
}
