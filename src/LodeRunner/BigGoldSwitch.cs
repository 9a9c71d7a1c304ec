/*
 * A tile switch that occupies one map tile, shows a lit or dark top light and runs a three-state
 * machine. Ready waits until the runner stands idle on it. Activating plays a charge sound and
 * effect and needs the runner to stay idle there for the stage's waiting time. NotReady turns the
 * sprite off and calls GrowEffect on each Gold in turn, nearest first. Setup must run before
 * Update: it registers occupancy, places the view and starts the FSM in Ready, while OnCleanup
 * stops the charge effect, releases the tile and tears the FSM down.
 */
using System;
using System.Collections.Generic;
using DarkTonic.MasterAudio;
using Melvezo;
using ParticlePlayground;
using UnityEngine;

namespace LodeRunner
{
    public class BigGoldSwitch : EntityBase, IActiveMapEntity
    {
        #region // Constants & Types ---------------------------------------------
        /// <summary>
        /// Activating can fall back to Ready; nothing in this class switches out of NotReady, so a
        /// switch fires at most once per Setup.
        /// </summary>
        enum State
        {
            Ready,
            Activating,
            NotReady,
        }
        #endregion


        //===============================================================================
        // 선언
        //===============================================================================
        #region // Declarations ------------------------------------------------
        //----- 필수 의존성
        [Injection]              LightEnv             lightEnv;
        [Injection]              Runner               runner;
        [Injection]              OccupancyMap         occupancyMap;

        //-----
        [PrefabPool("BigGoldSwitch", "2DRoot/StageOrigin")] Transform tr;
        [PrefabPool("BigGoldSwitch")] tk2dSprite       sprite;
        [PrefabPool("BigGoldSwitch", ChildPath = "Light")] tk2dSprite lightSprite;

        //----- 옵션
        const string             ON_SPRITE = "T01_L2_Special_BigGold_ON";
        const string             OFF_SPRITE = "T01_L2_Special_BigGold_OFF";
        public PointI            Pos;

        //----- 유부품
        [Part] BlockTopLight     blockTopLight;

        //----- 내부 상태 멤버
        PlaygroundParticlesC     activatingFx;

        //----- FSM 정의
        FSM<State>               fsm = new FSM<State>();

        //----- 메시지
        Activated                activatedMsg = new Activated();
        #endregion

        //===============================================================================
        // 생성자
        //===============================================================================
        #region // Initialization ---------------------------------------------------
        public void Setup(PointI pos)
        {
            BeginSetup();

            //----- 뷰
            Pos = pos;
            // Registered here and released in OnCleanup; the two calls must stay paired.
            occupancyMap.Occupy(this, Pos);
            blockTopLight.Setup(Pos, lightSprite);
            tr.name = "BigGoldSwitch";
            tr.localPosition = Coordinates.TileToWorld(Pos, -1.1f);
            tr.gameObject.SetActive(true);
            tr.SetReceiver(this);
            sprite.FlipX = sprite.FlipY = false;
            sprite.color = lightEnv.DarkColor;
            // Sort order is taken from the transform's z set above, with -10 as the multiplier.
            sprite.SetOrderFromZ(-10.0f);

            //----- FSM, Events
            fsm.Setup(this, State.Ready);

            EndSetup();
        }

        protected override void OnCleanup()
        {
            PlaygroundEx.Stop(ref activatingFx);
            occupancyMap.Unoccupy(this);
            fsm.Cleanup(false);
        }

        public override void Update()
        {
            fsm.Update();
        }
        #endregion


        //===============================================================================
        // 일반
        //===============================================================================
        #region // Messages & Events ------------------------------------------------
        [FSM]
        void Ready(Initializing e)
        {
            // The initial light is strong when the tile above is passable and weak otherwise;
            // after this, BlockTopLight follows hole messages on its own.
            bool isTopPassable = occupancyMap.IsPassable(Pos.NextTop);
            blockTopLight.SetLight(isTopPassable);
        }
        [FSM]
        void Ready(BeginState e)
        {
            sprite.SetSprite(ON_SPRITE);
            lightSprite.SetActive(true);
        }
        [FSM]
        void Ready(Updating e)
        {
            // Both conditions are needed: walking across the switch without stopping does not
            // start a charge.
            if (Coordinates.IsOnSwitch(runner.Pos, Pos) && runner.IsIdle())
            {
                fsm.SwitchTo(State.Activating);
            }
        }

        [FSM]
        void Activating(BeginState e)
        {
             // The sound name must match the one stopped on cancel, or the charge sound keeps
             // playing after the runner leaves.
             MasterAudio.PlaySound3DAtVector3("SwitchReady", Coordinates.TileToWorld(Pos, 0.0f));
            activatingFx = PlayFX("FX_SpecialTile_Charge");
        }
        [FSM]
        void Activating(Updating e)
        {
            // 러너가 스위치 위에서 기다리다가 내려오거나 다른 동작을 한 경우
            if (!Coordinates.IsOnSwitch(runner.Pos, Pos) || !runner.IsIdle())
            {
                MasterAudio.StopAllOfSound("SwitchReady");
                PlayFX("FX_SpecialTile_CancelCharge");
                fsm.SwitchTo(State.Ready);
            }

            // 기다림이 충분하지 않은 경우
            if (fsm.StateElapsedTime < Model.StageOptions.SwapperWaitingTime)
            {
                return;
            }

            // 시간이 다 되서 액션 발생시킨 경우
            activatedMsg.Dispatch();
            PlayFX("FX_SpecialTile_Action");
            // Leaving Activating here also runs its EndState handler, which stops the charge
            // effect.
            fsm.SwitchTo(State.NotReady);
        }
        [FSM]
        void Activating(EndState e)
        {
            // Runs on every exit from Activating, both on cancel and on completion, so the charge
            // effect never outlives the state.
            PlaygroundEx.Stop(ref activatingFx);
        }

        [FSM]
        void NotReady(BeginState e)
        {
            sprite.SetSprite(OFF_SPRITE);
            lightSprite.SetActive(false);
        }
        [FSM]
        System.Collections.IEnumerator NotReady(Updating e)
        {
            var golds = EntitySystem.GetNewList<Gold>();

            // 가까운 골드부터 차례로 변환
            golds.Sort((Gold a, Gold b) => a.Pos.TaxiDistance(Pos) - b.Pos.TaxiDistance(Pos));
            int i = 0;
            while (golds.Count > i)
            {
                golds[i++].GrowEffect(true);
                yield return WaitFor.Seconds(0.06f);
            }
        }
        #endregion
        /// <summary>
        /// Carries no data; it is dispatched once, when Activating completes.
        /// </summary>
        public class Activated : MessageBase
        {
        }


        #region // Misc -----------------------------------------------------------
        /// <summary>
        /// Spawns the effect at the top of this tile, hides every child whose name starts with
        /// "TileIcon_" and then shows only the BigGold icon, so a shared effect prefab shows this
        /// tile's icon.
        /// </summary>
        ParticlePlayground.PlaygroundParticlesC PlayFX(string fxName)
        {
            PlaygroundParticlesC particle = PlaygroundEx.Play(fxName, Coordinates.MapToWorld(Pos.ToVector2() + Coordinates.TILE_TOP_OFFSET, -1.0f));
            particle.transform.SetPrefixedChildrenActive("TileIcon_", false);
            particle.transform.SetChildActiveByName("TileIcon_BigGold", true);
            return particle;
        }
        #endregion
    }
}
