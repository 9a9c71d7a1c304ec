/*
 * Drives the light sprite of a special tile, swapping it between a strong and a weak sprite name.
 * The owner calls Setup with the tile position and a sprite it owns, then SetLight to choose the
 * starting look. After that, the Hole message handlers keep it current. A hole constructed on the
 * tile directly above switches to the strong light, and one filling there switches to the weak
 * light. Messages for any other position leave the sprite alone.
 */
using UnityEngine;
using Melvezo;
using Spine;
using Spine.Unity;

namespace LodeRunner
{
    public class BlockTopLight : EntityBase
    {
        //===============================================================================
        // 선언
        //===============================================================================
        #region // Declarations ------------------------------------------------
        const string STRONG_LIGHT = "Light_SpecialTile_Enable";
        const string WEAK_LIGHT = "Light_SpecialTile_Enable2";
        /// <summary>
        /// The tile the block sits on; both handlers compare message positions with Pos.NextTop,
        /// not with Pos itself.
        /// </summary>
        public PointI Pos;
        public tk2dSprite LightSprite;
        #endregion

        //===============================================================================
        // 생성자
        //===============================================================================
        #region // Initialization ---------------------------------------------------

        public void Setup(PointI pos, tk2dSprite lightSprite)
        {
            BeginSetup();
            Pos = pos;
            LightSprite = lightSprite;
            EndSetup();
        }
        /// <summary>
        /// Empty because the sprite belongs to the caller (BigGoldSwitch passes its own light
        /// child), so nothing is released here.
        /// </summary>
        protected override void OnCleanup()
        {
        }
        #endregion


        //===============================================================================
        // 일반
        //===============================================================================
        #region // Properties -----------------------------------------------------
        #endregion

        #region // Message Handlers --------------------------------------
        public void SetLight(bool strong)
        {
            // true selects the strong light; BigGoldSwitch passes whether the tile above is
            // passable.
            LightSprite.SetSprite(strong ? STRONG_LIGHT : WEAK_LIGHT);
        }

        #endregion // Message Handlers

        //===============================================================================
        // 내부
        //===============================================================================
        #region // Message Handlers --------------------------------------
        [Handler]
        void Handler(Hole.Constructed msg)
        {
            // 무시
            if (msg.Pos != Pos.NextTop)
            {
                return;
            }

            // 액션
            LightSprite.SetSprite(STRONG_LIGHT);
        }
        /// <summary>
        /// Mirror of the Constructed handler: a hole filling above this block returns it to the
        /// weak light.
        /// </summary>
        [Handler]
        void Handler(Hole.Filling msg)
        {
            // 무시
            if (msg.Pos != Pos.NextTop)
            {
                return;
            }

            // 액션
            LightSprite.SetSprite(WEAK_LIGHT);
        }
        #endregion
        #region // Misc -----------------------------------------------------------
        #endregion
    }
}
