/*
 * Runs a four-legged guard in a tile-based stage, driven by a finite state machine over the State
 * enum. Each frame the AI may issue commands (sideways steps or diagonal hops), which set DestPos
 * and switch the state; the state handlers then move Pos toward DestPos, check for falling and
 * pick the next state. Message handlers react to stage events such as filled holes, doors, portal
 * drifts and runner attacks, usually by exploding the guard and moving it to WaitingToRevive, from
 * which Reviving looks for a spawn point below the deploy position. Tile occupancy is shared with
 * other entities through OccupancyMap and Moderator: a guard reserves a tile with Moderator before
 * falling or hopping into it, and releases both records when exiled or cleaned up. Carried gold
 * changes the skin and attaches a particle effect, and is dropped when the guard falls into a hole
 * or gets trapped.
 */
namespace LodeRunner {
    using Melvezo;
    using UnityEngine;
    using ParticlePlayground;
    using Spine.Unity;
    using LodeRunner.Model;

    /// <summary>
    /// 기동형 가드
    /// </summary>
    [EntityListing(typeof(Guard))]
    public class QuadrupedGuard : Guard {
        /// <summary>
        /// 상태
        /// </summary>
        protected enum State : int {
            /// <summary>
            /// Initial state unless the character has AwakeOnStart; left through AwakeSleeping
            /// (gold, all-gold or alarm messages) or by falling.
            /// </summary>
            Sleeping,
            Idle,
            /// <summary>
            /// Entered after a finished sideways step or a hop landing; drops back to Idle on its
            /// update unless a command has set commanded since it began.
            /// </summary>
            Holding,
            MovingLR,
            HoppingUp,
            HoppingDown,
            Falling,
            Landing,
            Trapped,
            /// <summary>
            /// Entered when an up-lift door rises under the guard; the guard is lerped one tile up,
            /// then goes to Idle.
            /// </summary>
            BeingUplifted,
            WaitingToRevive,
            Reviving,
            Explosion,
            GameOver,
        }

        /// <summary>
        /// Assigned through the Injection attribute, not in this class; only IsPaused is read, in
        /// Falling and WaitingToRevive.
        /// </summary>
        [Injection]
        private Stage stage;
        /// <summary>
        /// Calls the [FSM]-attributed methods named after the current state; CurrentState and
        /// StateElapsedTime drive most checks below.
        /// </summary>
        protected FSM<State> Fsm = new FSM<State>();
        /// <summary>
        /// Set true by every successful Command* call and cleared when Holding begins, so Holding
        /// can tell whether a new command arrived.
        /// </summary>
        private bool commanded;
        /// <summary>
        /// Hole tile where the guard was last trapped; while the guard stands directly above it,
        /// GetMoveAspect adds HoldableAboveHole. Reset after a completed sideways step, or when
        /// that hole, lying right under the guard, is filled.
        /// </summary>
        private PointI lastTrapPos = TileMap.INVALID_POS;
        /// <summary>
        /// Tile where carried gold was last dropped; IsGoldCapturable refuses while the guard still
        /// stands on this tile, so it does not pick up the gold it just released.
        /// </summary>
        private PointI lastGoldReleasePos = TileMap.INVALID_POS;
        /// <summary>
        /// Start point of the uplift interpolation, captured when BeingUplifted begins.
        /// </summary>
        private Vector2 stateBeginPos;
        protected AI Ai;
        /// <summary>
        /// Reused buffer that Reviving fills with the floor points around the spawn spot.
        /// </summary>
        private PointIList startFloorPoints = new PointIList();
        /// <summary>
        /// Set when this guard catches a runner that can disguise; while set and Runner.IsKindGuard
        /// holds, WaitingToRevive never advances to Reviving.
        /// </summary>
        private bool isTaken;
        private PlaygroundParticlesC sleepFx;
        private PlaygroundParticlesC goldFx;
        /// <summary>
        /// Message objects are created once and reused: their fields are overwritten before each
        /// Dispatch.
        /// </summary>
        private GoldReleased goldReleasedMsg = new GoldReleased();
        private Boomed boomedMsg = new Boomed();
        private Exiled exiledMsg = new Exiled();
        private Revived revivedMsg = new Revived();

        // ------------------------------------------
        // protected virtual
        // ------------------------------------------

        /// <summary>
        /// 초기화
        /// </summary>
        protected virtual void OnInitialize() { }

        /// <summary>
        /// AI 제어
        /// </summary>
        protected virtual void ProcessAIControl() {
            // Ai stays null when Character.AI names no known AI, and the guard then moves only
            // through commands issued from outside.
            if (Ai != null) {
                Ai.Control(this);
            }
        }

        /// <summary>
        /// 블록 속성 적용
        /// </summary>
        protected override void ApplyBlockAttr() {
            // The Floor condition is reset first, so any state other than MovingLR or Falling, or
            // a missing tile row, leaves no stale floor attribute behind.
            Spine.AddCondition("Floor", null);
            if (Fsm.CurrentState != State.MovingLR && Fsm.CurrentState != State.Falling) {
                return;
            }
            PointI t = TilePos;
            // The floor attribute comes from the tile row directly under the guard's tile.
            TileRow tileRow = Map.GetTileInfo(t.NextBottom);
            if (tileRow == null) {
                return;
            }
            Spine.AddCondition("Floor", tileRow.FloorAttr);
        }

        /// <summary>
        /// 달리기 속도 반환
        /// </summary>
        /// <returns>달리기 속도</returns>
        protected override float GetRunSpeed() {
            // The same speed ratio scales the fall speed and the animation time scale in
            // UpdateView, so at a ratio of 0.5 movement and speed-adjustable animations both run
            // at half rate.
            return CharacterOptions.QuadrupedRunSpeed * GetSpeedRatio();
        }

        /// <summary>
        /// 낙하 속도 반환
        /// </summary>
        /// <returns>낙하 속도</returns>
        protected override float GetFallSpeed() {
            return CharacterOptions.QuadrupedFallSpeed * GetSpeedRatio();
        }

        /// <summary>
        /// 뷰 갱신
        /// </summary>
        protected override void UpdateView() {
            base.UpdateView();
            // Motions that are not speed-adjustable always play at time scale 1.
            Spine.StateTimeScale = SpineMotionUtil.IsSpeedAdjustableMotion(Motion) ? AnimOptions.QuadGuardAnimSpeed * GetSpeedRatio() : 1;
        }

        // ------------------------------------------
        // Destructible
        // ------------------------------------------
        protected override bool OnSetup(MapData.DeployInfo info) {

            // A failed model setup returns before the AI, view and FSM are created.
            if(!InitializeModel(info)) {
                return false;
            }
            InitializeAI();
            InitializeView(new string[] { Character.Skeleton + "SideSpine" });
            // The AwakeOnStart bit selects the first state: Idle if set, otherwise Sleeping.
            Fsm.Setup(this, ((Character.Specialty & CharacterSpecialty.AwakeOnStart) != 0) ? State.Idle : State.Sleeping);
            OnInitialize();
            return true;
        }

        /// <summary>
        /// 정리
        /// </summary>
        protected override void OnCleanup() {
            // Both occupancy records (Moderator reservation and OccupancyMap) are released, along
            // with the FSM, view, gold reference and both particle effects.
            Ai.SafeCleanup();
            Moderator.UnoccupyGuardPosition(this);
            OccupancyMap.Unoccupy(this);
            Fsm.Cleanup();
            Spine.Cleanup();
            CarriedGold = null;
            PlaygroundEx.Stop(ref sleepFx);
            PlaygroundEx.Stop(ref goldFx);
        }

        /// <summary>
        /// 갱신
        /// </summary>
        public override void Update() {
            // The AI runs before the FSM update, so commands it issues are in place for this
            // frame's state handlers.
            ProcessAIControl();
            Fsm.Update();
            // The FSM update can call Cleanup (a Destructible guard in WaitingToRevive), so
            // IsInitialized is checked again before the view is touched.
            if (!IsInitialized) {
                return;
            }
            UpdateView();
            DisplayDebugInfo();
        }

        /// <summary>
        /// 러너가 잡을 수 있는지 검증
        /// </summary>
        /// <returns>결과</returns>
        public override bool IsRunnerCatchable() {
            // An exiled guard (exploded and waiting to revive) can never catch the runner.
            if (IsExiled) {
                return false;
            }
            State s = Fsm.CurrentState;
            // While falling toward a hole tile the guard cannot catch the runner; any other fall
            // still can.
            if (s == State.Falling) {
                if (Map.Blocks[DestPos] == BlockType.Hole) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 떨어지는 상태인지 검사
        /// </summary>
        /// <returns>결과</returns>
        public override bool IsFalling() {
            return Fsm.CurrentState == State.Falling;
        }

        /// <summary>
        /// 좌우로 이동하는 상태인지 검사
        /// </summary>
        /// <returns>결과</returns>
        public override bool IsMovingLR() {
            return Fsm.CurrentState == State.MovingLR;
        }

        /// <summary>
        /// 상하로 이동하는 상태인지 검사
        /// </summary>
        /// <returns>결과</returns>
        public override bool IsMovingUD() {
            // This guard has no vertical ladder movement: up, down and jump commands all refuse,
            // and it changes rows only by hopping or falling.
            return false;
        }

        /// <summary>
        /// 금 캡쳐 가능 검사
        /// </summary>
        /// <returns>결과</returns>
        public override bool IsGoldCapturable() {
            if ((Character.Specialty & CharacterSpecialty.GoldUncapturable) != 0) {
                return false;
            }
            // Both the specialty bit and the last drop tile block capture; once the guard leaves
            // that tile, the TilePos comparison no longer matches and capture is allowed again.
            return CarriedGold == null && lastGoldReleasePos != TilePos;
        }

        /// <summary>
        /// 함정에 빠진 상태인지 검사
        /// </summary>
        /// <returns>결과</returns>
        public override bool IsTrapped() {
            return Fsm.CurrentState == State.Trapped;
        }

        /// <summary>
        /// 홀 이탈 중인지 검사
        /// </summary>
        /// <returns>결과</returns>
        public override bool IsHoleEscaping() {
            return false;
        }

        /// <summary>
        /// 이동 속성 반환
        /// </summary>
        /// <returns>속성</returns>
        public override MoveAspect GetMoveAspect() {
            MoveAspect ma = MoveAspect;
            // 함정 직상단에서 홀 보유 가능
            PointI c = lastTrapPos;
            // The tile directly above the last trap hole may be held even though a hole lies
            // beneath it.
            if (c.NextTop == TilePos) {
                ma |= MoveAspect.HoldableAboveHole;
            }
            return ma;
        }

        /// <summary>
        /// 사용자 컨트롤 가능 검사
        /// </summary>
        /// <returns>결과</returns>
        public override bool IsUserControllable() {
            State s = Fsm.CurrentState;
            // Of the states, only Idle, Holding, MovingLR and Explosion accept commands.
            if (s == State.Sleeping
                || s == State.Falling
                || s == State.Landing
                || s == State.Trapped
                || s == State.HoppingUp
                || s == State.HoppingDown
                || s == State.BeingUplifted
                || s == State.WaitingToRevive
                || s == State.Reviving
                || s == State.GameOver
            ) {
                return false;
            }
            // Commands are accepted only when Pos lies exactly on a tile, so every step and hop
            // starts from a tile position.
            return Coordinates.IsAtExactTile(Pos);
        }

        /// <summary>
        /// 좌측 이동 명령 가능 검사
        /// </summary>
        /// <returns>결과</returns>
        public override bool IsAbleToCommandLeft() {
            if (!IsUserControllable()) {
                return false;
            }
            // Checks run in order: control allowed, something to stand on, a sideways path open
            // for the current move aspect, a whole-number y, then the base destination check.
            if (!OccupancyMap.IsStandable(TilePos)) {
                return false;
            }
            if (!OccupancyMap.IsAbleToMoveLeft(Pos, GetMoveAspect())) {
                return false;
            }
            if (!MathfEx.IsInt(Pos.y)) {
                return false;
            }
            return CheckDestPos(Coordinates.ToLeftTile(Pos));
        }

        /// <summary>
        /// 좌측 이동 명령
        /// </summary>
        /// <returns>결과</returns>
        public override bool CommandLeft() {
            // IsLeft is updated before the check, so even a refused command leaves the facing
            // changed.
            IsLeft = true;
            if (!IsAbleToCommandLeft()) {
                return false;
            }
            // MovingLR then walks Pos toward this tile each update and switches to Holding on
            // arrival.
            DestPos = Coordinates.ToLeftTile(Pos);
            commanded = true;
            Fsm.SwitchTo(State.MovingLR);
            return true;
        }

        /// <summary>
        /// 우측 이동 명령 가능 검사
        /// </summary>
        /// <returns>결과</returns>
        public override bool IsAbleToCommandRight() {
            if (!IsUserControllable()) {
                return false;
            }
            if (!OccupancyMap.IsStandable(TilePos)) {
                return false;
            }
            if (!OccupancyMap.IsAbleToMoveRight(Pos, GetMoveAspect())) {
                return false;
            }
            if (!MathfEx.IsInt(Pos.y)) {
                return false;
            }
            return CheckDestPos(Coordinates.ToRightTile(Pos));
        }

        /// <summary>
        /// 우측 이동 명령
        /// </summary>
        /// <returns>결과</returns>
        public override bool CommandRight() {
            IsLeft = false;
            if (!IsAbleToCommandRight()) {
                return false;
            }
            DestPos = Coordinates.ToRightTile(Pos);
            commanded = true;
            Fsm.SwitchTo(State.MovingLR);
            return true;
        }

        /// <summary>
        /// 상단 이동 명령 가능 검사
        /// </summary>
        /// <returns>결과</returns>
        public override bool IsAbleToCommandUp() {
            return false;
        }

        /// <summary>
        /// 상단 이동 명령
        /// </summary>
        /// <returns>결과</returns>
        public override bool CommandUp() {
            return false;
        }

        /// <summary>
        /// 하단 이동 명령 가능 검사
        /// </summary>
        /// <returns>결과</returns>
        public override bool IsAbleToCommandDown() {
            return false;
        }

        /// <summary>
        /// 하단 이동 명령
        /// </summary>
        /// <returns>결과</returns>
        public override bool CommandDown() {
            return false;
        }

        /// <summary>
        /// 좌측 점프 명령 가능 검사
        /// </summary>
        /// <returns>결과</returns>
        public override bool IsAbleToCommandJumpLeft() {
            return false;
        }

        /// <summary>
        /// 좌측 점프 명령
        /// </summary>
        public override bool CommandJumpLeft() {
            return false;
        }

        /// <summary>
        /// 우측 점프 명령 가능 검사
        /// </summary>
        /// <returns>결과</returns>
        public override bool IsAbleToCommandJumpRight() {
            return false;
        }

        /// <summary>
        /// 우측 점프 명령
        /// </summary>
        /// <returns>결과</returns>
        public override bool CommandJumpRight() {
            return false;
        }

        /// <summary>
        /// 좌측 상단 껑충 명령 가능 검사
        /// </summary>
        /// <returns>결과</returns>
        public override bool IsAbleToCommandHopLeftUp() {
            // For an up-left hop the middle tile is the one above the guard and the end tile is
            // left of that middle tile.
            PointI leftTopTile = Coordinates.ToTopTile(Pos);
            if (!IsHoppableTo(TilePos, leftTopTile, leftTopTile.NextLeft)) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 좌측 상단 껑충 명령
        /// </summary>
        /// <returns>결과</returns>
        public override bool CommandHopLeftUp() {
            IsLeft = true;
            if (!IsAbleToCommandHopLeftUp()) {
                return false;
            }
            // HoppingUp's BeginState recomputes DestPos from TilePos and IsLeft and reserves it
            // with Moderator.
            DestPos = Coordinates.ToTopTile(Pos).NextLeft;
            commanded = true;
            Fsm.SwitchTo(State.HoppingUp);
            return true;
        }

        /// <summary>
        /// 좌측 하단 껑충 명령 가능 검사
        /// </summary>
        public override bool IsAbleToCommandHopLeftDown() {
            // For a down-left hop the middle tile is the left neighbour and the end tile is the
            // one below it.
            PointI leftTile = Coordinates.ToLeftTile(Pos);
            if (!IsHoppableTo(TilePos, leftTile, leftTile.NextBottom)) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 좌측 하단 껑충 명령
        /// </summary>
        public override bool CommandHopLeftDown() {
            IsLeft = true;
            if (!IsAbleToCommandHopLeftDown()) {
                return false;
            }
            DestPos = Coordinates.ToLeftTile(Pos).NextBottom;
            commanded = true;
            Fsm.SwitchTo(State.HoppingDown);
            return true;
        }

        /// <summary>
        /// 우측 상단 껑충 명령 가능 검사
        /// </summary>
        /// <returns>결과</returns>
        public override bool IsAbleToCommandHopRightUp() {
            // Same shape as the up-left check, with the end tile to the right of the tile above.
            PointI rightTopTile = Coordinates.ToTopTile(Pos);
            if (!IsHoppableTo(TilePos, rightTopTile, rightTopTile.NextRight)) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 우측 상단 껑충 명령
        /// </summary>
        /// <returns>결과</returns>
        public override bool CommandHopRightUp() {
            IsLeft = false;
            if (!IsAbleToCommandHopRightUp()) {
                return false;
            }
            DestPos = Coordinates.ToTopTile(Pos).NextRight;
            commanded = true;
            Fsm.SwitchTo(State.HoppingUp);
            return true;
        }

        /// <summary>
        /// 우측 하단 껑충 명령 가능 검사
        /// </summary>
        public override bool IsAbleToCommandHopRightDown() {
            // Same shape as the down-left check, mirrored to the right neighbour.
            PointI rightTile = Coordinates.ToRightTile(Pos);
            if (!IsHoppableTo(TilePos, rightTile, rightTile.NextBottom)) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 우측 하단 껑충 명령
        /// </summary>
        public override bool CommandHopRightDown() {
            IsLeft = false;
            if (!IsAbleToCommandHopRightDown()) {
                return false;
            }
            DestPos = Coordinates.ToRightTile(Pos).NextBottom;
            commanded = true;
            Fsm.SwitchTo(State.HoppingDown);
            return true;
        }

        /// <summary>
        /// 주어진 방향으로 시선 설정
        /// </summary>
        /// <param name="isLeft">좌향 설정 여부</param>
        public override void LookAt(bool isLeft) {
            // Sets the flag and flips the skeleton at once; other paths that change IsLeft leave
            // the flip to the view update.
            IsLeft = isLeft;
            Spine.SkeletonFlipX = isLeft;
        }

        /// <summary>
        /// 스테이지 종료 핸들러
        /// </summary>
        [Handler]
        private void Handler(Stage.Finished msg) {
            // Stage end and runner death both freeze the guard in GameOver.
            Fsm.SwitchTo(State.GameOver);
        }

        /// <summary>
        /// 판정 대상 러너 사망 핸들러
        /// </summary>
        [Handler]
        private void Handler(Judge.RunnerDied msg) {
            Fsm.SwitchTo(State.GameOver);
        }

        /// <summary>
        /// 홀 필드 핸들러
        /// </summary>
        [Handler]
        private void Handler(Hole.Filled msg) {
            // A hole filled on the guard's tile or on its destination explodes the guard.
            if (msg.Pos == DestPos || msg.Pos == TilePos) {
                Boom();
                Fsm.SwitchTo(State.WaitingToRevive);
            }
            // Only when the filled hole is both directly under the guard and the remembered trap
            // is lastTrapPos forgotten, ending the HoldableAboveHole allowance.
            if (msg.Pos == TilePos.NextBottom && msg.Pos == lastTrapPos) {
                lastTrapPos = TileMap.INVALID_POS;
            }
        }

        /// <summary>
        /// 러너 포탈 드리프트 핸들러
        /// </summary>
        [Handler]
        private void Handler(Runner.PortalDrifted msg) {
            // Taxi distance counts steps along x plus along y, so 0 or 1 means the runner came out
            // on the guard's tile or one of its four neighbours; a diagonal arrival (distance 2)
            // is spared.
            int d = TilePos.TaxiDistance(msg.To);
            if (d <= 1) {
                Boom();
                Fsm.SwitchTo(State.WaitingToRevive);
            }
        }

        /// <summary>
        /// 이동 문 이동 핸들러
        /// </summary>
        [Handler]
        private void Handler(LRDoor.Move msg) {
            // A moving door entering the guard's tile explodes it.
            if (msg.Pos == TilePos) {
                Boom();
                Fsm.SwitchTo(State.WaitingToRevive);
            }
        }

        /// <summary>
        /// 상하 리프트 문 리프트업 핸들러
        /// </summary>
        [Handler]
        private void Handler(UDDoor.UpLifted msg) {
            // Late in a hop the uplift is ignored: after 0.2 s of a downward hop or 0.8 s of an
            // upward hop.
            if (Fsm.CurrentState == State.HoppingDown && Fsm.StateElapsedTime > 0.2f) {
                return;
            }
            if (Fsm.CurrentState == State.HoppingUp && Fsm.StateElapsedTime > 0.8f) {
                return;
            }
            if (msg.Pos == TilePos) {
                Fsm.SwitchTo(State.BeingUplifted);
            }
        }

        /// <summary>
        /// 애니메이션 완료 핸들러
        /// </summary>
        [Handler(Filter.This)]
        private void Handler(SpineAssistant.AnimationCompleted msg) {
            // Filter.This limits this to the guard's own animations. A finished Land goes to Idle
            // unless an uplift has already taken over.
            switch (SpineMotionUtil.From(msg.AnimName)) {
            case SpineMotion.Land:
                if (Fsm.CurrentState != State.BeingUplifted) {
                    Fsm.SwitchTo(State.Idle);
                }
                break;
            case SpineMotion.Birth:
                // After Birth the guard stays only if it can stand at DestPos and is not standing
                // on an active guard; otherwise it falls.
                if (OccupancyMap.IsStandable(DestPos) && !OccupancyMap.IsAboveActiveGuard(TilePos)) {
                    Fsm.SwitchTo(State.Idle);
                } else {
                    Fsm.SwitchTo(State.Falling);
                }
                break;
            }
        }

        /// <summary>
        /// 금 획득 핸들러
        /// </summary>
        [Handler]
        private void Handler(Judge.GoldCaptured msg) {
            // Only the named captor takes the gold; the skin gains the "_gotgold" suffix and a
            // gold effect is placed relative to the skeleton root.
            if (msg.Captor == (EntityBase)this) {
                CarriedGold = msg.Gold;
                Spine.SetSkin(Character.Skin + "_gotgold");
                goldFx = PlaygroundEx.Play("FX_GoldGuard", Spine.RootTr, Coordinates.MapToWorld(new Vector2(0, -0.3f), 0));
                goldFx.SetSharedMaterialPropertyRecursive("_Color", LightEnv.DarkColor);
            }
        }

        /// <summary>
        /// 러너 발견 핸들러
        /// </summary>
        [Handler]
        private void Handler(AI.RunnerDetected msg) {
            // AI messages reach every guard, so each checks that the message came from its own AI
            // instance.
            if (msg.Ai != Ai) {
                return;
            }
            IsAngry = true;
            PlaygroundParticlesC fx = PlaygroundEx.Play("FX_Emotion_Awake", Spine.RootTr, Coordinates.MapToWorld(new Vector2(0, -1), 0));
            fx.SetSharedMaterialPropertyRecursive("_Color", LightEnv.DarkColor);
        }

        /// <summary>
        /// 러너 사라짐 핸들러
        /// </summary>
        [Handler]
        private void Handler(AI.RunnerMissed msg) {
            if (msg.Ai != Ai) {
                return;
            }
            IsAngry = false;
        }

        /// <summary>
        /// 러너가 대상 타격 핸들러
        /// </summary>
        [Handler]
        private void Handler(Runner.Attacked msg) {
            // A hit aimed at this guard explodes it and starts the revive wait.
            if (msg.Target == (EntityBase)this) {
                Boom();
                Fsm.SwitchTo(State.WaitingToRevive);
            }
        }

        /// <summary>
        /// 러너 사로잡음 핸들러
        /// </summary>
        [Handler]
        private void Handler(Judge.RunnerCatched msg) {
            // Only a runner with CanDisguiseIfCaughtByGuard removes the catching guard; isTaken
            // then decides, together with Runner.IsKindGuard, whether it may revive.
            if (msg.Catcher == (EntityBase)this && Runner.HasSpecialty(CharacterSpecialty.CanDisguiseIfCaughtByGuard)) {
                isTaken = true;
                Fsm.SwitchTo(State.WaitingToRevive);
            }
        }

        /// <summary>
        /// 수면 상태 핸들러
        /// </summary>
        [FSM]
        private void Sleeping(Initializing e) {
            // The sleep motion is started looping.
            PlayMotion(SpineMotion.Sleep, true);
        }

        /// <summary>
        /// 수면 상태 핸들러
        /// </summary>
        [FSM]
        private void Sleeping(BeginState e) {
            // The ZZZ effect is placed above the tile and stopped in EndState, in AwakeSleeping
            // and in OnCleanup.
            Vector3 fxPos = Coordinates.MapToWorld(Pos + Coordinates.TILE_TOP_OFFSET, -1);
            sleepFx = PlaygroundEx.Play("FX_Emotion_ZZZ", fxPos);
            sleepFx.SetSharedMaterialPropertyRecursive("_Color", LightEnv.DarkColor);
        }

        /// <summary>
        /// 수면 상태 핸들러
        /// </summary>
        [FSM]
        private void Sleeping(Updating e) {
            // A sleeping guard still falls when the ground under it disappears.
            CheckFalling(DestPos);
        }

        /// <summary>
        /// 수면 상태 핸들러
        /// </summary>
        [FSM]
        private void Sleeping(EndState e) {
            PlaygroundEx.Stop(ref sleepFx);
        }

        /// <summary>
        /// 수면 상태 핸들러
        /// </summary>
        [FSM]
        private void Sleeping(Judge.GoldCollected msg) {
            // With AwakeOnAllCollected the guard ignores single gold pickups and wakes only on
            // AllGoldCollected; without it, any pickup wakes it.
            if ((Character.Specialty & CharacterSpecialty.AwakeOnAllCollected) != 0) {
                return;
            }
            AwakeSleeping();
        }

        /// <summary>
        /// 수면 상태 핸들러
        /// </summary>
        [FSM]
        private void Sleeping(Stage.AllGoldCollected msg) {
            if ((Character.Specialty & CharacterSpecialty.AwakeOnAllCollected) == 0) {
                return;
            }
            AwakeSleeping();
        }

        /// <summary>
        /// 수면 상태 핸들러
        /// </summary>
        [FSM]
        private void Sleeping(StageDirector.CueAlarm msg) {
            // A stage alarm cue wakes the guard regardless of specialty.
            AwakeSleeping();
        }

        /// <summary>
        /// 대기 상태 핸들러
        /// </summary>
        [FSM]
        private void Idle(Initializing e) {
            // Only sets Motion without playing it; BeginState then plays the standing motion.
            Motion = SpineMotion.Run;
        }

        /// <summary>
        /// 대기 상태 핸들러
        /// </summary>
        [FSM]
        private void Idle(BeginState e) {
            PlayMotion(SpineMotion.Standing);
        }

        /// <summary>
        /// 대기 상태 핸들러
        /// </summary>
        [FSM]
        private void Idle(Updating e) {
            // Idle also falls when its floor is removed.
            CheckFalling(DestPos);
        }

        /// <summary>
        /// 홀딩 상태 핸들러
        /// </summary>
        [FSM]
        private void Holding(BeginState e) {
            commanded = false;
        }

        /// <summary>
        /// 홀딩 상태 핸들러
        /// </summary>
        [FSM]
        private void Holding(Updating e) {
            // If no command has arrived since Holding began, the guard settles into Idle.
            if (!commanded) {
                Fsm.SwitchTo(State.Idle);
                return;
            }
        }

        /// <summary>
        /// 좌우이동 상태 핸들러
        /// </summary>
        [FSM]
        private void MovingLR(Updating e) {
            // The direction is derived again each frame from DestPos. Max/Min clamp the step so it
            // never overshoots: at x 4.9 with a 0.3 step toward 5, Min(5.2, 5) gives 5 exactly.
            IsLeft = DestPos.x < Pos.x;
            if (IsLeft) {
                Pos = Pos.OverrideX(Mathf.Max(Pos.x - GetRunSpeed() * Time.deltaTime, DestPos.x));
            } else {
                Pos = Pos.OverrideX(Mathf.Min(Pos.x + GetRunSpeed() * Time.deltaTime, DestPos.x));
            }
            CheckPosition();
            PlayMotion(SpineMotion.Run);
            // The clamp makes exact equality reliable; arrival clears both the trap and gold-drop
            // memories and goes to Holding.
            if (Pos.x == DestPos.x) {
                lastTrapPos = TileMap.INVALID_POS;
                lastGoldReleasePos = TileMap.INVALID_POS;
                Fsm.SwitchTo(State.Holding);
            }
        }

        /// <summary>
        /// 상단껑충이동 상태 핸들러
        /// </summary>
        [FSM]
        private void HoppingUp(BeginState e) {
            // The landing tile (up one row, then one column in the facing direction) is reserved
            // with Moderator before the hop animation starts.
            PointI trPos = TilePos;
            PointI topTile = trPos.NextTop;
            PointI nextTile = IsLeft ? topTile.NextLeft : topTile.NextRight;
            Moderator.OccupyGuardPosition(this, nextTile);
            DestPos = nextTile;
            PlayMotion(SpineMotion.HopUp);
        }

        /// <summary>
        /// 하단껑충이동 상태 핸들러
        /// </summary>
        [FSM]
        private void HoppingDown(BeginState e) {
            PointI trPos = TilePos;
            // The landing tile is the side neighbour's lower tile, reserved before the animation
            // starts.
            PointI nextTile = IsLeft ? trPos.NextLeft : trPos.NextRight;
            PointI nextTilesBottom = nextTile.NextBottom;
            Moderator.OccupyGuardPosition(this, nextTilesBottom);
            DestPos = nextTilesBottom;
            PlayMotion(SpineMotion.HopDown);
        }

        /// <summary>
        /// 껑충 상태 핸들러
        /// </summary>
        [FSM(State.HoppingUp)]
        [FSM(State.HoppingDown)]
        private System.Collections.IEnumerator Hopping(Updating e) {
            // The hop follows the first animation track: elapsed time times StateTimeScale is
            // compared with fractions of AnimationEnd. With AnimationEnd 1.0 and time scale 2,
            // this first phase ends after 0.325 s, and the guard may still fall during it.
            while (Fsm.StateElapsedTime * Spine.StateTimeScale < Spine.ActiveAnim.AnimationState.Tracks.Items[0].AnimationEnd * 0.65f) {
                if (CheckFalling(TilePos)) {
                    yield break;
                }
                UpdateGoldFXPos();
                yield return WaitFor.Update();
            }
            // When the destination row is lower (a downward hop) the middle is the tile above the
            // destination; otherwise it is the tile beside the destination, toward the start.
            PointI middlePos;
            if (TilePos.y < DestPos.y) {
                middlePos = DestPos.NextTop;
            } else {
                middlePos = DestPos.x > TilePos.x ? DestPos.NextLeft : DestPos.NextRight;
            }
            // If the middle tile is blocked at 65 % the hop is cancelled: DestPos returns to the
            // current tile and the guard goes Idle.
            if (!OccupancyMap.IsPassable(middlePos)) {
                DestPos = TilePos;
                Fsm.SwitchTo(State.Idle);
                yield break;
            }
            while (Fsm.StateElapsedTime * Spine.StateTimeScale < Spine.ActiveAnim.AnimationState.Tracks.Items[0].AnimationEnd * 0.8f) {
                UpdateGoldFXPos();
                yield return WaitFor.Update();
            }
            // At 80 % Pos jumps to the middle tile; from then on, a middle tile that becomes
            // impassable explodes the guard.
            Pos = middlePos.ToVector2();
            while (Fsm.StateElapsedTime * Spine.StateTimeScale < Spine.ActiveAnim.AnimationState.Tracks.Items[0].AnimationEnd) {
                UpdateGoldFXPos();
                CheckPosition();
                if (!OccupancyMap.IsPassable(middlePos)) {
                    Boom();
                    Fsm.SwitchTo(State.WaitingToRevive);
                }
                yield return WaitFor.Update();
            }
            // At the end Pos and the view snap to the destination, and the guard falls there if it
            // cannot stand.
            Pos = DestPos.ToVector2();
            SetViewPosition(Pos);
            if (CheckFalling(DestPos)) {
                yield break;
            }
            if (DestPos.y < TilePos.y) {
                PlayMotion(SpineMotion.HopDown_Land);
            } else {
                PlayMotion(SpineMotion.HopUp_Land);
            }
            // Updating with zero delta applies the new landing pose now, so the bone read for the
            // gold effect matches it this frame.
            Spine.ActiveAnim.Update(0);
            UpdateGoldFXPos();
            // Waits until the landing animation completes (handled below, switching to Holding) or
            // the ground drops away.
            while (true) {
                UpdateGoldFXPos();
                CheckPosition();
                yield return WaitFor.Update();
                if (CheckFalling(DestPos)) {
                    yield break;
                }
            }
        }

        /// <summary>
        /// 껑충 상태 핸들러
        /// </summary>
        [FSM(State.HoppingUp)]
        [FSM(State.HoppingDown)]
        private void Hopping(EndState e) {
            // Puts the gold effect back at its default offset after the hop moved it along the
            // root bone.
            if (goldFx != null) {
                goldFx.transform.localPosition = Coordinates.MapToWorld(new Vector2(0, -0.3f), 0);
            }
        }

        /// <summary>
        /// 껑충 상태 핸들러
        /// </summary>
        [FSM(State.HoppingUp)]
        [FSM(State.HoppingDown)]
        private void Hopping(SpineAssistant.AnimationCompleted msg) {
            // The message is checked against this guard because this handler runs without the
            // Filter.This restriction.
            if (msg.Filter != (EntityBase)this) {
                return;
            }
            switch (SpineMotionUtil.From(msg.AnimName)) {
            case SpineMotion.HopUp_Land:
            case SpineMotion.HopDown_Land:
                Fsm.SwitchTo(State.Holding);
                break;
            }
        }

        /// <summary>
        /// 낙하 핸들러
        /// </summary>
        [FSM]
        private void Falling(BeginState e) {
            // Falling targets one tile at a time; if the tile below is a hole, gold is dropped on
            // the current tile before the fall.
            DestPos = TilePos.NextBottom;
            if (Map.Blocks[DestPos] == BlockType.Hole) {
                ReleaseGold(TilePos);
            }
            // No fall motion is started while the stage is paused.
            if (!stage.IsPaused) {
                PlayMotion(SpineMotion.Fall);
            }
        }

        /// <summary>
        /// 낙하 핸들러
        /// </summary>
        [FSM]
        private void Falling(Updating e) {
            // y grows downward here: Pos.y rises toward DestPos.y and is clamped so it stops
            // exactly on the target row.
            Pos = Pos.OverrideY(Mathf.Min(Pos.y + GetFallSpeed() * Time.deltaTime, DestPos.y));
            CheckPosition();
            if (Pos.y != DestPos.y) {
                return;
            }
            // Reaching the bottom row explodes the guard; on a map 12 rows high that is y 11.
            if (TilePos.y == Map.Data.Size.y - 1) {
                Boom();
                Fsm.SwitchTo(State.WaitingToRevive);
                return;
            }
            BlockType t = Map.GetBlock(DestPos);
            // A hole traps the guard unless its move aspect includes MovableInHole.
            if (t == BlockType.Hole && (GetMoveAspect() & MoveAspect.MovableInHole) == 0) {
                Fsm.SwitchTo(State.Trapped);
                return;
            }
            // Landing during a pause plays the landing effect and returns straight to Sleeping,
            // skipping Landing.
            if (OccupancyMap.IsStandable(DestPos)) {
                if (stage.IsPaused) {
                    PlayLandEffect();
                    Fsm.SwitchTo(State.Sleeping);
                } else {
                    Fsm.SwitchTo(State.Landing);
                }
                return;
            }
            // If the next tile down is not a valid destination, DestPos stays and the same checks
            // run again next frame.
            if (!CheckDestPos(DestPos.NextBottom)) {
                return;
            }
            // Otherwise the fall continues one more tile.
            DestPos = DestPos.NextBottom;
        }

        /// <summary>
        /// 낙하 착지
        /// </summary>
        [FSM]
        private void Landing(BeginState e) {
            PlayMotion(SpineMotion.Land);
            PlayLandEffect();
        }

        /// <summary>
        /// 함정 상태 핸들러
        /// </summary>
        [FSM]
        private void Trapped(BeginState e) {
            // The hole is remembered for GetMoveAspect, and any gold is dropped on the tile above
            // the hole.
            lastTrapPos = DestPos;
            PlayMotion(SpineMotion.Trapped);
            ReleaseGold(DestPos.NextTop);
            CheckPosition();
        }

        /// <summary>
        /// 들림 상태
        /// </summary>
        [FSM]
        private void BeingUplifted(BeginState e) {
            stateBeginPos = Pos;
            // The uplift target is one tile above the current tile.
            DestPos = TilePos.NextTop;
        }

        /// <summary>
        /// 들림 상태
        /// </summary>
        [FSM]
        private void BeingUplifted(Updating e) {
            // r is the fraction of the uplift time elapsed; with a 0.5 s lift, 0.25 s gives r 0.5,
            // which CubicInOut keeps at 0.5, so the guard is halfway.
            float r = Fsm.StateElapsedTime / AnimTimeOptions.UDDoor_UpLiftTime;
            Vector2 b = stateBeginPos;
            Vector2 d = DestPos.ToVector2();
            Pos = Vector2.Lerp(b, d, Easing.CubicInOut(r));
            CheckPosition();
            // The guard is moved to the end point by the Lerp once r reaches 1, then becomes Idle.
            if (r >= 1) {
                Fsm.SwitchTo(State.Idle);
            }
        }

        /// <summary>
        /// 부활 대기 상태
        /// </summary>
        [FSM]
        private void WaitingToRevive(BeginState e) {
            // The guard is hidden, both occupancy records are freed and Exiled is sent. Gold is
            // discarded with ClearCarriedGold, so no GoldReleased message goes out here.
            IsExiled = true;
            Spine.Active = false;
            OccupancyMap.Unoccupy(this);
            Moderator.UnoccupyGuardPosition(this);
            exiledMsg.Guard = this;
            exiledMsg.Dispatch();
            ClearCarriedGold();
        }

        /// <summary>
        /// 부활 대기 상태
        /// </summary>
        [FSM]
        private void WaitingToRevive(Updating e) {
            // A Destructible guard is cleaned up instead of ever reviving.
            if ((Character.Specialty & CharacterSpecialty.Destructible) != 0) {
                Cleanup();
                return;
            }
            if (isTaken && Runner.IsKindGuard) {
                return;
            }
            // Revival waits for the character's ReviveTime and does not start while the stage is
            // paused.
            if (Fsm.StateElapsedTime > Character.ReviveTime && !stage.IsPaused) {
                Fsm.SwitchTo(State.Reviving);
            }
        }

        /// <summary>
        /// 부활 시도 상태
        /// </summary>
        [FSM]
        private void Reviving(Updating e) {
            if (!IsExiled) {
                return;
            }
            PointI pos;
            // The spawn search starts at the deploy position moved down by its fall distance to
            // the floor, then collects the floor points there.
            PointI startPos = DeployInfo.Pos;
            startPos.y += OccupancyMap.GetFallDistance(DeployInfo.Pos, MoveAspect.HoldableAboveHole, true);
            OccupancyMap.GetFloorPoints(startFloorPoints, startPos);
            // A runner on those floor points, or no free revive position, sends the guard back to
            // WaitingToRevive to wait again.
            if (OccupancyMap.IsThere<Runner>(startFloorPoints) || !OccupancyMap.FindRevivePosition(startFloorPoints, out pos)) {
                Fsm.SwitchTo(State.WaitingToRevive);
                return;
            }
            // The guard is shown, placed and registered in both occupancy records; the Birth
            // animation's completion handler later picks Idle or Falling.
            IsExiled = false;
            Spine.Active = true;
            Pos = pos.ToVector2();
            DestPos = pos;
            OccupancyMap.Occupy(this, pos);
            Moderator.OccupyGuardPosition(this, pos);
            PlayMotion(SpineMotion.Birth);
            PlaygroundParticlesC fx = PlaygroundEx.Play("FX_Rebirth", Coordinates.MapToWorld(Pos + Coordinates.TILE_BOTTOM_OFFSET, 0));
            fx.SetSharedMaterialPropertyRecursive("_Color", LightEnv.DarkColor);
            UpdateView();
            revivedMsg.Guard = this;
            revivedMsg.Dispatch();
        }

        /// <summary>
        /// 게임오버 상태
        /// </summary>
        [FSM]
        private void GameOver(BeginState e) {
            PlayMotion(Motion, false, true);
        }

        // ------------------------------------------
        // private method
        // ------------------------------------------

        /// <summary>
        /// AI 초기화
        /// </summary>
        private void InitializeAI() {
            // Only the "Quadruped" AI name creates an AI; any other value leaves Ai null.
            switch (Character.AI) {
            case "Quadruped":
                Ai = new QuadrupedAI();
                break;
            }
            if (Ai != null) {
                Ai.Setup();
            }
        }

        /// <summary>
        /// 잠 상태 깨우기
        /// </summary>
        /// <param name="skipFx">FX 건너뜀 여부</param>
        private void AwakeSleeping(bool skipFx = false) {
            // Does nothing unless the guard is Sleeping and not already playing Birth, so repeated
            // wake messages start only one wake-up.
            if (Motion == SpineMotion.Birth || Fsm.CurrentState != State.Sleeping) {
                return;
            }
            PlaygroundEx.Stop(ref sleepFx);
            if (!skipFx) {
                Vector3 fxPos = Coordinates.MapToWorld(Pos + Coordinates.TILE_TOP_OFFSET, -1);
                PlaygroundParticlesC fx = PlaygroundEx.Play("FX_Emotion_Awake", fxPos);
                fx.SetSharedMaterialPropertyRecursive("_Color", LightEnv.DarkColor);
            }
            // The Birth completion handler moves the woken guard to Idle or Falling.
            PlayMotion(SpineMotion.Birth);
        }

        /// <summary>
        /// 폭발
        /// </summary>
        private void Boom() {
            // Only effects, sound and the Boomed message; each caller switches the state itself.
            Vector3 fxPos = Coordinates.MapToWorld(Pos + Coordinates.TILE_BOTTOM_OFFSET, -1);
            PlaygroundParticlesC fx = PlaygroundEx.Play("FX_Explosion", fxPos);
            fx.SetSharedMaterialPropertyRecursive("_Color", LightEnv.DarkColor);
            DarkTonic.MasterAudio.MasterAudio.PlaySound("Explosion");
            boomedMsg.Guard = this;
            boomedMsg.Dispatch();
        }

        /// <summary>
        /// 껑충이동 가능 여부 검사
        /// </summary>
        /// <param name="startPos">시작 위치</param>
        /// <param name="middlePos">중간 위치</param>
        /// <param name="endPos">종료 위치</param>
        /// <returns>결과</returns>
        private bool IsHoppableTo(PointI startPos, PointI middlePos, PointI endPos) {
            // Hops need the IsHoppable flag, user control and a whole-number y before any tile is
            // examined.
            if (!IsHoppable) {
                return false;
            }
            if (!IsUserControllable()) {
                return false;
            }
            if (!MathfEx.IsInt(Pos.y)) {
                return false;
            }
            MoveAspect ma = GetMoveAspect();
            // A guard on the middle or end tile, or another reservation of the end tile, blocks
            // the hop.
            if (OccupancyMap.IsThere<Guard>(middlePos) || OccupancyMap.IsThere<Guard>(endPos) || Moderator.IsOccupiedByGuard(endPos)) {
                return false;
            }
            // Only the end tile is bounds-checked against the block map; the start must be
            // holdable, the middle passable, the end holdable, and both middle and end open even
            // when moving inside holes.
            if (0 <= endPos.x && endPos.x < Map.Blocks.Width && 0 <= endPos.y && endPos.y < Map.Blocks.Height) {
                if (OccupancyMap.IsHoldable(startPos, ma)
                    && OccupancyMap.IsPassable(middlePos)
                    && OccupancyMap.IsHoldable(endPos, ma)
                    && OccupancyMap.IsPathOpened(middlePos, ma | MoveAspect.MovableInHole)
                    && OccupancyMap.IsPathOpened(endPos, ma | MoveAspect.MovableInHole)
                ) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 금 방출
        /// </summary>
        /// <param name="releasePos">방출 위치</param>
        private void ReleaseGold(PointI releasePos) {
            // Records the drop tile for IsGoldCapturable and announces the gold and its position
            // before clearing it.
            if (CarriedGold != null) {
                lastGoldReleasePos = releasePos;
                goldReleasedMsg.Gold = CarriedGold;
                goldReleasedMsg.Pos = releasePos;
                goldReleasedMsg.Dispatch();
                ClearCarriedGold();
            }
        }

        /// <summary>
        /// 획득한 금 정리
        /// </summary>
        private void ClearCarriedGold() {
            CarriedGold = null;
            // Returns to the base skin without the "_gotgold" suffix and stops the gold effect.
            Spine.SetSkin(Character.Skin);
            PlaygroundEx.Stop(ref goldFx);
        }

        /// <summary>
        /// 금 효과 위치 갱신
        /// </summary>
        private void UpdateGoldFXPos() {
            if (goldFx == null) {
                return;
            }
            SkeletonRenderer skeletonRenderer = Spine.ActiveAnim;
            // The first bone's position is taken in skeleton space and transformed to world space
            // through the renderer's transform.
            global::Spine.Bone bone = skeletonRenderer.Skeleton.Bones.Items[0];
            Vector3 worldPosition = new Vector3(bone.WorldX, bone.WorldY, 0);
            Vector3 transformedPosition = skeletonRenderer.transform.TransformPoint(worldPosition);
            goldFx.transform.position = transformedPosition;
        }

        /// <summary>
        /// 낙하 검사
        /// </summary>
        /// <param name="pos">판정 대상</param>
        /// <returns>결과</returns>
        private bool CheckFalling(PointI pos) {
            // The guard falls only if it can reserve the tile below with Moderator; when that
            // fails it stays put and the method returns false.
            if (!OccupancyMap.IsStandable(pos)) {
                if (Moderator.OccupyGuardPosition(this, pos.NextBottom)) {
                    Fsm.SwitchTo(State.Falling);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 발판 효과 재생
        /// </summary>
        private void PlayLandEffect() {
            // Dust effect at the bottom of the guard's tile, used for normal landings and for
            // landing while paused.
            Vector3 fxPos = Coordinates.MapToWorld(Pos + Coordinates.TILE_BOTTOM_OFFSET, -1);
            PlaygroundParticlesC fx = PlaygroundEx.Play("FX_Landing", fxPos);
            fx.SetSharedMaterialPropertyRecursive("_Color", LightEnv.DarkColor);
        }
    }
}
