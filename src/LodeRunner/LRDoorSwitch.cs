/*
 * Implements a floor switch that fires LRDoorSwitch.Activated when the runner stands idle on it
 * for SwapperWaitingTime. Ready waits for the runner, and Activating charges and can be cancelled
 * if the runner moves or stops being idle. After firing, the switch goes to NotReady, with its
 * sprite off and its light hidden. It returns to Ready only after LRDoorSwitchHaltTime has passed
 * and the runner has stayed off the switch for SwitchReactivateTime, fading the light back in. Any
 * switch that receives Activated while not charging also drops to NotReady.
 */
using System;
using System.Collections;
using UnityEngine;
using Melvezo;
using DarkTonic.MasterAudio;
using LodeRunner.Model;

namespace LodeRunner {
    public class LRDoorSwitch : EntityBase, IActiveMapEntity {

        [PrefabPool("LRDoorSwitch", "2DRoot/StageOrigin", null)]
        Transform tr = null;

        [PrefabPool("LRDoorSwitch", null, null)]
        tk2dSprite sprite = null;
        /// <summary>
        /// Light child sprite shared with blockTopLight and faded in by LightActivatingChore.
        /// </summary>
        [PrefabPool("LRDoorSwitch", null, null, ChildPath = "Light")]
        tk2dSprite lightSprite = null;

        [Part]
        BlockTopLight blockTopLight = null;

        const string ON_SPRITE = "T01_L2_Special_Move_ON";
        const string OFF_SPRITE = "T01_L2_Special_Move_OFF";

        public PointI Pos;

        FSM<State> fsm = new FSM<State>();
        /// <summary>
        /// Single reused message instance; doors handle it to toggle between their rail tiles.
        /// </summary>
        Activated activatedMsg = new Activated();

        [Injection]
        LightEnv lightEnv = null;
        [Injection]
        Runner runner = null;
        [Injection]
        OccupancyMap occupancyMap = null;

        /// <summary>
        /// Zero means the runner has not yet been seen off the switch since NotReady began;
        /// otherwise it holds the Time.time when the runner left.
        /// </summary>
        float runnerOutTime = 0.0f;

        Chore lightActivatingChore;

        ParticlePlayground.PlaygroundParticlesC activatingFx;

        public LRDoorSwitch() {}

        public void Setup(PointI pos) {
            BeginSetup();

            Pos = pos;
            // Released again in OnCleanup.
            occupancyMap.Occupy(this, Pos);

            blockTopLight.Setup(Pos, lightSprite);

            tr.name = "LRDoorSwitch";
            tr.localPosition = Coordinates.TileToWorld(Pos, -1.1f);

            tr.gameObject.SetActive(true);
            // Lets this object receive messages through its transform.
            tr.SetReceiver(this);

            sprite.FlipX = sprite.FlipY = false;
            sprite.color = lightEnv.DarkColor;
            sprite.SetOrderFromZ(-10.0f);

            fsm.Setup(this, State.Ready);

            EndSetup();
        }

        protected override void OnCleanup() {
            // Stops the fade coroutine and any charge effect still running before the occupancy is
            // released.
            Smart.Cleanup(ref lightActivatingChore);
            PlaygroundEx.Stop(ref activatingFx);

            occupancyMap.Unoccupy(this);
            fsm.Cleanup();
        }

        public override void Update() {
            fsm.Update();
        }

        //----------------------------------------------------------

        // Messages.
        public class Activated : MessageBase {}

        [Handler]
        void Handler(Activated msg) {
            // A switch in mid-charge keeps charging, and after dispatching it moves itself to
            // NotReady. Every other state is reset to NotReady, which restarts its halt and
            // runner-out waits.
            if (fsm.CurrentState == State.Activating) {
                return;
            }

            fsm.SwitchTo(State.NotReady);
        }

        //----------------------------------------------------------

        [FSM]
        void Ready(Initializing e) {
            // Runs in the Initializing phase and sets the top light according to whether the tile
            // above the switch is passable.
            bool passable = occupancyMap.IsPassable(Pos.NextTop);
            blockTopLight.SetLight(passable);
        }

        [FSM]
        void Ready(BeginState e) {
            sprite.SetSprite(ON_SPRITE);
            lightSprite.SetActive(true);
        }

        [FSM]
        void Ready(Updating e) {
            // Charging starts only when the runner both stands on the switch and is idle.
            if (Coordinates.IsOnSwitch(runner.Pos, Pos) && runner.IsIdle()) {
                fsm.SwitchTo(State.Activating);
            }
        }

        //----------------------------------------------------------

        [FSM]
        void Activating(BeginState e) {
            MasterAudio.PlaySound3DAtVector3("SwitchReady", Coordinates.TileToWorld(Pos));
            // The charge effect is kept so Activating's EndState can stop it on either exit path.
            activatingFx = PlayFX("FX_SpecialTile_Charge");
        }

        [FSM]
        void Activating(Updating e) {
            // Check cancellation.
            if (!Coordinates.IsOnSwitch(runner.Pos, Pos) || !runner.IsIdle()) {
                // Cancelling stops the ready sound, plays the cancel effect and returns to Ready.
                MasterAudio.StopAllOfSound("SwitchReady");
                PlayFX("FX_SpecialTile_CancelCharge");
                fsm.SwitchTo(State.Ready);
            }

            // Action time.
            // 발동 전에 캔슬할 수 있는 대기시간.
            if (fsm.StateElapsedTime < StageOptions.SwapperWaitingTime) {
                return;
            }

            // 다른 스왑퍼 작동!
            activatedMsg.Dispatch();
            PlayFX("FX_SpecialTile_Action");
            fsm.SwitchTo(State.NotReady);
        }

        [FSM]
        void Activating(EndState e) {
            // Runs on every exit from Activating, whether it fired or was cancelled.
            PlaygroundEx.Stop(ref activatingFx);
        }

        //----------------------------------------------------------

        [FSM]
        void NotReady(BeginState e) {
            sprite.SetSprite(OFF_SPRITE);
            lightSprite.SetActive(false);

            // Clears the runner-out timestamp so each NotReady period starts waiting afresh.
            runnerOutTime = 0.0f;
        }

        [FSM]
        void NotReady(Updating e) {
            // Wait runner to be out via switch.
            if (runnerOutTime == 0.0f) {
                // Stepping back onto the switch resets the timestamp, so the runner must stay off
                // for the whole interval.
                if (!Coordinates.IsOnSwitch(runner.Pos, Pos)) {
                    runnerOutTime = Time.time;
                }
            } else {
                if (Coordinates.IsOnSwitch(runner.Pos, Pos)) {
                    runnerOutTime = 0.0f;
                }
            }

            // Halt time.
            if (fsm.StateElapsedTime < StageOptions.LRDoorSwitchHaltTime) {
                // Minimum stay in NotReady, counted from entering the state, whatever the runner
                // does.
                return;
            }

            // Wait runner to be out platform.
            if (runnerOutTime == 0.0f || Time.time - runnerOutTime < StageOptions.SwitchReactivateTime) {
                // If the runner leaves at time T, Ready is reached no earlier than T plus
                // SwitchReactivateTime.
                return;
            }

            // Reactivate.
            if (lightActivatingChore == null) {
                // The chore is created once on first reactivation and re-executed on later ones.
                lightActivatingChore = Chore.Create(LightActivatingChore);
            }

            lightActivatingChore.Execute();
            fsm.SwitchTo(State.Ready);
        }

        IEnumerator LightActivatingChore() {
            // Fades the light from black to white over SwitchLightAnimTime on frame time. Halfway
            // through, rate 0.5 gives grey (0.5, 0.5, 0.5).
            TimeTracker tracker = TimeTracker.Create(StageOptions.SwitchLightAnimTime, ClockType.UnityFrameTime);
            while (!tracker.IsIntervalOver) {
                float rate = tracker.IntervalRate;
                lightSprite.color = new Color(rate, rate, rate);
                yield return null;
            }

            // Guarantees full white after the loop, because the last interval rate seen may be
            // below 1.
            lightSprite.color = Color.white;
        }

        ParticlePlayground.PlaygroundParticlesC PlayFX(string fxName) {
            // Spawns the effect at the top edge of the switch tile, one unit toward the camera.
            ParticlePlayground.PlaygroundParticlesC fx = PlaygroundEx.Play(fxName, Coordinates.MapToWorld(Pos.ToVector2() + Coordinates.TILE_TOP_OFFSET, -1.0f));
            // Hides every TileIcon_ child, then shows only the move icon.
            fx.transform.SetPrefixedChildrenActive("TileIcon_", false);
            fx.transform.SetChildActiveByName("TileIcon_Move", true);
            return fx;
        }

        // FSM.
        enum State {
            Ready,
            Activating,
            NotReady,
        }
    }
}
