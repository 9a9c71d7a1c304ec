/*
 * Entry portal that adds a second pooled light sprite, read from the prefab's "Parts0" child,
 * which moves and toggles together with the base effect. Setup chains effect, light and tile
 * initialisation, and placement also requires the Editor to report PortalIn in stock.
 */
using Melvezo;
using LodeRunner.Model;
using UnityEngine;

namespace LodeRunner
{
    [EntityListing(typeof(EditorEntity))]
    public class EditorPortalIn : EditorPortalEntity<EditorPortalIn>
    {
        [PrefabPool("LightUnit#2", "2DRoot/MapBase")]
        private tk2dSprite light;

        [PrefabPool("LightUnit#2")]
        private Transform lightTr;

        /// <summary>
        /// Static, so the child is read once for all entry portals.
        /// </summary>
        private static Vector3 lightOffset;

        private static string lightSpriteName;

        public EditorPortalIn()
        {

        }

        [Asset("PortalIn")]
        protected override Transform Prefab
        {
            get;
            set;
        }

        protected override bool OnSetup(TileRow tile)
        {
            // The && chain stops at the first failing step, so later steps do not run after an
            // earlier failure.
            return InitEffect() && InitLight() && InitTile(BlockType.PortalIn);
        }

        public override bool IsInstallable()
        {
            if (!Editor.IsInStock(BlockType.PortalIn, null))
            {
                return false;
            }

            return base.IsInstallable();
        }

        protected override void SetEffectActive(bool active)
        {
            // Every effect toggle from the base handlers also toggles the light, keeping the two
            // sprites in step.
            base.SetEffectActive(active);
            light.SetActive(active);
        }

        protected override void SetEffectPosition(PointI pos)
        {
            base.SetEffectPosition(pos);
            lightTr.localPosition = Coordinates.TileToWorld(pos, -5f) + lightOffset;
            light.SetOrderFromZ(-10f);
        }

        private bool InitLight()
        {
            if ((!string.IsNullOrEmpty(lightSpriteName)) || (ReadSpriteInfoFromChild("Parts0", out lightSpriteName, out lightOffset)))
            {
                light.SetSprite(lightSpriteName);
                light.SetActive(false);
                return true;
            }

            return false;
        }
    }
}
