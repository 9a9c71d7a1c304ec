/*
 * Runs one guard on the tile map as a finite-state machine. The guard takes moves from an AI
 * controller or from the Command methods. OnSetup picks the AI, the view skeletons and the
 * starting state. Each Update lets the AI issue commands, then advances the FSM, then refreshes
 * the view and the pulsing angry tint. Command methods check a move against the occupancy map and
 * the moderator's guard-position reservations, set DestPos and switch state. The per-state
 * Updating handlers then step Pos toward DestPos each frame and hand off to Holding, Idle, Falling
 * or Trapped. Stage messages (filled holes, doors, attacks, alarms, gold capture) can blow the
 * guard up, trap it or wake it, and WaitingToRevive and Reviving take it off the map and bring it
 * back.
 */
using DarkTonic.MasterAudio;
using Melvezo;
using LodeRunner.Model;
using ParticlePlayground;
using Spine;
using UnityEngine;

namespace LodeRunner
{
    [EntityListing(typeof(Guard))]
    public class HumanGuard : Guard
    {
        // ============================================================
        // Inner Types
        // ============================================================
        protected enum State
        {
            /// <summary>
            /// Each value has private handler methods of the same name below, marked [FSM], for the
            /// events it reacts to.
            /// </summary>
            Sleeping,
            Idle,
            Holding,
            MovingLR,
            Jumping,
            MovingUD,
            Falling,
            Landing,
            BarGrabbing,
            Trapped,
            /// <summary>
            /// IsTrapped counts both Trapped and PreparingEscape as trapped.
            /// </summary>
            PreparingEscape,
            HoleEscaping,
            BeingUplifted,
            WaitingToRevive,
            Reviving,
            Explosion,
            GameOver
        }

        // ============================================================
        // Injections
        // ============================================================
        [Injection]
        private Stage stage;

        // ============================================================
        // Fields
        // ============================================================

        /// <summary>
        /// 플레이어가 직접 Guard를 제어했는지 여부
        /// </summary>
        private bool commanded;

        /// <summary>
        /// 상태 시작 포지션
        /// </summary>
        private Vector2 stateBeginPos;

        /// <summary>
        /// 구멍 탈출을 진행해도 되는지 여부
        /// </summary>
        private bool readyToEscape;

        /// <summary>
        /// 트랩된 곳의 위치
        /// </summary>
        private PointI lastTrapPos = TileMap.INVALID_POS;

        /// <summary>
        /// 금을 놓친 곳의 위치
        /// </summary>
        private PointI lastGoldReleasePos = TileMap.INVALID_POS;

        /// <summary>
        /// Guard의 상태 머신
        /// </summary>
        protected FSM<State> Fsm = new FSM<State>();

        /// <summary>
        /// 탈에 의해 잡혔는지 여부
        /// </summary>
        private bool isTaken = false;

        /// <summary>
        /// 옵션-부활 모드로 배치되었는지 여부
        /// </summary>
        private bool isDeployWithRevive = false;

        /// <summary>
        /// AI 제어기
        /// </summary>
        protected AI Ai = null;

        /// <summary>
        /// Sleeping FX
        /// </summary>
        private PlaygroundParticlesC sleepFx = null;

        /// <summary>
        /// Awaking FX
        /// </summary>
        private PlaygroundParticlesC awakeFx = null;

        /// <summary>
        /// 소지 골드 FX
        /// </summary>
        private PlaygroundParticlesC goldFx = null;

        /// <summary>
        /// 화남 FX
        /// </summary>
        private PlaygroundParticlesC angryFx = null;

        /// <summary>
        /// 무서움 FX
        /// </summary>
        private PlaygroundParticlesC fearFx = null;

        /// <summary>
        /// '?' FX
        /// </summary>
        private PlaygroundParticlesC whatFx = null;

        /// <summary>
        /// 화남 FX가 시작된 시점
        ///     - LightEnvironment의 색넣기 FX와의 타이밍을 맞추기 위해 Unscaled Time
        /// </summary>
        private float angryStartTime;

        #region Sent Messages

        /// <summary>
        /// 골드 놓침 메시지
        /// </summary>
        private GoldReleased goldReleasedMsg = new GoldReleased();

        /// <summary>
        /// 폭파 메시지
        /// </summary>
        private Boomed boomedMsg = new Boomed();

        /// <summary>
        /// 탈출 메시지
        /// </summary>
        private Exiled exiledMsg = new Exiled();

        /// <summary>
        /// 재시작 메시지
        /// </summary>
        private Revived revivedMsg = new Revived();

        #endregion

        // ============================================================
        // Implementation of Guard
        // ============================================================
        protected override bool OnSetup(MapData.DeployInfo info)
        {
            // If the model fails to initialize, setup stops before any AI, view or FSM is created,
            // and OnSetup reports failure.
            if (!InitializeModel(info))
                return false;

            InitializeAI();
            // The view gets two skeletons, built by adding a front and a side suffix to
            // Character.Skeleton.
            InitializeView(new string[] { Character.Skeleton + "FrontSpine", Character.Skeleton + "SideSpine" });

            if ((Character.Specialty & CharacterSpecialty.AwakeOnStart) != 0)
            {
                // An AwakeOnStart guard deployed after the stage has already started does not
                // appear idle. It starts in WaitingToRevive, and isDeployWithRevive makes that
                // state revive it on its first unpaused update, at DeployInfo.Pos instead of a
                // searched position.
                Fsm.Setup(this, stage.IsStarted ? State.WaitingToRevive : State.Idle);
                isDeployWithRevive = stage.IsStarted;
            }
            else
            {
                Fsm.Setup(this, State.Sleeping);
            }

            // Emotion FX are skipped for a revive deploy because Reviving applies fear or anger
            // itself when the guard appears.
            if (!isDeployWithRevive)
            {
                StageDirector director = GameSystem.FindModule<StageDirector>();

                // Fear wins over anger. Anger is applied only once the stage has started and a
                // StageDirector module exists and reports a timeout.
                if (Runner.IsHorrible)
                    DoFear();
                else if (stage.IsStarted && director != null && director.IsTimeout)
                    DoAngry();
            }

            CheckWhatFx();

            // The subclass hook runs last, after the AI, view and FSM are all set up.
            OnInitialize();
            return true;
        }

        protected override void OnCleanup()
        {
            // The guard leaves the moderator's reservations and the occupancy map before the FSM
            // is torn down.
            Ai.SafeCleanup();
            Moderator.UnoccupyGuardPosition(this);
            OccupancyMap.Unoccupy(this);
            Fsm.Cleanup(false);

            Spine.Cleanup();
            // Carried gold is dropped here directly, without a GoldReleased message.
            CarriedGold = null;

            PlaygroundEx.Stop(ref sleepFx);
            PlaygroundEx.Stop(ref awakeFx);
            PlaygroundEx.Stop(ref goldFx);
            PlaygroundEx.Stop(ref angryFx);
            PlaygroundEx.Stop(ref fearFx);
            PlaygroundEx.Stop(ref whatFx);
        }

        public override void Update()
        {
            // The AI runs before the FSM update, so any command it issues in a frame is in place
            // before the current state's Updating handler runs.
            ProcessAIControl();
            Fsm.Update();

            // View updates, debug info and the angry tint run only after the guard is initialized.
            if (IsInitialized)
            {
                UpdateView();
                DisplayDebugInfo();

                // 화난 상태
                if (IsAngry)
                {
                    // The sine runs over unscaled time, so the pulse keeps going under time
                    // scaling. The sine term ranges 0 to 2 with a period of 2/3 s, so the blend
                    // factor goes from 0 to 0.6. For example, 1/6 s after anger starts, sin(π/2) =
                    // 1, reapeatFoc = 2, and the color is 60% of the way from DarkColor to the
                    // fixed tint.
                    float reapeatFoc = Mathf.Sin((Time.unscaledTime - angryStartTime) * 3f * Mathf.PI) + 1f;
                    Spine.SetColor(Color.Lerp(LightEnv.DarkColor, new Color32(242, 76, 34, 255), reapeatFoc * 0.3f));
                }
            }
        }

        public override bool IsRunnerCatchable()
        {
            // An exiled guard, waiting to revive, can never catch the runner.
            if (IsExiled)
                return false;

            State runnerState = Fsm.CurrentState;

            // A guard dropping into a hole below it cannot catch the runner on the way down.
            if (runnerState == State.Falling && Map.Blocks[DestPos] == BlockType.Hole)
                return false;

            return true;
        }

        public override bool IsFalling()
        {
            return (Fsm.CurrentState == State.Falling);
        }

        public override bool IsMovingLR()
        {
            return (Fsm.CurrentState == State.MovingLR);
        }

        public override bool IsMovingUD()
        {
            return (Fsm.CurrentState == State.MovingUD);
        }

        public override bool IsGoldCapturable()
        {
            // The GoldUncapturable flag overrides everything. Otherwise the guard must be
            // empty-handed and must not be standing on the tile where it last released gold, so it
            // cannot pick up the gold it just dropped.
            if ((Character.Specialty & CharacterSpecialty.GoldUncapturable) != 0)
                return false;
            else
                return ((CarriedGold == null) && (lastGoldReleasePos != TilePos));
        }

        public override bool IsTrapped()
        {
            // Both the waiting phase and the escape animation phase count as trapped.
            return (Fsm.CurrentState == State.Trapped || Fsm.CurrentState == State.PreparingEscape);
        }

        public override bool IsHoleEscaping()
        {
            return (Fsm.CurrentState == State.HoleEscaping);
        }

        public override MoveAspect GetMoveAspect()
        {
            MoveAspect moveAspect = this.MoveAspect;

            // Standing directly above the hole it was last trapped in adds HoldableAboveHole to
            // the move aspect. This lasts until lastTrapPos is cleared by a move, a jump or that
            // hole being filled.
            if (lastTrapPos.NextTop == TilePos)
                moveAspect |= MoveAspect.HoldableAboveHole;

            return moveAspect;
        }

        public override void LookAt(bool isLeft)
        {
            IsLeft = isLeft;
            // Facing and the skeleton flip are kept in step.
            Spine.SkeletonFlipX = isLeft;
        }

        public override bool IsUserControllable()
        {
            State state = Fsm.CurrentState;

            // Only Idle, Holding, MovingLR, MovingUD and Explosion fall through this check. A
            // guard already moving can therefore be redirected, subject to the exact-tile check
            // below.
            if (state == State.Sleeping || state == State.Falling || state == State.Landing ||
                state == State.BarGrabbing || state == State.Trapped || state == State.Jumping ||
                state == State.PreparingEscape || state == State.HoleEscaping || state == State.BeingUplifted ||
                state == State.WaitingToRevive || state == State.Reviving || state == State.GameOver)
                return false;

            //--------------------------------------------------------------------
            // About Being Uplifted
            //
            // * Idle 상태가 아닐 때 UD Door이 닫혔다면, 
            //   캐릭터가 타일 사이에 놓이게 될 수 있다.
            //   이 상태에서 Dest Pos가 맞지 않으면, 어색한 동작 가능성이 크므로,
            //   타일 중앙에서 벗어난 경우에는 컨트롤이 안되게 했다.
            //--------------------------------------------------------------------
            if (!Coordinates.IsAtExactTile(Pos))
                return false;

            return true;
        }

        public override bool IsAbleToCommandLeft()
        {
            if (!IsUserControllable())
                return false;

            // Horizontal moves also need an integral y, and vertical moves an integral x, so the
            // guard never leaves the grid line of the move.
            if (!OccupancyMap.IsAbleToMoveLeft(Pos, GetMoveAspect()))
                return false;

            if (!MathfEx.IsInt(Pos.y))
                return false;

            // The last check on the target tile is left to CheckDestPos.
            return CheckDestPos(Coordinates.ToLeftTile(Pos));
        }

        public override bool CommandLeft()
        {
            // Facing is set before the check, so the guard turns toward a refused command.
            IsLeft = true;

            if (!IsAbleToCommandLeft())
                return false;

            DestPos = Coordinates.ToLeftTile(Pos);
            // Holding clears commanded on entry and drops to Idle on its first update unless a new
            // command sets it again.
            commanded = true;

            // MovingLR then steps Pos toward DestPos and switches to Holding on arrival.
            Fsm.SwitchTo(State.MovingLR);
            return true;
        }

        public override bool IsAbleToCommandRight()
        {
            if (!IsUserControllable())
                return false;

            if (!OccupancyMap.IsAbleToMoveRight(Pos, GetMoveAspect()))
                return false;

            if (!MathfEx.IsInt(Pos.y))
                return false;

            return CheckDestPos(Coordinates.ToRightTile(Pos));
        }

        public override bool CommandRight()
        {
            IsLeft = false;

            if (!IsAbleToCommandRight())
                return false;

            DestPos = Coordinates.ToRightTile(Pos);
            commanded = true;

            Fsm.SwitchTo(State.MovingLR);
            return true;
        }

        public override bool IsAbleToCommandUp()
        {
            if (!IsUserControllable())
                return false;

            // Up and down moves ask the occupancy map without the move aspect, unlike left and
            // right.
            if (!OccupancyMap.IsAbleToMoveUp(Pos))
                return false;

            if (!MathfEx.IsInt(Pos.x))
                return false;

            return CheckDestPos(Coordinates.ToTopTile(Pos));
        }

        public override bool CommandUp()
        {
            if (!IsAbleToCommandUp())
                return false;

            DestPos = Coordinates.ToTopTile(Pos);
            commanded = true;

            Fsm.SwitchTo(State.MovingUD);
            return true;
        }

        public override bool IsAbleToCommandDown()
        {
            if (!IsUserControllable())
                return false;

            if (!OccupancyMap.IsAbleToMoveDown(Pos))
                return false;

            if (!MathfEx.IsInt(Pos.x))
                return false;

            return CheckDestPos(Coordinates.ToBottomTile(Pos));
        }

        public override bool CommandDown()
        {
            if (!IsAbleToCommandDown())
                return false;

            DestPos = Coordinates.ToBottomTile(Pos);
            commanded = true;

            // A downward move is either a ladder climb or a fall. Any other answer from
            // GetDownMoveAction is treated as unreachable and refuses the command.
            switch (OccupancyMap.GetDownMoveAction(Pos))
            {
                case DownMoveAction.Ladder:
                    Fsm.SwitchTo(State.MovingUD);
                    return true;
                case DownMoveAction.Falling:
                    Fsm.SwitchTo(State.Falling);
                    return true;
                default:
                    Debug.LogError("BasicRunner.CommandDown(): Can't reach here");
                    return false;
            }
        }

        public override bool IsAbleToCommandJumpLeft()
        {
            // A jump spans two tiles: the adjacent middle tile must be a gap and the one past it
            // is the landing tile.
            PointI leftTilePos = Coordinates.ToLeftTile(Pos);
            if (!IsJumpableTo(TilePos, leftTilePos, leftTilePos.NextLeft))
                return false;

            return true;
        }

        public override bool CommandJumpLeft()
        {
            IsLeft = true;

            if (!IsAbleToCommandJumpLeft())
                return false;

            // The jump destination is two tiles over. Jumping reserves that tile in its
            // BeginState.
            DestPos = Coordinates.ToLeftTile(Pos).NextLeft;
            commanded = true;

            Fsm.SwitchTo(State.Jumping);
            return true;
        }

        public override bool IsAbleToCommandJumpRight()
        {
            PointI rightTilePos = Coordinates.ToRightTile(Pos);
            if (!IsJumpableTo(TilePos, rightTilePos, rightTilePos.NextRight))
                return false;

            return true;
        }

        public override bool CommandJumpRight()
        {
            IsLeft = false;

            if (!IsAbleToCommandJumpRight())
                return false;

            DestPos = Coordinates.ToRightTile(Pos).NextRight;
            commanded = true;

            Fsm.SwitchTo(State.Jumping);
            return true;
        }

        public override bool IsAbleToCommandHopLeftUp()
        {
            // Hop commands are never available to this guard. Each of the four hop pairs returns
            // false.
            return false;
        }

        public override bool CommandHopLeftUp()
        {
            return false;
        }

        public override bool IsAbleToCommandHopLeftDown()
        {
            return false;
        }

        public override bool CommandHopLeftDown()
        {
            return false;
        }

        public override bool IsAbleToCommandHopRightUp()
        {
            return false;
        }

        public override bool CommandHopRightUp()
        {
            return false;
        }

        public override bool IsAbleToCommandHopRightDown()
        {
            return false;
        }

        public override bool CommandHopRightDown()
        {
            return false;
        }

        #region Handlers

        [Handler]
        private void Handler(Stage.Finished msg)
        {
            // A finished stage and a dead runner both freeze the guard in GameOver.
            Fsm.SwitchTo(State.GameOver);
        }

        [Handler]
        private void Handler(Judge.RunnerDied msg)
        {
            Fsm.SwitchTo(State.GameOver);
        }

        /// <summary>
        /// 구덩이가 메워진 경우
        /// </summary>
        [Handler]
        private void Handler(Hole.Filled msg)
        {
            // A hole filled on the guard's tile or its destination destroys it. If the filled hole
            // is instead directly below and is the hole it was last trapped in, lastTrapPos is
            // cleared so HoldableAboveHole no longer applies.
            if (msg.Pos == DestPos || msg.Pos == TilePos)
            {
                Boom();
                SwitchWaitingToRevive();
            }
            else
            {
                if (msg.Pos == TilePos.NextBottom && msg.Pos == lastTrapPos)
                    lastTrapPos = TileMap.INVALID_POS;
            }
        }

        /// <summary>
        /// 포탈이 드리프트된 경우
        /// </summary>
        [Handler]
        private void Handler(Runner.PortalDrifted msg)
        {
            // Taxi distance of 1 or less covers the guard's own tile and its four orthogonal
            // neighbors. For example, a guard at (3,4) explodes for a drift to (4,4), distance 1,
            // but not to (4,5), distance 2.
            int taxiDiatance = TilePos.TaxiDistance(msg.To);
            if (taxiDiatance <= 1)
            {
                Boom();
                SwitchWaitingToRevive();
            }
        }

        /// <summary>
        /// 좌우 문이 움직인 경우
        /// </summary>
        [Handler]
        private void Handler(LRDoor.Move msg)
        {
            if (msg.Pos == TilePos)
            {
                Boom();
                SwitchWaitingToRevive();
            }
        }

        /// <summary>
        /// 상하 문이 올라간 경우
        /// </summary>
        [Handler]
        private void Handler(UDDoor.UpLifted msg)
        {
            // An up-door rising on the guard's tile carries it up one tile in BeingUplifted.
            if (msg.Pos == TilePos)
                Fsm.SwitchTo(State.BeingUplifted);
        }

        /// <summary>
        /// 스파인 애니메이션이 끝난 경우
        /// </summary>
        [Handler(Filter.This)]
        private void Handler(SpineAssistant.AnimationCompleted msg)
        {
            // Filter.This limits this to the guard's own animations.
            switch (SpineMotionUtil.From(msg.AnimName))
            {
                case SpineMotion.Land:
                    {
                        // A Land animation finishing during an uplift must not interrupt the lift.
                        if (Fsm.CurrentState != State.BeingUplifted)
                            Fsm.SwitchTo(State.Idle);
                        break;
                    }

                case SpineMotion.BarGrab:
                    {
                        Fsm.SwitchTo(State.Idle);
                        break;
                    }

                case SpineMotion.ReadyToEscape:
                    {
                        // PreparingEscape waits for this flag before trying to leave the hole.
                        readyToEscape = true;
                        break;
                    }

                case SpineMotion.Birth:
                    {
                        // Birth ends both waking and reviving. The guard idles if its tile can
                        // hold it and it is not on top of an active guard; otherwise it starts
                        // falling.
                        if (OccupancyMap.IsHoldable(TilePos, GetMoveAspect(), false) &&
                            !OccupancyMap.IsAboveActiveGuard(TilePos))
                            Fsm.SwitchTo(State.Idle);
                        else
                            Fsm.SwitchTo(State.Falling);
                        break;
                    }
            }
        }

        /// <summary>
        /// 골드를 캡쳐한 경우
        /// </summary>
        [Handler]
        private void Handler(Judge.GoldCaptured msg)
        {
            if (msg.Captor == this)
            {
                // The gold skin and the gold FX, parented to the skeleton root half a tile below,
                // mark the carried gold until ClearCarriedGold undoes both.
                CarriedGold = msg.Gold;
                Spine.SetSkin(Character.Skin + "_gotgold");

                goldFx = PlaygroundEx.Play("FX_GoldGuard", Spine.RootTr, Coordinates.MapToWorld(new Vector2(0f, -0.5f)));
                goldFx.SetSharedMaterialPropertyRecursive("_Color", LightEnv.DarkColor);
            }
        }

        /// <summary>
        /// 알람이 울린 경우
        /// </summary>
        [Handler]
        private void Handler(StageDirector.CueAlarm msg)
        {
            // The awake FX is skipped here (skipFx true). The Sleeping-state handler for the same
            // message calls AwakeSleeping(false) instead.
            AwakeSleeping(true);
            DoAngry();
        }

        /// <summary>
        /// 캐릭터가 공격 당한 경우
        /// </summary>
        [Handler]
        private void Handler(Runner.Attacked msg)
        {
            if (msg.Target == this)
            {
                Boom();
                SwitchWaitingToRevive();
            }
        }

        /// <summary>
        /// 변신한 경우
        /// </summary>
        [Handler]
        private void Handler(Runner.Transformed msg)
        {
            // The '?' FX is re-evaluated on every transform. Fear is only added when the runner
            // becomes horrible and is not removed here otherwise.
            CheckWhatFx();

            if (!Runner.IsHorrible)
                return;

            DoFear();
        }

        /// <summary>
        /// 잡힘 메시지
        /// </summary>
        [Handler]
        private void Handler(Judge.RunnerCatched msg)
        {
            // Only the guard that caught the runner reacts, and only when the runner has the
            // disguise specialty. isTaken then holds it in WaitingToRevive while
            // Runner.IsKindGuard is true.
            if (msg.Catcher == this && Runner.HasSpecialty(CharacterSpecialty.CanDisguiseIfCaughtByGuard))
            {
                isTaken = true;
                SwitchWaitingToRevive();
            }
        }

        #endregion

        #region FSM States

        [FSM]
        private void Sleeping(Melvezo.Initializing e)
        {
            // The sleep motion is started in the Initializing event.
            PlayMotion(SpineMotion.Sleep, true);
        }

        [FSM]
        private void Sleeping(Melvezo.BeginState e)
        {
            // The ZZZ FX sits at the top of the guard's tile, at depth -1.
            Vector3 sleepFxPos = Coordinates.MapToWorld(Pos + Coordinates.TILE_TOP_OFFSET, -1.0f);
            sleepFx = PlaygroundEx.Play("FX_Emotion_ZZZ", sleepFxPos);
            sleepFx.SetSharedMaterialPropertyRecursive("_Color", LightEnv.DarkColor);
        }

        [FSM]
        private void Sleeping(Melvezo.Updating e)
        {
            // A sleeping guard still falls if nothing holds it.
            CheckFalling(DestPos);
        }

        [FSM]
        private void Sleeping(Melvezo.EndState e)
        {
            PlaygroundEx.Stop(ref sleepFx);
        }

        [FSM]
        private void Sleeping(Judge.GoldCollected msg)
        {
            // The two wake rules are exclusive. A guard without AwakeOnAllCollected wakes on any
            // gold pickup; a guard with it wakes only when all gold is collected.
            if ((Character.Specialty & CharacterSpecialty.AwakeOnAllCollected) != 0)
                return;

            AwakeSleeping(false);
        }

        [FSM]
        private void Sleeping(Stage.AllGoldCollected msg)
        {
            if ((Character.Specialty & CharacterSpecialty.AwakeOnAllCollected) == 0)
                return;

            AwakeSleeping(false);
        }

        [FSM]
        private void Sleeping(StageDirector.CueAlarm msg)
        {
            AwakeSleeping(false);
        }

        [FSM]
        private void Idle(Melvezo.BeginState e)
        {
            // The idle pose follows the block the guard is on: bar, ladder or ground.
            BlockType blockType = Map.GetBlock(TilePos);

            if (blockType == BlockType.Bar)
                PlayMotion(SpineMotion.BarIdle, false);
            else if (blockType == BlockType.Ladder)
                PlayMotion(SpineMotion.LadderIdle, false);
            else
                PlayMotion(SpineMotion.Standing, false);
        }

        [FSM]
        private void Idle(Melvezo.Updating e)
        {
            CheckFalling(DestPos);
        }

        [FSM]
        private void Holding(Melvezo.BeginState e)
        {
            commanded = false;
            // Arriving in Holding releases any tile the moderator reserved for this guard, such as
            // a jump landing, fall target or escape tile.
            Moderator.UnoccupyGuardPosition(this);
        }

        [FSM]
        private void Holding(Melvezo.Updating e)
        {
            if (commanded)
                return;

            Fsm.SwitchTo(State.Idle);
        }

        [FSM]
        private void MovingLR(Melvezo.Updating e)
        {
            // The step is clamped so Pos never passes DestPos. For example, Pos.x 3.9 with a step
            // of 0.2 toward 4 gives min(4.1, 4) = 4, which makes the exact equality check below
            // succeed.
            IsLeft = (DestPos.x < Pos.x);

            if (IsLeft)
                Pos = Pos.OverrideX(Mathf.Max((Pos.x - GetRunSpeed() * Time.deltaTime), DestPos.x));
            else
                Pos = Pos.OverrideX(Mathf.Min((Pos.x + GetRunSpeed() * Time.deltaTime), DestPos.x));

            CheckPosition();

            // 바 or 사다리 체크
            PointI targetDir = (IsLeft ? DestPos.NextRight : DestPos.NextLeft);
            BlockType targetHoldable = Map.GetBlock(targetDir);
            BlockType myBlock = Map.GetBlock(TilePos);

            if (myBlock == BlockType.Bar)
                PlayMotion(SpineMotion.BarMove, false);
            else if (targetHoldable == BlockType.Ladder && OccupancyMap.IsStandable(targetDir) == false)
                PlayMotion(SpineMotion.LadderSide, false);
            else
                PlayMotion(SpineMotion.Run, false);

            // 이동 완료 체크
            if (Pos.x == DestPos.x)
            {
                // Finishing a move clears the trap and gold-release marks, so HoldableAboveHole
                // stops applying and gold on this new tile can be captured.
                lastTrapPos = TileMap.INVALID_POS;
                lastGoldReleasePos = TileMap.INVALID_POS;
                Fsm.SwitchTo(State.Holding);
            }
        }

        [FSM]
        private void Jumping(Melvezo.BeginState e)
        {
            PointI tilePos = TilePos;
            PointI middleTilePos = IsLeft ? tilePos.NextLeft : tilePos.NextRight;
            // The landing tile is two tiles in the facing direction and is reserved before the
            // jump starts.
            PointI endTilePos = IsLeft ? middleTilePos.NextLeft : middleTilePos.NextRight;
            Moderator.OccupyGuardPosition(this, endTilePos);

            PlayMotion(SpineMotion.JumpReady, false);
        }

        [FSM]
        private void Jumping(Melvezo.Updating e)
        {
            // The guard moves only during the Jump motion, at twice run speed. During JumpReady it
            // only checks whether its own tile still holds it.
            if (Motion == SpineMotion.Jump)
            {
                IsLeft = (DestPos.x < Pos.x);

                if (IsLeft)
                    Pos = Pos.OverrideX(Mathf.Max((Pos.x - GetRunSpeed() * Time.deltaTime * 2f), DestPos.x));
                else
                    Pos = Pos.OverrideX(Mathf.Min((Pos.x + GetRunSpeed() * Time.deltaTime * 2f), DestPos.x));

                CheckPosition();

                if (Pos.x == DestPos.x)
                {
                    lastTrapPos = TileMap.INVALID_POS;
                    lastGoldReleasePos = TileMap.INVALID_POS;

                    // Falling at the landing tile takes priority over the JumpEnd motion.
                    if (!CheckFalling(DestPos))
                        PlayMotion(SpineMotion.JumpEnd, false);
                }
            }
            else
                CheckFalling(TilePos);
        }

        [FSM]
        private void Jumping(SpineAssistant.AnimationCompleted msg)
        {
            // The guard acts only on its own animation events.
            if (msg.Filter != this)
                return;

            switch (SpineMotionUtil.From(msg.AnimName))
            {
                // The jump runs JumpReady, then Jump, then JumpEnd, then Holding.
                case SpineMotion.JumpReady:
                    PlayMotion(SpineMotion.Jump, false);
                    break;
                case SpineMotion.JumpEnd:
                    Fsm.SwitchTo(State.Holding);
                    break;
            }
        }

        [FSM]
        private void MovingUD(Melvezo.Updating e)
        {
            // Smaller y is up, so this branch climbs and plays LadderUp. Falling increases y.
            if (DestPos.y < Pos.y)
            {
                Pos = Pos.OverrideY(Mathf.Max((Pos.y - GetRunSpeed() * Time.deltaTime), DestPos.y));
                CheckPosition();
                PlayMotion(SpineMotion.LadderUp, false);
            }
            else
            {
                Pos = Pos.OverrideY(Mathf.Min((Pos.y + GetRunSpeed() * Time.deltaTime), DestPos.y));
                CheckPosition();
                PlayMotion(SpineMotion.LadderDown, false);
            }

            if (Pos.y == DestPos.y)
                Fsm.SwitchTo(State.Holding);
        }

        [FSM]
        private void Falling(Melvezo.BeginState e)
        {
            // Falling goes one tile at a time. Gold is dropped on the current tile if the tile
            // below is a hole.
            DestPos = TilePos.NextBottom;

            if (Map.Blocks[DestPos] == BlockType.Hole)
                ReleaseGold(TilePos);

            // No fall motion is started while the stage is paused.
            if (!stage.IsPaused)
                PlayMotion(SpineMotion.Fall, false);
        }

        [FSM]
        private void Falling(Melvezo.Updating e)
        {
            // The clamp to DestPos.y makes the equality check below exact.
            Pos = Pos.OverrideY(Mathf.Min((Pos.y + GetFallSpeed() * Time.deltaTime), DestPos.y));
            CheckPosition();

            if (Pos.y != DestPos.y)
                return;

            // Reaching the last map row destroys the guard.
            if (TilePos.y == Map.Data.Size.y - 1)
            {
                Boom();
                SwitchWaitingToRevive();
                return;
            }

            BlockType destBlock = Map.GetBlock(DestPos);
            // A hole traps the guard unless its move aspect has MovableInHole.
            if (destBlock == BlockType.Hole && (GetMoveAspect() & MoveAspect.MovableInHole) == 0)
            {
                Fsm.SwitchTo(State.Trapped);
            }
            else if (OccupancyMap.IsHoldable(DestPos, GetMoveAspect(), stage.IsPaused))
            {
                // Landing while the stage is paused puts the guard back to sleep with only the
                // landing FX.
                if (stage.IsPaused)
                {
                    PlayLandEffect();
                    Fsm.SwitchTo(State.Sleeping);
                }
                else
                {
                    if (Map.GetBlock(DestPos) == BlockType.Bar)
                        Fsm.SwitchTo(State.BarGrabbing);
                    else
                        Fsm.SwitchTo(State.Landing);
                }
            }
            else
            {
                // If the landing tile cannot hold the guard, the fall goes on one tile further
                // when CheckDestPos allows it. Otherwise Pos stays equal to DestPos and this is
                // re-checked every frame.
                if (CheckDestPos(DestPos.NextBottom))
                    DestPos = DestPos.NextBottom;
            }
        }

        [FSM]
        private void Landing(Melvezo.BeginState e)
        {
            PlayMotion(SpineMotion.Land, false);
            PlayLandEffect();
        }

        [FSM]
        private void BarGrabbing(Melvezo.BeginState e)
        {
            PlayMotion(SpineMotion.BarGrab, false);
        }

        [FSM]
        private void Trapped(Melvezo.BeginState e)
        {
            // The hole is recorded for GetMoveAspect and Hole.Filled, and any gold is released on
            // the tile above the hole.
            lastTrapPos = DestPos;
            PlayMotion(SpineMotion.Trapped, false);

            ReleaseGold(DestPos.NextTop);

            CheckPosition();
        }

        [FSM]
        private void Trapped(Melvezo.Updating e)
        {
            // The guard stays still until GuardTrappingTime passes.
            if (Fsm.StateElapsedTime > StageOptions.GuardTrappingTime)
                Fsm.SwitchTo(State.PreparingEscape);
        }

        [FSM]
        private void PreparingEscape(Melvezo.BeginState e)
        {
            PlayMotion(SpineMotion.ReadyToEscape, false);
            readyToEscape = false;
        }

        [FSM]
        private void PreparingEscape(Melvezo.Updating e)
        {
            // The escape waits for the ReadyToEscape animation to finish. It then waits while the
            // hole or the tile above is filling, while a trampling runner stands above, or while
            // the tile above is brick.
            if (!readyToEscape)
                return;

            Hole targetHole = OccupancyMap.GetEntityAt<Hole>(DestPos);
            if (targetHole != null && targetHole.State == Hole.StateType.Filling)
                return;

            PointI topPos = DestPos.NextTop;

            Runner overlappingChar = OccupancyMap.GetEntityAt<Runner>(topPos);
            if (overlappingChar != null && overlappingChar.HasSpecialty(CharacterSpecialty.CanGuardTrample))
                return;

            if (Map.GetBlock(topPos) == BlockType.Brick)
                return;

            targetHole = OccupancyMap.GetEntityAt<Hole>(topPos);
            if (targetHole != null && targetHole.State == Hole.StateType.Filling)
                return;

            // Escape starts only if the moderator grants the tile above; otherwise this is retried
            // next frame.
            if (Moderator.OccupyGuardPosition(this, topPos))
                Fsm.SwitchTo(State.HoleEscaping);
        }

        [FSM]
        private void HoleEscaping(Melvezo.BeginState e)
        {
            stateBeginPos = Pos;
            DestPos = TilePos.NextTop;
            PlayMotion(SpineMotion.HoleClimb, false);
        }

        [FSM]
        private void HoleEscaping(Melvezo.Updating e)
        {
            // Progress is elapsed time scaled by the animation time scale over the track's end
            // time. For example, 0.5 s × 1.2 / 1.2 gives 0.5, half way up. It is clamped to 0..1,
            // so the climb ends exactly at DestPos.
            float elapsedTimeRatio = Fsm.StateElapsedTime * Spine.StateTimeScale / Spine.ActiveAnim.AnimationState.Tracks.Items[0].AnimationEnd;
            elapsedTimeRatio = Mathf.Clamp01(elapsedTimeRatio);
            Pos = Pos.OverrideY(Mathf.Lerp(stateBeginPos.y, DestPos.y, elapsedTimeRatio));

            CheckPosition();

            if (elapsedTimeRatio >= 1f)
                Fsm.SwitchTo(State.Holding);
        }

        [FSM]
        private void BeingUplifted(Melvezo.BeginState e)
        {
            stateBeginPos = Pos;
            DestPos = TilePos.NextTop;
        }

        [FSM]
        private void BeingUplifted(Melvezo.Updating e)
        {
            // The lift is eased with CubicInOut over the fixed UDDoor up-lift time, then the guard
            // goes to Idle.
            float ratio = Fsm.StateElapsedTime / AnimTimeOptions.UDDoor_UpLiftTime;
            Vector2 from = stateBeginPos;
            Vector2 to = DestPos.ToVector2();
            Pos = Vector2.Lerp(from, to, Melvezo.Easing.CubicInOut(ratio));

            CheckPosition();

            // 이동 완료 체크
            if (ratio >= 1f)
                Fsm.SwitchTo(State.Idle);
        }

        [FSM]
        private void WaitingToRevive(Melvezo.BeginState e)
        {
            // The guard is exiled, hidden and removed from both occupancy records before Exiled is
            // dispatched. Carried gold is then dropped without a GoldReleased message.
            IsExiled = true;
            Spine.Active = false;
            OccupancyMap.Unoccupy(this);
            Moderator.UnoccupyGuardPosition(this);
            PlaygroundEx.Stop(ref fearFx);
            PlaygroundEx.Stop(ref angryFx);
            PlaygroundEx.Stop(ref whatFx);

            exiledMsg.Guard = this;
            exiledMsg.Dispatch();

            ClearCarriedGold();
        }

        [FSM]
        private void WaitingToRevive(Melvezo.Updating e)
        {
            // 간수가 탈에 잡힘(Protos Specific)
            if (isTaken && Runner.IsKindGuard)
                return;

            // 간수가 잡힘
            if (!stage.IsPaused)
            {
                // Reviving waits for ReviveTime, unless the guard was deployed with revive. The
                // timer does not advance the switch while the stage is paused.
                if (Fsm.StateElapsedTime > Character.ReviveTime || isDeployWithRevive)
                    Fsm.SwitchTo(State.Reviving);
            }
        }

        [FSM]
        private void Reviving(Melvezo.BeginState e)
        {
            isTaken = false;
            IsExiled = false;
            Spine.Active = true;

            //------------------------------------------------------------------
            // [Notice]
            //   Runner가 Guard보다 먼저 배치되는 것을 가정했다.
            //   만일, Guard가 먼저 배치된다면, 초기에 OccupancyMap에
            //   Entity 등록 순서가 당겨지는 부작용이 생긴다.
            //------------------------------------------------------------------

            PointI revivePos = isDeployWithRevive
                                   ? DeployInfo.Pos
                                   : OccupancyMap.FindRevivePosition();
            // The flag is reset, so later revives use FindRevivePosition.
            isDeployWithRevive = false;

            Pos = revivePos.ToVector2();
            DestPos = revivePos;

            // The guard is registered in both the occupancy map and the moderator at the revive
            // tile.
            OccupancyMap.Occupy(this, revivePos);
            Moderator.OccupyGuardPosition(this, revivePos);

            // When Birth completes, the animation handler chooses between Idle and Falling.
            PlayMotion(SpineMotion.Birth, false);

            var birthFx = PlaygroundEx.Play("FX_Rebirth", Coordinates.MapToWorld(Pos + Coordinates.TILE_BOTTOM_OFFSET));
            birthFx.SetSharedMaterialPropertyRecursive("_Color", LightEnv.DarkColor);

            // Anger is only re-applied if it was still set when the guard was exiled; fear
            // replaces it if the runner is horrible.
            if (Runner.IsHorrible)
                DoFear();
            else if (IsAngry)
                DoAngry();

            CheckWhatFx();
            UpdateView();

            revivedMsg.Guard = this;
            revivedMsg.Dispatch();
        }

        [FSM]
        private void GameOver(Melvezo.BeginState e)
        {
            // The guard keeps the motion it had when the game ended instead of changing pose.
            PlayMotion(Motion, false, true);
        }

        #endregion

        //=====================================================================
        // 기능
        //=====================================================================
        protected virtual void OnInitialize()
        {
        }

        protected virtual void ProcessAIControl()
        {
            // A guard with no AI only moves through direct commands.
            if (Ai != null)
                Ai.Control(this);
        }

        protected override void ApplyBlockAttr()
        {
            // The Floor condition is reset every call. It is set to the floor attribute of the
            // tile below only while running or falling.
            Spine.AddCondition("Floor", null);

            if (Fsm.CurrentState != State.MovingLR && Fsm.CurrentState != State.Falling)
                return;

            PointI tilePos = TilePos;
            TileRow tileInfo = Map.GetTileInfo(tilePos.NextBottom);
            if (tileInfo != null)
                Spine.AddCondition("Floor", tileInfo.FloorAttr);
        }

        protected override float GetRunSpeed()
        {
            // Run and fall speeds both scale with GetSpeedRatio.
            return CharacterOptions.GuardRunSpeed * GetSpeedRatio();
        }

        protected override float GetFallSpeed()
        {
            return CharacterOptions.GuardFallSpeed * GetSpeedRatio();
        }

        protected override void UpdateView()
        {
            base.UpdateView();

            // Only speed-adjustable motions follow the guard speed ratio; the others play at
            // normal speed.
            Spine.StateTimeScale = SpineMotionUtil.IsSpeedAdjustableMotion(Motion) ? AnimOptions.GuardAnimSpeed * GetSpeedRatio() : 1f;
        }

        private void InitializeAI()
        {
            // An AI name not in this list leaves Ai null.
            switch (Character.AI)
            {
                case "Classic":
                    Ai = new ClassicAI();
                    break;
                case "Smart":
                    Ai = new SmartAI();
                    break;
                case "Smarter":
                    Ai = new SmarterAI();
                    break;
                case "Cooperative":
                    Ai = new CooperativeAI();
                    break;
                case "Local":
                    Ai = new LocalAI();
                    break;
                case "Blind":
                    Ai = new BlindAI();
                    break;
                case "Limited":
                    Ai = new LimitedAI();
                    break;
            }

            if (Ai != null)
                Ai.Setup();
        }

        private void AwakeSleeping(bool skipFx = false)
        {
            // Waking works only from Sleeping and not during a Birth already playing, so repeated
            // wake triggers are ignored.
            if (Motion == SpineMotion.Birth || Fsm.CurrentState != State.Sleeping)
                return;

            PlaygroundEx.Stop(ref sleepFx);

            if (!skipFx)
            {
                Vector3 awakeFxPos = Coordinates.MapToWorld(Pos + Coordinates.TILE_TOP_OFFSET, -1f);
                awakeFx = PlaygroundEx.Play("FX_Emotion_Awake", awakeFxPos);
                awakeFx.SetSharedMaterialPropertyRecursive("_Color", LightEnv.DarkColor);
            }

            // Birth completion in the animation handler moves the guard out of Sleeping.
            PlayMotion(SpineMotion.Birth, false);
        }

        private void Boom()
        {
            // The explosion FX sits at the bottom of the tile. The Boomed message is dispatched
            // after the sound.
            Vector3 boomFxPos = Coordinates.MapToWorld(Pos + Coordinates.TILE_BOTTOM_OFFSET, -1f);

            var explosionFx = PlaygroundEx.Play("FX_Explosion", boomFxPos);
            explosionFx.SetSharedMaterialPropertyRecursive("_Color", LightEnv.DarkColor);

            MasterAudio.PlaySound("Explosion");

            boomedMsg.Guard = this;
            boomedMsg.Dispatch();
        }

        private bool IsJumpableTo(PointI startPos, PointI middlePos, PointI endPos)
        {
            // A jump needs the jump ability, a controllable state and an integral y.
            if (!IsJumpable)
                return false;

            if (!IsUserControllable())
                return false;

            if (!MathfEx.IsInt(Pos.y))
                return false;

            MoveAspect myMoveAspect = GetMoveAspect();
            // Ladder climbing is removed for the middle and end checks, so a ladder there does not
            // count as support or as a gap filler.
            MoveAspect checkMoveAspect = myMoveAspect & ~MoveAspect.LadderClimbable;

            // No guard may be on the middle or end tile, and the end tile must not be reserved by
            // the moderator.
            if (OccupancyMap.IsThere<Guard>(middlePos) || OccupancyMap.IsThere<Guard>(endPos) || Moderator.IsOccupiedByGuard(endPos))
                return false;

            // The end tile must be inside the map, the start tile must hold the guard, the middle
            // must not hold it, the end must, and both tiles must be open. For example, jumping
            // right from (2,5) needs (3,5) to be a gap and (4,5) to be solid footing.
            if (0 <= endPos.x && endPos.x < Map.Blocks.Width &&
                OccupancyMap.IsHoldable(startPos, myMoveAspect, false) &&
                OccupancyMap.IsHoldable(middlePos, checkMoveAspect, false) == false &&
                OccupancyMap.IsHoldable(endPos, checkMoveAspect, false) &&
                OccupancyMap.IsPathOpened(middlePos, checkMoveAspect, false) &&
                OccupancyMap.IsPathOpened(endPos, checkMoveAspect, false))
                return true;

            return false;
        }

        private void ReleaseGold(PointI releasePos)
        {
            // With no gold this does nothing. Otherwise the position is recorded so
            // IsGoldCapturable refuses gold on that tile.
            if (CarriedGold != null)
            {
                lastGoldReleasePos = releasePos;

                goldReleasedMsg.Gold = CarriedGold;
                goldReleasedMsg.Pos = releasePos;
                goldReleasedMsg.Dispatch();

                ClearCarriedGold();
            }
        }

        private void ClearCarriedGold()
        {
            CarriedGold = null;
            Spine.SetSkin(Character.Skin);

            PlaygroundEx.Stop(ref goldFx);
        }

        private bool CheckFalling(PointI pos)
        {
            // Falling starts only if the moderator grants the tile below. If it is refused, the
            // unsupported guard stays put and the check is retried next frame.
            if (!OccupancyMap.IsHoldable(pos, GetMoveAspect(), false) &&
                Moderator.OccupyGuardPosition(this, pos.NextBottom))
            {
                Fsm.SwitchTo(State.Falling);
                return true;
            }

            return false;
        }

        private void PlayLandEffect()
        {
            Vector3 landFxPos = Coordinates.MapToWorld(Pos + Coordinates.TILE_BOTTOM_OFFSET, -1f);

            var landFx = PlaygroundEx.Play("FX_Landing", landFxPos);
            landFx.SetSharedMaterialPropertyRecursive("_Color", LightEnv.DarkColor);
        }

        private void DoAngry()
        {
            // Anger is suppressed while the runner is horrible.
            if (Runner.IsHorrible)
                return;

            IsAngry = true;
            angryStartTime = Time.unscaledTime;

            angryFx = PlaygroundEx.Play("FX_Emotion_Angry", Spine.RootTr, Coordinates.TileToWorld(0, -1));
            angryFx.SetSharedMaterialPropertyRecursive("_Color", LightEnv.DarkColor);

            PlaygroundEx.Stop(ref awakeFx);
        }

        private void DoFear()
        {
            // Fear replaces anger and restores the base dark color that the angry tint was
            // overriding.
            if (IsAngry)
            {
                IsAngry = false;
                PlaygroundEx.Stop(ref angryFx);
                Spine.SetColor(LightEnv.DarkColor);
            }

            fearFx = PlaygroundEx.Play("FX_Emotion_Fear", Spine.RootTr, Coordinates.TileToWorld(0, -1));
            fearFx.SetSharedMaterialPropertyRecursive("_Color", LightEnv.DarkColor);
        }

        private void CheckWhatFx()
        {
            // The '?' FX shows only while the runner is a kind guard and this guard is on the map.
            if (Runner.IsKindGuard && !IsExiled)
            {
                whatFx = PlaygroundEx.Play("FX_Emotion_What", Spine.RootTr, Coordinates.TileToWorld(0, -1));
                whatFx.SetSharedMaterialPropertyRecursive("_Color", LightEnv.DarkColor);
            }
            else
            {
                PlaygroundEx.Stop(ref whatFx);
            }
        }

        private void SwitchWaitingToRevive()
        {
            // Destructible guards are cleaned up for good instead of waiting to revive.
            if ((Character.Specialty & CharacterSpecialty.Destructible) != 0)
                Cleanup();
            else
                Fsm.SwitchTo(State.WaitingToRevive);
        }
    }
}
