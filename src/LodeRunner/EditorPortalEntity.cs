/*
 * Generic base for portal editor entities: a single tile plus a pooled effect sprite whose name
 * and offset come from the "Parts1-1" child of the subclass's Prefab. A portal needs the cell
 * above it to lie inside the map. While moving, it marks the entity above invalid and remembers
 * it, restoring it on the next move or on cleanup, and on install it cleans up that entity's
 * reservation. Once installed, it shows or hides the effect from reservation changes on its own
 * cells, and cleans up its own reservation when something occupies the cell above.
 */
using Melvezo;
using System;
using UnityEngine;
using LodeRunner.Model;

namespace LodeRunner
{
    /// <summary>
    /// Statics are separate for each closed generic type, so
    /// EditorPortalEntity&lt;EditorPortalIn&gt; and EditorPortalEntity&lt;EditorPortalOut&gt; cache
    /// their own tiles and effect data.
    /// </summary>
    public abstract class EditorPortalEntity<T> : EditorEntity
    {
        [PrefabPool("LightUnit#1", "2DRoot/MapBase")]
        protected tk2dSprite Effect;

        [PrefabPool("LightUnit#1")]
        protected Transform EffectTr;

        private static TileRow Tile;

        private static TileRow DefaultBackStand;

        protected static Vector3 effectOffset;

        protected static string effectSpriteName;

        /// <summary>
        /// Entity above the portal that was marked invalid during the last move. It is set valid
        /// again and forgotten on the next move or on cleanup, or has its reservation cleaned up on
        /// install.
        /// </summary>
        private EditorEntity topEntity;

        protected EditorPortalEntity()
        {

        }

        protected abstract Transform Prefab
        {
            get;
            set;
        }

        protected override void OnCleanup()
        {
            if (topEntity != null)
            {
                topEntity.SetValid(true);
                topEntity = null;
            }
        }

        protected override bool OnRead(MapData mapData, PointI pos)
        {
            if (!OnSetup(null))
            {
                return false;
            }

            Pos = pos;
            SetEffectPosition(Pos);
            return true;
        }

        protected override void OnMovePreprocess()
        {
            if (topEntity != null)
            {
                topEntity.SetValid(true);
                topEntity = null;
            }
        }

        protected override void OnMove()
        {
            SetEffectPosition(Pos);
        }

        protected override void OnMovePostprocess()
        {
            SetValid(IsInstallable());
            topEntity = GetEntityAt(Pos.NextTop);
            if (topEntity != null)
            {
                topEntity.SetValid(false);
            }
        }

        public override bool IsInstallable()
        {
            // An installed portal stays installable without checking the cell above or the base
            // rules.
            if (IsInstalled)
            {
                return true;
            }

            if (!Map.IsInside(Pos.NextTop))
            {
                return false;
            }

            return base.IsInstallable();
        }

        protected override void OnInstall()
        {
            SetEffectActive(true);
            if (topEntity != null)
            {
                topEntity.CleanupReserve();
                topEntity = null;
            }
        }

        public override void Write(MapData mapData)
        {
            mapData.SetTile(Pos, Layer.Background, DefaultBackStand);
            mapData.SetTile(Pos, Layer.Place, Tile);
        }

        public override bool IsFixed(PointI pos)
        {
            return true;
        }

        [Handler]
        private void Handler(EditorOccupancyMap.ReservationStateChanged msg)
        {
            if (!IsInstalled)
            {
                return;
            }

            PointIList points = OccupancyMap.GetOccupiedPoints(this);
            foreach (var point in msg.Points)
            {
                // The effect shows only while this cell holds nothing or a same-type entity and
                // the portal is not registered invalid.
                if (points.Contains(point))
                {
                    EditorEntity entity = GetEntityAt(point);
                    bool isSelf = (entity == null) || (entity.GetType() == GetType());
                    SetEffectActive(isSelf && !Map.IsInvalidEntity(this));
                }

                // A reservation change on the cell above makes the installed portal invalid while
                // an entity is there, and valid once it is empty.
                if (point == Pos.NextTop)
                {
                    EditorEntity entity = GetEntityAt(point);
                    SetValid(entity == null);
                }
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
                if (point != Pos.NextTop)
                {
                    continue;
                }

                EditorEntity entity = OccupancyMap.GetEntityAt(point);
                if (entity != null)
                {
                    // Something now occupying the cell above removes this installed portal's own
                    // reservation.
                    CleanupReserve();
                }
                break;
            }
        }

        [Handler]
        private void Handler(EditorMap.RegisteredInvalid msg)
        {
            if (!IsInstalled)
            {
                return;
            }

            if (msg.Entity == this)
            {
                SetEffectActive(false);
            }
        }

        [Handler]
        private void Handler(EditorMap.UnregisteredInvalid msg)
        {
            if (!IsInstalled)
            {
                return;
            }

            if (msg.Entity == this)
            {
                SetEffectActive(true);
            }
        }

        protected bool InitTile(BlockType blockType)
        {
            if (Tile == null)
            {
                DefaultBackStand = DB.FindTileByEditorAttr(Map.Tileset, "DefaultBackStand");
                if (DefaultBackStand == null)
                {
                    return false;
                }

                Tile = DB.FindTile(Map.Tileset, blockType);
            }

            if (Tile != null)
            {
                Size = PointI.One;
                Map.SetTile(this, PointI.Zero, Layer.Ladder2, Tile);

                return true;
            }

            return false;
        }

        protected bool InitEffect()
        {
            // The child is read only while the cached name is empty; a successful read fills the
            // static cache directly through the out parameters.
            if ((!string.IsNullOrEmpty(effectSpriteName)) || (ReadSpriteInfoFromChild("Parts1-1", out effectSpriteName, out effectOffset)))
            {
                Effect.SetSprite(effectSpriteName);
                Effect.SetActive(false);
                return true;
            }

            return false;
        }

        protected bool ReadSpriteInfoFromChild(string childPath, out string name, out Vector3 offset)
        {
            var childTr = Prefab.FindChildByName<Transform>(childPath);
            if (childTr == null)
            {
                Debug.LogWarning("Child not found. " + childPath);
                name = null;
                offset = Vector3.zero;
                return false;
            }

            var childSp = childTr.GetComponent<tk2dSprite>();
            if (childSp == null)
            {
                Debug.LogWarning("Sprite not found." + childPath);
                name = null;
                offset = Vector3.zero;
                return false;
            }

            name = childSp.CurrentSprite.name;
            offset = childTr.localPosition;
            return true;
        }

        /// <summary>
        /// Virtual so a subclass can move extra sprites along with the effect, as EditorPortalIn
        /// does.
        /// </summary>
        protected virtual void SetEffectPosition(PointI pos)
        {
            EffectTr.localPosition = Coordinates.TileToWorld(pos, -5f) + effectOffset;
            Effect.SetOrderFromZ(-10f);
        }

        protected virtual void SetEffectActive(bool active)
        {
            Effect.SetActive(active);
        }
    }
}
