/*
 * Handles a teleport exit tile. It answers every PortalIn.FindQuery with itself, whatever its own
 * state. When the runner drifts out onto the tile above it, the exit plays its effect and enters
 * NotReady. It returns to Ready once the runner has left the tile and stayed off it for
 * SwitchReactivateTime. Ready has no behaviour of its own, so the two states differ only in that
 * waiting logic.
 */
using System.Collections;
using UnityEngine;
using Melvezo;
using LodeRunner.Model;

namespace LodeRunner {
    public class PortalOut : EntityBase, IActiveMapEntity {

        [PrefabPool("PortalOut", "2DRoot/StageOrigin", null)]
        Transform tr = null;

        [PrefabPool("PortalOut", null, null, ChildPath = "Tile")]
        tk2dSprite sprite = null;

        public PointI Pos;

        FSM<State> fsm = new FSM<State>();

        [Injection]
        LightEnv lightEnv = null;
        [Injection]
        Runner runner = null;
        [Injection]
        OccupancyMap occupancyMap = null;

        /// <summary>
        /// Zero means the runner has not been seen off this tile since NotReady began; otherwise it
        /// holds the Time.time when the runner left.
        /// </summary>
        float runnerOutTime = 0.0f;

        Chore lightActivatingChore;

        ParticlePlayground.PlaygroundParticlesC activatingFx;

        public PortalOut() {}

        public void Setup(PointI pos) {
            BeginSetup();

            Pos = pos;
            occupancyMap.Occupy(this, Pos);

            tr.localPosition = Coordinates.TileToWorld(Pos, -1.1f);

            tr.SetActive(true);

            sprite.color = lightEnv.DarkColor;
            sprite.SetOrderFromZ(-10.0f);

            fsm.Setup(this, State.Ready);

            EndSetup();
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

        [Handler]
        void QueryHandler(PortalIn.FindQuery query) {
            // Overwrites To and sets Success, so the query ends with whichever handler writes
            // last.
            query.To = this;
            query.Success = true;
        }

        [Handler]
        void Handler(Runner.PortalDrifted msg) {
            // Only a drift ending on the tile directly above this portal counts as an arrival
            // here.
            if (msg.To == Pos.NextTop) {
                Vector3 fxPos = Coordinates.MapToWorld(Pos.ToVector2() + Coordinates.TILE_TOP_OFFSET, -1.0f);
                ParticlePlayground.PlaygroundParticlesC fx = PlaygroundEx.Play("FX_SpecialTile_Action_PortalOut", fxPos);
                // Tints the shared material with the stage's dark colour.
                fx.SetSharedMaterialPropertyRecursive("_Color", lightEnv.DarkColor);

                // Entered even if the portal is already NotReady, which restarts the runner-out
                // wait.
                fsm.SwitchTo(State.NotReady);
            }
        }

        //----------------------------------------------------------

        [FSM]
        void Ready(BeginState e) {}

        [FSM]
        void NotReady(BeginState e) {
            // Clears the runner-out timestamp so each NotReady period starts waiting afresh.
            runnerOutTime = 0.0f;
        }

        [FSM]
        void NotReady(Updating e) {
            // Wait runner to be out via switch.
            if (runnerOutTime == 0.0f) {
                // Stepping back onto the tile clears the timestamp, so the runner must stay off
                // for the whole interval.
                if (!Coordinates.IsOnSwitch(runner.Pos, Pos)) {
                    runnerOutTime = Time.time;
                }
            } else {
                if (Coordinates.IsOnSwitch(runner.Pos, Pos)) {
                    runnerOutTime = 0.0f;
                }
            }

            // Wait runner to be out platform.
            if (runnerOutTime == 0.0f || Time.time - runnerOutTime < StageOptions.SwitchReactivateTime) {
                // There is no halt time here, unlike the door switch, so only the runner-out
                // interval gates reactivation.
                return;
            }

            // Reactivate.
            if (lightActivatingChore == null) {
                lightActivatingChore = Chore.Create(LightActivatingChore);
            }

            // The chore is created once and re-executed on each reactivation.
            lightActivatingChore.Execute();
            fsm.SwitchTo(State.Ready);
        }

        IEnumerator LightActivatingChore() {
            yield break;
        }

        // FSM.
        enum State {
            Ready,
            NotReady,
        }
    }
}
