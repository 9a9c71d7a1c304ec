/*
 * Drives a door that slides between two adjacent tiles on a horizontal rail. ParsePosition picks
 * the pair of tiles at setup, and the state machine cycles through resting on the left, moving
 * right, resting on the right and moving left. A door switch's Activated message starts a move
 * only while the door is at rest and the runner is neither on nor heading to the target tile. Each
 * move turns the target tile Solid in the tile map at once and dispatches a Move message. The
 * transform is then eased over DoorAnimTime, and the matching rest state records the new tile in
 * the occupancy map.
 */
using UnityEngine;
using Melvezo;
using DarkTonic.MasterAudio;
using LodeRunner.Model;

namespace LodeRunner {
    public class LRDoor : EntityBase, IActiveMapEntity {

        [PrefabPool("LRDoor", "2DRoot/StageOrigin", null)]
        Transform tr = null;
        [PrefabPool("LRDoor", null, null)]
        Animator animator = null;

        /// <summary>
        /// Editor attribute that marks a horizontal rail tile; ParsePosition only pairs the door
        /// with neighbours carrying it.
        /// </summary>
        const string RAIL_H_ATTR = "RailH";

        /// <summary>
        /// LeftPos and RightPos are the two tiles the door alternates between; CurPos is whichever
        /// one it rests on, and is equal to both when no rail neighbour was found.
        /// </summary>
        public PointI LeftPos;
        public PointI RightPos;
        public PointI CurPos;

        FSM<State> fsm = new FSM<State>();
        /// <summary>
        /// One message instance is reused for every move; Pos is overwritten just before each
        /// dispatch.
        /// </summary>
        Move moveMsg = new Move();

        [Injection]
        LightEnv lightEnv = null;
        [Injection]
        TileMap map = null;
        [Injection]
        OccupancyMap occupancyMap = null;
        [Injection]
        Runner runner = null;

        public LRDoor() {}

        public void Setup(PointI pos) {
            BeginSetup();

            // Must run before the transform is placed and the state machine starts, since both
            // read CurPos and LeftPos.
            ParsePosition(pos);

            tr.name = "LRDoor";
            tr.localPosition = Coordinates.TileToWorld(CurPos, -1.0f);

            tr.gameObject.SetActive(true);

            // Ready.
            tr.SetColorRecusive(lightEnv.DarkColor);
            tr.SetOrderFromZRecursive(-10.0f);
            // With a left neighbour found, CurPos equals RightPos, so a door placed at (5,3) next
            // to a rail at (4,3) starts in BeingOnRight.
            fsm.Setup(this, IsOnLeft() ? State.BeingOnLeft : State.BeingOnRight);

            EndSetup();
        }

        /// <summary>
        /// Releases the occupancy recorded by the last rest state.
        /// </summary>
        protected override void OnCleanup() {
            fsm.Cleanup();
            occupancyMap.Unoccupy(this);
        }

        public override void Update() {
            fsm.Update();
        }

        /// <summary>
        /// True for either rail tile, whichever one the door currently sits on.
        /// </summary>
        public bool InRange(PointI pos) {
            return (pos == LeftPos || pos == RightPos);
        }

        //----------------------------------------------------------

        public class Move : MessageBase {
            /// <summary>
            /// Target tile of the move that has just started, sent when the door begins sliding
            /// rather than when it arrives.
            /// </summary>
            public PointI Pos;
        }

        /// <summary>
        /// Requests that arrive during MovingToRight or MovingToLeft match neither branch and are
        /// dropped.
        /// </summary>
        [Handler]
        void Handler(LRDoorSwitch.Activated msg) {
            if (fsm.CurrentState == State.BeingOnLeft) {
                if (IsMovableTo(RightPos)) {
                    fsm.SwitchTo(State.MovingToRight);
                }
            } else if (fsm.CurrentState == State.BeingOnRight) {
                if (IsMovableTo(LeftPos)) {
                    fsm.SwitchTo(State.MovingToLeft);
                }
            }
        }

        //----------------------------------------------------------

        [FSM]
        void BeingOnLeft(BeginState e) {
            // Marks the occupied tile Solid and frees the other one. This restates what the
            // preceding moving state already wrote, so entering this state directly from setup
            // also gives a consistent map.
            map.Blocks[LeftPos] = BlockType.Solid;
            map.Blocks[RightPos] = BlockType.Space;
            CurPos = LeftPos;
            occupancyMap.Occupy(this, CurPos);

            animator.Play("Idle");
        }

        //----------------------------------------------------------

        [FSM]
        void MovingToRight(BeginState e) {
            MasterAudio.PlaySound3DAtVector3("ExecuteDoor", Coordinates.TileToWorld(CurPos));

            // The map flips to the destination layout before the slide starts, so the destination
            // is blocked for the whole animation.
            map.Blocks[LeftPos] = BlockType.Space;
            map.Blocks[RightPos] = BlockType.Solid;

            animator.Play("Moving");

            ShowActivationFx();

            moveMsg.Pos = RightPos;
            moveMsg.Dispatch();
        }

        [FSM]
        void MovingToRight(Updating e) {
            // Fraction of DoorAnimTime elapsed since the move began. For example, 0.3 s into a 0.6
            // s move gives rate 0.5, which is passed through CubicInOut before lerping between the
            // tile centres.
            float rate = fsm.StateElapsedTime / StageOptions.DoorAnimTime;
            Vector2 from = LeftPos.ToVector2();
            Vector2 to = RightPos.ToVector2();
            Vector2 curPos = Vector2.Lerp(from, to, Easing.CubicInOut(rate));
            tr.localPosition = Coordinates.MapToWorld(curPos, -1.0f);

            // The rest state on arrival sets CurPos and the occupancy; until then CurPos still
            // holds the starting tile.
            if (rate >= 1.0f) {
                fsm.SwitchTo(State.BeingOnRight);
            }
        }

        //----------------------------------------------------------

        [FSM]
        void BeingOnRight(BeginState e) {
            map.Blocks[LeftPos] = BlockType.Space;
            map.Blocks[RightPos] = BlockType.Solid;
            CurPos = RightPos;
            occupancyMap.Occupy(this, CurPos);

            animator.Play("Idle");
        }

        //----------------------------------------------------------

        [FSM]
        void MovingToLeft(BeginState e) {
            MasterAudio.PlaySound3DAtVector3("ExecuteDoor", Coordinates.TileToWorld(CurPos));

            map.Blocks[LeftPos] = BlockType.Solid;
            map.Blocks[RightPos] = BlockType.Space;

            animator.Play("Moving");

            ShowActivationFx();

            moveMsg.Pos = LeftPos;
            moveMsg.Dispatch();
        }

        [FSM]
        void MovingToLeft(Updating e) {
            float rate = fsm.StateElapsedTime / StageOptions.DoorAnimTime;
            Vector2 from = RightPos.ToVector2();
            Vector2 to = LeftPos.ToVector2();
            Vector2 curPos = Vector2.Lerp(from, to, Easing.CubicInOut(rate));
            tr.localPosition = Coordinates.MapToWorld(curPos, -1.0f);

            if (rate >= 1.0f) {
                fsm.SwitchTo(State.BeingOnLeft);
            }
        }

        //----------------------------------------------------------

        void ParsePosition(PointI pos) {
            // The door must be placed on a rail tile; a missing rail only logs a warning and
            // parsing continues.
            CurPos = pos;

            TileRow tileRow = map.Data.GetTileRow(0, pos);
            if (tileRow == null || tileRow.EditorAttr != RAIL_H_ATTR) {
                Debug.LogWarning("LRDoor.ParsePosition(): LRDoor should be on SlideRail");
            }

            PointI pos2 = CurPos.NextLeft;
            if (map.Blocks.IsInside(pos2)) {
                TileRow tileRowL0 = map.Data.GetTileRow(0, pos2);
                TileRow tileRowL1 = map.Data.GetTileRow(1, pos2);
                // The left neighbour is taken only if its layer-1 tile is not another LRDoor, so
                // that two doors on one rail do not claim the same tile.
                if (tileRowL0 != null && tileRowL0.EditorAttr == RAIL_H_ATTR && (tileRowL1 == null || tileRowL1.Block != BlockType.LRDoor)) {
                    LeftPos = pos2;
                    RightPos = CurPos;
                    return;
                }
            }

            // The right neighbour is checked only for the rail attribute, not for another door.
            PointI pos3 = CurPos.NextRight;
            if (map.Blocks.IsInside(pos3)) {
                TileRow tileRowR0 = map.Data.GetTileRow(0, pos3);
                if (tileRowR0 != null && tileRowR0.EditorAttr == RAIL_H_ATTR) {
                    RightPos = pos3;
                    LeftPos = CurPos;
                    return;
                }
            }

            // Fallback with both ends equal to CurPos, so the door never visibly moves.
            Debug.LogError("LRDoor.ParsePosition(): LRDoor is not properly deployed with rail: " + CurPos);
            RightPos = LeftPos = CurPos;
        }

        bool IsOnLeft() {
            return (CurPos == LeftPos);
        }

        bool IsMovableTo(PointI pos) {
            // The runner's current tile and its destination tile both count, so the door cannot
            // close on a runner who is mid-step into the target.
            if (runner.DestPos == pos || runner.TilePos == pos) return false;

            return true;
        }

        void ShowActivationFx() {
            // Plays the action effect on the door's own transform with the move icon shown and the
            // door icon hidden.
            ParticlePlayground.PlaygroundParticlesC fx = PlaygroundEx.Play("FX_ActionTile", tr, Coordinates.MapToWorld(Coordinates.TILE_TOP_OFFSET));
            fx.SetChildActiveByName("ActionTileIcon_Move", true);
            fx.SetChildActiveByName("ActionTileIcon_Door", false);
        }

        // FSM.
        enum State {
            /// <summary>
            /// Ordered as a cycle: BeingOnLeft, MovingToRight, BeingOnRight, MovingToLeft, then
            /// back to the start.
            /// </summary>
            BeingOnLeft,
            MovingToRight,
            BeingOnRight,
            MovingToLeft,
        }
    }
}
