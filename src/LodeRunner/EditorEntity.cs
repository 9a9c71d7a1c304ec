/*
 * Abstract base for objects placed in the stage editor. Setup creates a new entity and
 * SetupFromMap loads one from map data. Both inject dependencies, run the subclass hook with the
 * map unlocked, register the entity and dispatch Initialized; loading also reserves cells at once.
 * Move checks bounds, runs the move hooks around the position change, and reserves the footprint
 * through Deploy and the occupancy map before dispatching Moved. Install and Uninstall change
 * IsInstalled and announce it, and Cleanup undoes setup. Installed entities watch occupancy
 * changes inside their footprint and ask for their own cleanup when another installed entity lands
 * there.
 */
using Melvezo;
using LodeRunner.Model;
using tk2dRuntime.TileMap;
using UnityEngine;


namespace LodeRunner
{
    public abstract class EditorEntity : EntityBase
    {
        public class Initialized : MessageBase
        {
            public EditorEntity Entity;
        }

        public class CleaningUp : MessageBase
        {
            public EditorEntity Entity;
        }

        public class Moved : MessageBase
        {
            public EditorEntity Entity;
        }

        public class Installed : MessageBase
        {
            public EditorEntity Entity;
        }

        public class Uninstalled : MessageBase
        {
            public EditorEntity Entity;
        }

        public class Refreshed : MessageBase
        {
            public EditorEntity Entity;
        }

        /// <summary>
        /// An off-map value marking an entity that has never been placed; Deploy refuses to run
        /// with it.
        /// </summary>
        static readonly PointI INVALID_POS = new PointI(-100, -100);
        /// <summary>
        /// A static scratch list shared by all entities and cleared at the start of each Deploy, so
        /// its contents last only until the next Deploy.
        /// </summary>
        protected static PointIList pointList = new PointIList();
        
        public PointI Pos { get; protected set; }
        public PointI Size { get; protected set; }
        public bool IsInstalled { get; protected set; }
        /// <summary>
        /// For Pos (4,2) and Size (3,2) the centre is (5.5, 3).
        /// </summary>
        public Vector2 Center { get { return Pos.ToVector2() + Size.ToVector2() / 2; } }
        
        [Injection]
        protected StageEditor Editor;
        
        [Injection]
        protected EditorMap Map;
        
        [Injection]
        protected EditorOccupancyMap OccupancyMap;
        
        protected Moved MovedMsg = new Moved();
        protected Refreshed RefreshedMsg = new Refreshed();

        protected EditorEntity()
        {
        }

        public bool Setup(TileRow tile = null)
        {
            // Cleanup returns early when the entity is not initialized, so calling Setup again on
            // a live entity resets it first.
            Cleanup();

            EntitySystem.Inject(this);
            Pos = INVALID_POS;

            Map.Unlock();
            // On failure, injection is undone and nothing is registered or dispatched.
            if (!OnSetup(tile))
            {
                Map.Lock();
                OnCleanup();
                EntitySystem.Uninject(this);
                return false;
            }
            Map.Lock();

            EntitySystem.Register(this);
            IsInitialized = true;
            new Initialized { Entity = this }.Dispatch();
            return true;
        }

        public bool SetupFromMap(MapData mapData, PointI pos)
        {
            Cleanup();

            EntitySystem.Inject(this);
            Pos = INVALID_POS;

            Map.Unlock();
            if (!OnRead(mapData, pos))
            {
                Map.Lock();
                OnCleanup();
                EntitySystem.Uninject(this);
                return false;
            }
            Map.Lock();

            EntitySystem.Register(this);
            IsInitialized = true;
            new Initialized { Entity = this }.Dispatch();
            // A loaded entity reserves its cells right away; Deploy returns false only when the
            // position is still INVALID_POS.
            return Deploy();
        }

        public override void Cleanup()
        {
            if (!IsInitialized)
                return;
            
            // The flag is cleared first so a Cleanup reached again through the handlers returns
            // early.
            IsInitialized = false;
            Map.Unlock();
            // CleaningUp goes out before OnCleanup so listeners still see the entity's state.
            new CleaningUp { Entity = this }.Dispatch();
            Map.Lock();
            OnCleanup();
            EntitySystem.Unregister(this);
            EntitySystem.Uninject(this);
            // Set directly rather than through Uninstall, so no Uninstalled message is sent.
            IsInstalled = false;  // This is to prevent dispatching messages.
        }

        [Handler]
        void CheckErase(EditorOccupancyMap.OccupancyStateChanged msg)
        {
            // Entities still being placed ignore these changes, and so does the entity that caused
            // the change.
            if (!IsInstalled || msg.Entity == this)
                return;

            foreach (var point in msg.Points)
            {
                // Skips points outside the footprint, which runs from Pos up to but not including
                // Pos + Size.
                if (point.x < Pos.x || point.x >= Pos.x + Size.x || point.y < Pos.y || point.y >= Pos.y + Size.y)
                    continue;

                var entity = GetEntityAt(point);
                if (entity != null && entity.IsInstalled)
                {
                    CleanupReserve();
                    return;
                }
            }
        }

        /// <summary>   This should be overridden for custom constraints. </summary>
        public virtual bool IsAbleToMove(PointI pos)
        {
            // topRight is the last cell covered. Size (3,2) at (0,0) gives (2,1), and that cell
            // must lie below Map.Size on both axes.
            var topRight = pos + (Size - PointI.One);
            return (pos.x > -1 && pos.y > -1 &&
                    topRight.x < Map.Size.x && topRight.y < Map.Size.y);
        }

        public bool Move(PointI pos)
        {
            // Moving to the current position succeeds without running hooks or dispatching.
            if (Pos == pos)
                return true;

            if (!IsAbleToMove(pos))
                return false;

            OnMovePreprocess();
            Pos = pos;
            OnMove();
            // If Deploy fails, the position has already changed but no post-processing or message
            // follows.
            if (!Deploy())
                return false;
            
            Map.Unlock();
            OnMovePostprocess();
            Map.Lock();
            MovedMsg.Entity = this;
            MovedMsg.Dispatch();
            return true;
        }

        public virtual void Shift(PointI delta)
        {
            // Shift changes the position and runs OnMove only: it does not check bounds or reserve
            // cells.
            Pos += delta;
            OnMove();
        }

        public virtual bool IsInstallable()
        {
            return true;
        }

        public void Install()
        {
            Map.Unlock();
            OnInstall();
            Map.Lock();

            // Installed is dispatched only when the flag changes, unless OnInstall has cleared it.
            if (!IsInstalled)
            {
                IsInstalled = true;
                new Installed { Entity = this }.Dispatch();
            }
        }

        public virtual void Uninstall()
        {
            if (!IsInstalled)
                return;

            IsInstalled = false;
            new Uninstalled { Entity = this }.Dispatch();
        }

        public virtual bool IsEqual(EditorEntity entity)
        {
            // Entities of the same exact type at the same position are equal.
            return entity != null && entity.GetType() == this.GetType() && entity.Pos == Pos;
        }

        public virtual string GetInstallSound()
        {
            return "Editor_GenerateBlock";
        }

        public abstract void Write(MapData mapData);
        public abstract bool IsFixed(PointI pos);

        public bool SetValid(bool valid)
        {
            // Refreshed is dispatched only when the register or unregister call returns true.
            var result = valid ? Map.UnregisterInvalidEntity(this) : Map.RegisterInvalidEntity(this);
            if (result)
                DispatchRefreshed();
            return result;
        }

        // Shortcut.
        public void InstallReserve() { Editor.InstallReserve(this); }
        /// <summary>
        /// Does nothing for an entity that is not initialized.
        /// </summary>
        public void CleanupReserve() { if (IsInitialized) Editor.CleanupReserve(this); }

        protected abstract bool OnSetup(TileRow tile);

        protected abstract bool OnRead(MapData mapData, PointI pos);

        protected virtual void OnMove()
        {}

        protected virtual void OnMovePreprocess()
        {}

        protected virtual void OnMovePostprocess()
        {}

        protected virtual void OnDeploy(PointIList points)
        {
            // Deploy passes pointList itself, so the default footprint is the single cell at Pos.
            pointList.Add(Pos);
        }

        protected virtual void OnInstall()
        {}

        protected bool Deploy()
        {
            if (Pos == INVALID_POS)
            {
                Debug.LogWarning("Deploy stopped because the position is invalid.");
                return false;
            }

            pointList.Clear();
            OnDeploy(pointList);

            Map.Unlock();
            OccupancyMap.Reserve(this, pointList);
            Map.Lock();
            return true;
        }

        protected void DispatchRefreshed()
        {
            RefreshedMsg.Entity = this;
            RefreshedMsg.Dispatch();
        }

        // Shortcuts for optimization.
        protected EditorEntity GetEntityAt(PointI pos)
        {
            // Reservations are checked before occupancy, and the caller itself is never returned.
            var entity = OccupancyMap.GetReserveEntityAt(pos);
            if (entity != null && entity != this)
                return entity;

            entity = OccupancyMap.GetOccupiedEntityAt(pos);
            if (entity != null && entity != this)
                return entity;

            return null;
        }

        protected bool IsThereFixedEntity(PointI pos)
        {
            var entity = GetEntityAt(pos);
            return (entity != null && entity.IsFixed(pos));
        }

        protected bool IsThereEntity<T>(PointI pos) where T : EditorEntity
        {
            return IsThereEntity(pos, typeof(T));
        }

        protected bool IsThereEntity(PointI pos, System.Type type)
        {
            var entity = GetEntityAt(pos);
            // The type must match exactly, so subclasses of the type do not count.
            return (entity != null && entity.GetType() == type);
        }
    }
}
