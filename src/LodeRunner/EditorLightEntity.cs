/*
 * Base for editor entities that carry a pooled light sprite. The light's sprite name and offset
 * are read once per concrete type from a Resources prefab named after the block type, and kept in
 * static dictionaries. The light starts hidden and turns on at install. After that it follows the
 * invalid registry and reservation changes on the entity's own cells: it shows only while the cell
 * holds nothing or an entity of the same type and this entity is not registered invalid.
 */
using Melvezo;
using System.Collections.Generic;

namespace LodeRunner
{
    [EntityListing(typeof(EditorEntity))]
    public abstract class EditorLightEntity : EditorEntity
    {
        /// <summary>
        /// Keyed by concrete runtime type, so every instance of one subclass shares an entry while
        /// different subclasses keep separate ones.
        /// </summary>
        protected static Dictionary<System.Type, string> LightSpriteNames = new Dictionary<System.Type, string>();

        protected static Dictionary<System.Type, UnityEngine.Vector3> LightOffsets = new Dictionary<System.Type, UnityEngine.Vector3>();

        [PrefabPool("LightUnit", "2DRoot/MapBase")]
        protected tk2dSprite Light;

        [PrefabPool("LightUnit")]
        protected UnityEngine.Transform LightTr;

        protected EditorLightEntity()
        {

        }

        /// <summary>
        /// Treated as not yet read while null or empty, which is how ReadLightInfo decides whether
        /// to load the prefab.
        /// </summary>
        protected string LightSpriteName
        {
            get
            {
                return LightSpriteNames.GetOrDefault(GetType());
            }

            set
            {
                LightSpriteNames.AddOrUpdate(GetType(), value);
            }
        }

        protected UnityEngine.Vector3 LightOffset
        {
            get
            {
                return LightOffsets.GetOrDefault(GetType());
            }

            set
            {
                LightOffsets.AddOrUpdate(GetType(), value);
            }
        }

        protected override void OnInstall()
        {
            Light.SetActive(true);
        }

        [Handler]
        private void Handler(EditorOccupancyMap.ReservationStateChanged msg)
        {
            if (!IsInstalled)
            {
                return;
            }

            // Only reservation changes on cells this entity occupies affect the light.
            PointIList points = OccupancyMap.GetOccupiedPoints(this);
            foreach (var point in msg.Points)
            {
                if (!points.Contains(point))
                {
                    continue;
                }

                EditorEntity entity = GetEntityAt(point);
                // A null entity or one of the same concrete type counts as this entity. When
                // several matching points arrive in one message, the last one decides the light.
                bool isSelf = (entity == null) || (entity.GetType() == GetType());
                Light.SetActive(isSelf && !Map.IsInvalidEntity(this));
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
                Light.SetActive(false);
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
                Light.SetActive(true);
            }
        }

        /// <summary>
        /// Returns false and leaves the sprite untouched when the prefab data cannot be read;
        /// otherwise it sets the sprite and keeps the light hidden until install.
        /// </summary>
        protected bool InitLight(BlockType blockType)
        {
            if (!ReadLightInfo(blockType))
            {
                return false;
            }

            Light.SetSprite(LightSpriteName);
            Light.SetActive(false);

            return true;
        }

        protected void SetLightPosition(PointI pos)
        {
            // The prefab's offset keeps the light where the Light child sits relative to the block
            // in the prefab.
            LightTr.localPosition = Coordinates.TileToWorld(pos, -5f) + LightOffset;
            Light.SetOrderFromZ(-10f);
        }

        private bool ReadLightInfo(BlockType blockType)
        {
            // すでに読み終わっていたら何もしない.
            if (!string.IsNullOrEmpty(LightSpriteName))
            {
                return true;
            }

            // The asset path is the enum member's name; for example, BlockType.Gold loads the
            // resource "Gold".
            var exitTransform = UnityEngine.Resources.Load<UnityEngine.Transform>(blockType.ToString());
            if (exitTransform == null)
            {
                UnityEngine.Debug.LogWarning("Transform not found. " + blockType);
                return false;
            }

            var lightTransform = exitTransform.FindChildByName<UnityEngine.Transform>("Light");
            if (lightTransform == null)
            {
                UnityEngine.Debug.LogWarning("Child 'Light' not found. " + blockType);
                return false;
            }

            var sprite = lightTransform.GetComponent<tk2dSprite>();
            if (sprite == null || sprite.CurrentSprite == null)
            {
                UnityEngine.Debug.LogWarning("Sprite not found. " + blockType);
                return false;
            }

            // Cached per type, so later instances skip the lookup at the early return above.
            LightSpriteName = sprite.CurrentSprite.name;
            LightOffset = lightTransform.localPosition;
            return true;
        }
    }
}
