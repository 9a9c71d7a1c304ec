/*
 * Handles a teleport entrance tile. When the runner stands idle on it for SwapperWaitingTime, it
 * asks through FindQuery for the PortalOut to use. It then dispatches Entered with both portals
 * and switches to Resting. Resting shows the off sprite and lasts until a Runner.PortalDrifted
 * message returns it to Ready. Leaving the tile or stopping being idle during the charge cancels
 * back to Ready.
 */
using System;
using System.Collections;
using UnityEngine;
using Melvezo;
using DarkTonic.MasterAudio;
using LodeRunner.Model;

namespace LodeRunner {
    /// <summary>
    /// Setup goes through ResettableEntity with the tile position as its argument; OnSetup returns
    /// true.
    /// </summary>
    public class PortalIn : ResettableEntity<PointI>, IActiveMapEntity {

        [PrefabPool("PortalIn", "2DRoot/StageOrigin", null)]
        Transform tr = null;

        [PrefabPool("PortalIn", null, null, ChildPath = "Tile")]
        tk2dSprite sprite = null;

        const string ON_SPRITE = "T01_L2_Special_Teleport_ON";
        const string OFF_SPRITE = "T01_L2_Special_Teleport_OFF";

        public PointI Pos;

        FSM<State> fsm = new FSM<State>();
        /// <summary>
        /// Both the message and the query are single reused instances whose fields are overwritten
        /// before each send.
        /// </summary>
        Entered enteredMsg = new Entered();
        FindQuery findQuery = new FindQuery();

        [Injection]
        LightEnv lightEnv = null;
        [Injection]
        Runner runner = null;
        [Injection]
        OccupancyMap occupancyMap = null;

        Chore lightActivatingChore;

        ParticlePlayground.PlaygroundParticlesC activatingFx;

        public PortalIn() {}

        /// <summary>
        /// Occupies the tile, places the transform and starts the state machine in Ready.
        /// </summary>
        protected override bool OnSetup(PointI pos) {
            Pos = pos;
            occupancyMap.Occupy(this, Pos);

            tr.localPosition = Coordinates.TileToWorld(Pos, -1.1f);

            tr.SetActive(true);

            sprite.color = lightEnv.DarkColor;
            sprite.SetOrderFromZ(-10.0f);

            fsm.Setup(this, State.Ready);

            return true;
        }

        protected override void OnCleanup() {
            Smart.Cleanup(ref lightActivatingChore);
            PlaygroundEx.Stop(ref activatingFx);

            occupancyMap.Unoccupy(this);
            fsm.Cleanup();
        }

        public override void Update() {
            fsm.Update();
        }

        //----------------------------------------------------------

        public class Entered : MessageBase {
            public PortalIn From;
            public PortalOut To;
        }

        public class FindQuery : QueryBase {
            public PortalIn From;
            [Reply]
            public PortalOut To;
        }

        [Handler]
        void Handler(Runner.PortalDrifted msg) {
            // Only Resting responds; a PortalDrifted arriving while Ready or Activating is
            // ignored.
            if (fsm.CurrentState == State.Resting) {
                fsm.SwitchTo(State.Ready);
            }
        }

        //----------------------------------------------------------

        [FSM]
        void Ready(BeginState e) {
            sprite.SetSprite(ON_SPRITE);
        }

        [FSM]
        void Ready(Updating e) {
            // Same start condition as the door switch: the runner is on the tile and idle.
            if (Coordinates.IsOnSwitch(runner.Pos, Pos) && runner.IsIdle()) {
                fsm.SwitchTo(State.Activating);
            }
        }

        //----------------------------------------------------------

        [FSM]
        void Activating(BeginState e) {
            MasterAudio.PlaySound3DAtVector3("SwitchReady", Coordinates.TileToWorld(Pos));
            // Stored so the EndState handler can stop it on every way out of Activating.
            activatingFx = PlayFX("FX_SpecialTile_Charge");
        }

        [FSM]
        void Activating(Updating e) {
            // Check cancellation.
            if (!Coordinates.IsOnSwitch(runner.Pos, Pos) || !runner.IsIdle()) {
                MasterAudio.StopAllOfSound("SwitchReady");
                PlayFX("FX_SpecialTile_CancelCharge");
                fsm.SwitchTo(State.Ready);
            }

            // Action time.
            // 발동 전에 캔슬할 수 있는 대기시간.
            if (fsm.StateElapsedTime < StageOptions.SwapperWaitingTime) {
                return;
            }

            // Find into.
            findQuery.From = this;
            // Query succeeds only if a handler sets Success. PortalOut's handler does so
            // unconditionally and names itself as To.
            if (!findQuery.Query()) {
                Debug.LogWarning("PortalIn.Activating(): Can't find the PortalOut.");
                // Without an exit the portal still rests and plays its effect, so it stays off
                // until a PortalDrifted arrives.
                fsm.SwitchTo(State.Resting);
                return;
            }

            // 포탈인, 아웃 동작!
            enteredMsg.From = this;
            enteredMsg.To = findQuery.To;
            enteredMsg.Dispatch();
            // Resting's BeginState plays the portal sound and action effect, so they run on both
            // the success and the failure paths.
            fsm.SwitchTo(State.Resting);
        }

        [FSM]
        void Activating(EndState e) {
            PlaygroundEx.Stop(ref activatingFx);
        }

        //----------------------------------------------------------

        [FSM]
        void Resting(BeginState e) {
            MasterAudio.PlaySound("ExecutePortal");

            PlayFX("FX_SpecialTile_Action_PortalIn");
            sprite.SetSprite(OFF_SPRITE);
        }

        [FSM]
        void Resting(EndState e) {
            // Light the switch.
            if (lightActivatingChore == null) {
                // The chore is created lazily on the first exit from Resting and re-executed on
                // each later exit.
                lightActivatingChore = Chore.Create(LightActivatingChore);
            }

            lightActivatingChore.Execute();
        }

        IEnumerator LightActivatingChore() {
            yield break;
        }

        ParticlePlayground.PlaygroundParticlesC PlayFX(string fxName) {
            // Same placement as the switch effect, but showing only the teleport icon.
            ParticlePlayground.PlaygroundParticlesC fx = PlaygroundEx.Play(fxName, Coordinates.MapToWorld(Pos.ToVector2() + Coordinates.TILE_TOP_OFFSET, -1.0f));
            fx.transform.SetPrefixedChildrenActive("TileIcon_", false);
            fx.transform.SetChildActiveByName("TileIcon_Teleport", true);
            return fx;
        }

        // FSM.
        enum State {
            Ready,
            Activating,
            Resting,
        }
    }
}
