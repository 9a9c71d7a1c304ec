/*
 * Drives the player's runner on a tile grid by pairing command methods with a state machine. Each
 * Command* call checks the move against occupancyMap, sets DestPos and switches `fsm` to a state;
 * that state's per-frame method then steps Pos toward DestPos, plays a Spine motion and calls
 * CheckPosition to refresh occupancy, floor conditions and the judge. Flags set by command calls
 * since the previous Update are read inside `fsm.Update` and then cleared by Update, so moving
 * states only keep advancing while input keeps arriving. Message handlers react to holes, exits,
 * portals, doors, gold and capture by switching state or swapping the CharacterRow. Chore timers
 * revert a transformation and end its effect.
 */
using System.Collections;
using Spine;
using Spine.Unity;
using UnityEngine;
using Melvezo;
using DarkTonic.MasterAudio;

namespace LodeRunner {

// 러너(캐릭터)의 기본 구현
[EntityListing(typeof(Runner))]
public class BasicRunner : Runner {
    /// <summary>
    /// Injected collaborators: occupancyMap answers movement, holding and entity queries, judge
    /// inspects each new position, and moderator adds a guard-occupancy check used only while
    /// IsKindGuard or IsHorrible.
    /// </summary>
    [Injection] LightEnv lightEnv;
    [Injection] OccupancyMap occupancyMap;
    [Injection] Judge judge;
    [Injection] StageDomain domain;
    [Injection] Moderator moderator;

    // 상태
    enum State {
        Idle,
        Looking,
        MovingLR,
        BackWalk,
        MovingUD,
        HoleEscaping,
        Falling,
        /// <summary>
        /// Landing accepts further commands only for characters with CanLandingRoll (see
        /// IsUserControllable); a left or right command then turns it into LandingRoll.
        /// </summary>
        Landing,
        LandingRoll,
        BarGrabbing,
        /// <summary>
        /// ShootingMeltgun is chosen when the target tile is diggable, the Fizzle variant
        /// otherwise. Both return to Idle on any Hole.Constructed message or when a fizzle
        /// animation completes.
        /// </summary>
        ShootingMeltgun,
        ShootingMeltgunFizzle,
        Attack,
        PortalDrifting,
        BeingUplifted,
        Dying,
        Exiting,
        GameOver
    }
    FSM<State> fsm = new FSM<State>();

    /// <summary>
    /// Last motion passed to PlayMotion. Comparing against it keeps an unchanged motion from
    /// restarting every frame, and Idle's begin handler reads it to tell that a ladder shoot just
    /// ended.
    /// </summary>
    SpineMotion motion;
    /// <summary>
    /// Direction the Looking state displays. A horizontal value plays the side-look motion, and
    /// Down or Up select the enum members one and two places after it.
    /// </summary>
    MoveDirection lookDirection = MoveDirection.Left;
    /// <summary>
    /// Set only when a command started a whole-tile move this frame. While it is set, MovingLR and
    /// MovingUD stay in their state on reaching DestPos instead of dropping to Idle. Cleared in
    /// Update after the FSM runs.
    /// </summary>
    bool commanded = false;
    /// <summary>
    /// Set by every up, down, left, right and back-walk command call this frame, even a rejected
    /// one (dig commands don't set it). Moving states advance only while this or one of their
    /// absorb-position cases holds, and Looking falls back to Idle the first frame it is false.
    /// </summary>
    bool commandInputed = false;

    /// <summary>
    /// Message objects are reused across dispatches. landedMsg gets FallingPos when Falling begins
    /// and LandingPos when Landing begins, so one dispatch carries both ends of the fall.
    /// </summary>
    Runner.Landed landedMsg = new Runner.Landed();
    Runner.PortalDrifted driftedMsg = new Runner.PortalDrifted();
    Runner.Commanded commandedMsg = new Runner.Commanded();

    /// <summary>
    /// Quadruped skeletons get only a side spine (see SetupView) and are barred from ladder moves
    /// and from bar and ladder idle poses.
    /// </summary>
    bool IsQuadruped => Character != null && Character.Skeleton == "Quadruped";

    // 상태 진입시 위치(보간 시작점)
    Vector2 stateBeginPos;

    // 캐릭터 변신: 일정 시간이 지나면 원래 상태로 돌아옴
    Chore disguiseTimeoutChore;

    // 변신시점을 기록
    float lastTransformTime;

    ParticlePlayground.PlaygroundParticlesC characterFx;
    Chore characterFxTimeoutChore;

    /// <summary>
    /// Character has to be resolved first because SetupView reads its skeleton, id, skin and scale.
    /// </summary>
    protected override bool OnSetup() {
        Character = Model.DB.CharacterTable.Find(Model.Storage.SelectedCharacter);
        SetupView();
        fsm.Setup(this, State.Idle);
        UpdateView();
        Spine.SetOrderFromZ(-10f);
        // The flip is deliberately set to the opposite of IsLeft. ApplyFlip then sees a mismatch,
        // so it swaps the hand attachments to match the facing and sets the final flip. Setting
        // the flip to IsLeft directly would skip the hand swap.
        Spine.SkeletonFlipX = !IsLeft; // 캐릭터 폴더내 주시선 방향 항상 확인해야 함.
        ApplyFlip();
        SetCharacterEffect();
        return true;
    }

    /// <summary>
    /// Releases this runner's occupancy, tears down the state machine and Spine, and cancels the
    /// timers and effect. The falling group is unpaused before it is stopped because a time-scale
    /// change to zero may have left it paused.
    /// </summary>
    protected override void OnCleanup() {
        occupancyMap.Unoccupy(this);
        fsm.Cleanup();
        Spine.Cleanup();
        MasterAudio.UnpauseSoundGroup("Falling");
        MasterAudio.StopAllOfSound("Falling");
        Smart.Cleanup(ref disguiseTimeoutChore);
        PlaygroundEx.Stop(ref characterFx);
        Smart.Cleanup(ref characterFxTimeoutChore);
    }

    /// <summary>
    /// Order matters: state updates read the commanded and commandInputed flags set since the last
    /// frame, the flags are cleared afterwards, and the view is synced to the position the update
    /// produced.
    /// </summary>
    public override void Update() {
        fsm.Update();
        commanded = false;
        commandInputed = false;
        UpdateView();
        DisplayDebugInfo();
    }

    public override bool IsFalling() {
        return fsm.CurrentState == State.Falling;
    }

    public override bool IsMovingLR() {
        return fsm.CurrentState == State.MovingLR;
    }

    public override bool IsMovingUD() {
        return fsm.CurrentState == State.MovingUD;
    }

    public override bool IsShooting() {
        return fsm.CurrentState == State.ShootingMeltgun ||
                fsm.CurrentState == State.ShootingMeltgunFizzle;
    }

    public override bool IsExiting() {
        return fsm.CurrentState == State.Exiting;
    }

    /// <summary>
    /// Looking counts as idle, so repeated blocked presses keep switching into Looking, and
    /// Idle-only checks also accept it.
    /// </summary>
    public override bool IsIdle() {
        return fsm.CurrentState == State.Idle ||
                fsm.CurrentState == State.Looking;
    }

    public override bool IsLooking() {
        return fsm.CurrentState == State.Looking;
    }

    public override MoveDirection GetLookDirection() {
        return lookDirection;
    }

    // 플레이어가 고수준 커맨드를 내릴 수 있는 상태인지
    public override bool IsUserControllable() {
        // States that play out on their own (falls, shots, portals, death, exit, hole escape)
        // block commands. Landing depends on the roll specialty, and every other state accepts
        // commands.
        switch (fsm.CurrentState) {
        case State.BackWalk:
        case State.Falling:
        case State.LandingRoll:
        case State.ShootingMeltgun:
        case State.ShootingMeltgunFizzle:
        case State.BeingUplifted:
        case State.PortalDrifting:
        case State.Dying:
        case State.Exiting:
        case State.GameOver:
        case State.HoleEscaping:
            return false;

        case State.Landing:
            return HasSpecialty(CharacterSpecialty.CanLandingRoll);

        default:
            return true;
        }
    }

    // 러너가 현재 사다리를 타고 위로 올라갈 수 있는지
    public override bool IsAbleToCommandUp() {
        // Each directional check follows the same pattern: the state must be controllable, the map
        // must allow the step, and no guard may be on the target tile. Kind-guard and horrible
        // forms also consult moderator. Quadrupeds can never climb.
        if (!IsUserControllable()) return false;
        if (!occupancyMap.IsAbleToMoveUp(Pos)) return false;
        if (IsQuadruped) return false;
        var headPos = Pos.ToTopTile();
        if (occupancyMap.IsThere<Guard>(headPos)) return false;
        if (IsKindGuard || IsHorrible) {
            if (moderator.IsOccupiedByGuard(Pos.ToTopTile())) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns true when a climb, an alignment step or a hole escape was started, and false when
    /// the command was refused.
    /// </summary>
    public override bool CommandUp() {
        // NOTE: 무적 특성 캐릭터는 IsUserControllable()에 걸려 아무런 모션도 취할 수 없는 문제가 있다.
        // 이를 구분하기 위해서 사용자가 눌렀는지 확인한다. Up은 항상 명시적으로 사용자의 의지에 따라 명령되므로
        // 이곳에서 체크해도 문제없다. (이렇게 하면 다른 Down 이나 Left,Right는 자동으로 처리된다)
        commandInputed = true;
        commandedMsg.Dispatch();

        // 타일의 천장을 뚫고 움직이는 특수경로
        if (Map.IsHole(TilePos) && !IsFalling() && HasSpecialty(CharacterSpecialty.CanHoleEscaping)) {
            // NOTE: 기물이 있냐 없냐는 체크하지 않는다. 뚫고 올라간 직후 Guard는 여전히 touching이므로 (guard는 언터처블하지 않으므로) 죽는다.
            if (occupancyMap.IsPassable(TilePos.NextTop)) {
                // Hole escape needs all of these: the runner stands in a hole and is not falling,
                // has CanHoleEscaping, the tile above is passable, and the diagonal tile above in
                // the facing direction is both passable and holdable. Guard presence is not
                // checked here.
                if (occupancyMap.IsPassable(IsLeft ? TilePos.NextLT : TilePos.NextRT)) {
                    if (occupancyMap.IsHoldable(IsLeft ? TilePos.NextLT : TilePos.NextRT, MoveAspect, true)) {
                        fsm.SwitchTo(State.HoleEscaping);
                        return true;
                    }
                }
            }
        }
        // When refused, an idle runner only turns to look up. The false result tells the caller
        // that no move started.
        if (!IsAbleToCommandUp()) {
            if (IsIdle()) {
                lookDirection = MoveDirection.Up;
                fsm.SwitchTo(State.Looking);
            }
            return false;
        }
        // x축 정렬이 되어있지 않으면, 정렬부터 한다.
        if (!MathfEx.IsInt(Pos.x)) {
            // NOTE: send to server
            DestPos = TilePos;
            // With a fractional x, for example Pos.x = 3.4, DestPos becomes the current tile so
            // the running state finishes on a whole column. The climb itself starts on a later
            // call once x is whole.
            return true;
        }
        // NOTE: send to server
        commanded = true;
        // IsUpward = true makes MovingUD take the tile below DestPos as the one being left, which
        // feeds its absorb-position check.
        DestPos = Pos.ToTopTile();
        IsUpward = true;
        fsm.SwitchTo(State.MovingUD);
        return true;
    }

    // 플레이어가 사다리를 타고 아래로 내려갈 수 있는지
    public override bool IsAbleToCommandDown() {
        if (!IsUserControllable()) return false;
        if (!occupancyMap.IsAbleToMoveDown(Pos)) return false;
        if (IsQuadruped) return false;
        var feetPos = Pos.ToBottomTile();
        if (occupancyMap.IsThere<Guard>(feetPos)) return false;
        if (IsKindGuard || IsHorrible) {
            if (moderator.IsOccupiedByGuard(Pos.ToBottomTile())) return false;
        }
        return true;
    }

    /// <summary>
    /// Mirrors CommandUp for descending, with no hole-escape path. The descent becomes a ladder
    /// climb or a fall depending on what the map reports below.
    /// </summary>
    public override bool CommandDown() {
        commandInputed = true;
        commandedMsg.Dispatch();

        if (!IsAbleToCommandDown()) {
            if (IsIdle()) {
                lookDirection = MoveDirection.Down;
                fsm.SwitchTo(State.Looking);
            }
            return false;
        }
        // x축 정렬이 되어 있지 않으면, 우선 정렬부터 한다. 
        if (!MathfEx.IsInt(Pos.x)) {
            // NOTE: send to server
            DestPos = TilePos;
            return true;
        }
        // NOTE: send to server
        commanded = true;
        DestPos = Pos.ToBottomTile();
        IsUpward = false;

        // Ladder keeps the runner in MovingUD toward the tile below. Falling hands over to the
        // Falling state, whose begin handler recomputes DestPos from TilePos.
        switch (occupancyMap.GetDownMoveAction(Pos)) {
        case DownMoveAction.Ladder:
            fsm.SwitchTo(State.MovingUD);
            return true;

        case DownMoveAction.Falling:
            fsm.SwitchTo(State.Falling);
            return true;
        }

        // 이곳에는 도달하지 않아야 한다. 
        Debug.LogError("BasicRunner.CommandDown(): Can't reach here");
        return false;
    }

    // 플레이어가 좌측으로 걸어갈 수 있는 상태인지
    public override bool IsAbleToCommandLeft() {
        if (!IsUserControllable()) return false;
        if (!occupancyMap.IsAbleToMoveLeft(Pos, MoveAspect)) return false;
        Melvezo.PointI feetPos = Pos.ToLeftTile();
        if (occupancyMap.IsThere<Guard>(feetPos)) return false;
        if (IsKindGuard || IsHorrible) {
            if (moderator.IsOccupiedByGuard(Pos.ToLeftTile())) return false;
        }
        return true;
    }

    public override bool CommandLeft() {
        // NOTE: 무적 특성 캐릭터는 IsUserControllable()에 걸려 아무런 모션도 취할 수 없는 문제가 있다.
        // 이를 구분하기 위해서 사용자가 눌렀는지 확인한다.
        commandInputed = true;
        commandedMsg.Dispatch();

        // Facing is updated before the movement check, so a blocked press still turns a
        // controllable runner toward the wall before it enters Looking.
        if (IsUserControllable()) {
            IsLeft = true;
            ApplyFlip();
        }
        if (!IsAbleToCommandLeft()) {
            if (IsIdle()) {
                lookDirection = MoveDirection.Left;
                fsm.SwitchTo(State.Looking);
            }
            return false;
        }
        // y축 정렬이 되어 있지 않으면, 우선 정렬부터 한다. 
        if (!MathfEx.IsInt(Pos.y)) {
            // NOTE: send to server
            DestPos = TilePos;
            return true;
        }
        // NOTE: send to server
        commanded = true;
        DestPos = Pos.ToLeftTile();
        // From Landing, only characters with CanLandingRoll pass IsAbleToCommandLeft, so the step
        // becomes a roll toward DestPos instead of a walk.
        if (fsm.CurrentState == State.Landing) {
            if (HasSpecialty(CharacterSpecialty.CanLandingRoll)) {
                fsm.SwitchTo(State.LandingRoll);
                return true;
            } else {
                return false;
            }
        }
        fsm.SwitchTo(State.MovingLR);
        return true;
    }

    // 플레이어가 우측으로 걸어갈 수 있는 상태인지
    public override bool IsAbleToCommandRight() {
        if (!IsUserControllable()) return false;
        if (!occupancyMap.IsAbleToMoveRight(Pos, MoveAspect)) return false;
        Melvezo.PointI feetPos = Pos.ToRightTile();
        if (occupancyMap.IsThere<Guard>(feetPos)) return false;
        if (IsKindGuard || IsHorrible) {
            if (moderator.IsOccupiedByGuard(Pos.ToRightTile())) return false;
        }
        return true;
    }

    public override bool CommandRight() {
        // NOTE: 무적 특성 캐릭터는 IsUserControllable()에 걸려 아무런 모션도 취할 수 없는 문제가 있다.
        // 이를 구분하기 위해서 사용자가 눌렀는지 확인한다.
        commandInputed = true;
        commandedMsg.Dispatch();

        // Same flow as CommandLeft, mirrored: turn right if controllable, look right when blocked,
        // align y first, then walk or roll one tile right.
        if (IsUserControllable()) {
            IsLeft = false;
            ApplyFlip();
        }
        if (!IsAbleToCommandRight()) {
            if (IsIdle()) {
                lookDirection = MoveDirection.Right;
                fsm.SwitchTo(State.Looking);
            }
            return false;
        }
        // y축 정렬이 되어 있지 않으면, 우선 정렬부터 한다. 
        if (!MathfEx.IsInt(Pos.y)) {
            // NOTE: send to server
            DestPos = TilePos;
            return true;
        }
        // NOTE: send to server
        commanded = true;
        DestPos = Pos.ToRightTile();
        if (fsm.CurrentState == State.Landing) {
            if (HasSpecialty(CharacterSpecialty.CanLandingRoll)) {
                fsm.SwitchTo(State.LandingRoll);
                return true;
            } else {
                return false;
            }
        }
        fsm.SwitchTo(State.MovingLR);
        return true;
    }

    // 백워크가 가능한지
    public override bool IsAbleToCommandBackWalk() {
        // Back-walk steps one tile away from the facing side without turning, so IsLeft selects
        // the opposite direction check. Landing is excluded, and unlike normal walking no
        // moderator check is made for kind-guard or horrible forms.
        if (!IsUserControllable()) return false;
        if (fsm.CurrentState == State.Landing) return false;
        if (IsLeft) {
            // 현재 왼쪽을 보는 중이면 오른쪽으로 백워크
            if (!occupancyMap.IsAbleToMoveRight(Pos, MoveAspect)) return false;
        } else {
            // 현재 오른쪽을 보는 중이면 왼쪽으로 백워크
            if (!occupancyMap.IsAbleToMoveLeft(Pos, MoveAspect)) return false;
        }
        Melvezo.PointI targetPos = IsLeft ? Pos.ToRightTile() : Pos.ToLeftTile();
        if (occupancyMap.IsThere<Guard>(targetPos)) return false;
        return true;
    }

    /// <summary>
    /// Uses the same alignment rule as sideways walking. With a fractional y it only aligns to the
    /// current tile and does not set `commanded`.
    /// </summary>
    public override bool CommandBackWalk() {
        commandInputed = true;
        commandedMsg.Dispatch();

        if (!IsAbleToCommandBackWalk()) return false;
        if (!MathfEx.IsInt(Pos.y)) {
            DestPos = TilePos;
            return true;
        }
        commanded = true;
        DestPos = IsLeft ? Pos.ToRightTile() : Pos.ToLeftTile();
        fsm.SwitchTo(State.BackWalk);
        return true;
    }

    // 플레이어가 벽을 뚫을 수 있는(혹은 공격할 수 있는) 상태인지
    public override bool IsAbleToCommandDig() {
        // A kind-guard form may always dig, because digging is how it returns to normal. Otherwise
        // digging waits ResetCharacterDigInputDelay after the last transformation; for example, a
        // transform at time 10 with a delay of 0.5 rejects digs until 10.5.
        if (IsKindGuard) return true;
        if (!IsUserControllable()) return false;
        if (Time.time < lastTransformTime + Model.CharacterOptions.ResetCharacterDigInputDelay) return false;
        if (!occupancyMap.IsHoldable(TilePos, MoveAspect, HasSpecialty(CharacterSpecialty.CanAttackGuard))) return false;
        return true;
    }

    /// <summary>
    /// A dig from standPos succeeds when the stand tile is holdable, no guard stands on it, and the
    /// diagonal tile below on the chosen side is diggable.
    /// </summary>
    public override bool IsSuccessToCommandDig(Melvezo.PointI standPos, bool isLeft) {
        if (!occupancyMap.IsHoldable(standPos, MoveAspect)) return false;
        if (occupancyMap.IsThere<Guard>(standPos)) return false;
        var digPos = isLeft ? standPos.NextLB : standPos.NextRB;
        if (!occupancyMap.IsDiggable(digPos)) return false;
        return true;
    }

    // 플레이어가 좌측 아래로 벽을 뚫을 수 있( 혹은 공격할 수는) 상태인지
    public override bool CommandDigLeft() {
        // The dig result depends on the character. A kind-guard form reverts instead of digging,
        // an attacker strikes the adjacent tile, and everyone else fires the melt gun at the tile
        // diagonally below, which goes to fizzle if that tile isn't diggable.
        commandedMsg.Dispatch();

        // NOTE: 캐릭터가 벽을 뚫을 수 있거나 guard를 공격할 수 있는지 체크
        if (!IsAbleToCommandDig()) return false;

        // NOTE: 캐릭터가 가드에게 잡혔다면, 캐릭터 종류에 따라 뚫기로 원래 원 캐릭터로 복귀하거나, 정신을 잃는다.
        if (IsKindGuard) {
            // Returns true even though no dig happens; the press is spent on leaving the guard
            // form.
            ResetCharacterFormKindGuard();
            return true;
        }

        // 가드를 공격하는 특성이면, 가까운 위치 index가 1이므로 nextLeft
        if (HasSpecialty(CharacterSpecialty.CanAttackGuard)) SwitchToAttack(TilePos.NextLeft);
        // 벽을 뚫는 능력이면, 관통할 위치 index가 2이므로 nextLB
        else SwitchToShootingMeltgun(TilePos.NextLB);
        return true;
    }

    // 플레이어가 우측 아래로 벽을 뚫을 수 있는( 혹은 공격할 수는) 상태인지
    public override bool CommandDigRight() {
        commandedMsg.Dispatch();

        // Same sequence as CommandDigLeft, aimed at the right-hand and lower-right tiles.
        if (!IsAbleToCommandDig()) return false;

        if (IsKindGuard) {
            ResetCharacterFormKindGuard();
            return true;
        }

        // 가드를 공격하는 특성이면, 가까운 위치 index가 1이므로 NextRight
        if (HasSpecialty(CharacterSpecialty.CanAttackGuard)) SwitchToAttack(TilePos.NextRight);
        // 벽을 뚫는 능력이면, 관통할 위치 index가 2이므로 NextRB
        else SwitchToShootingMeltgun(TilePos.NextRB);
        return true;
    }

    /// <summary>
    /// Any hole construction ends a shooting state. The message position is not compared with the
    /// runner's target.
    /// </summary>
    [Handler]
    void Handler(Hole.Constructed msg) {
        if (fsm.CurrentState == State.ShootingMeltgun ||
            fsm.CurrentState == State.ShootingMeltgunFizzle) {
            fsm.SwitchTo(State.Idle);
        }
    }

    // 구멍이 메워지면 죽는다.
    [Handler]
    void Handler(Hole.Filled msg) {
        // Only a hole closing on the runner's own tile kills it. A runner already in HoleEscaping
        // is left alone, because it can still be on that tile for a frame while climbing out.
        if (TilePos != msg.Pos) return;
        // 구멍을 막을 당시 플레이어가 구멍의 타일 위치에 가까스로 도달한 상황에서, 다음
        // 프레임에 이곳에 도달할 수 있다. 이미 탈출 팔딱임이 끝난 상태라면, 무시한다.
        if (fsm.CurrentState == State.HoleEscaping) return;
        // Buried is dispatched before the switch to GameOver, whose begin handler stops the motion
        // and plays the death sound.
        new Runner.Buried().Dispatch();
        fsm.SwitchTo(State.GameOver);
    }

    // 캐릭터가 잡히면, 게임 오버 상태
    [Handler]
    void Handler(Judge.RunnerDied msg) {
        fsm.SwitchTo(State.GameOver);
    }

    // 스피드 버프 
    [Handler(ChoreScheme.SingleRebootManaged)]
    IEnumerator Handler(Judge.SpeedBuffTouched msg) {
        // IsSpeedBuff stays true for SpeedBuffPeriod seconds and is then cleared.
        IsSpeedBuff = true;
        yield return WaitFor.Seconds(Model.StageOptions.SpeedBuffPeriod);
        IsSpeedBuff = false;
    }

    [Handler]
    void Handler(Exit.RunnerArrived msg) {
        // A runner in guard form is restored to the selected character before its exit animation
        // plays. Runner.Exited is dispatched when that animation completes.
        if (IsKindGuard) ResetCharacter();
        fsm.SwitchTo(State.Exiting);
    }

    [Handler]
    void Handler(PortalIn.Entered msg) {
        // The drift ends on the tile above the destination portal. PortalDrifting interpolates
        // toward it and snaps there when the state ends.
        DestPos = msg.To.Pos.NextTop; // 포탈 다음 칸
        fsm.SwitchTo(State.PortalDrifting);
    }

    // 포탈 다음칸의 문(UDDoor)이 열리면 포탈 칸으로 진입하는 상태
    [Handler]
    void Handler(UDDoor.UpLifted msg) {
        // Only a door lifting at the runner's own tile starts the uplift.
        if (msg.Pos != TilePos) return;
        fsm.SwitchTo(State.BeingUplifted);
    }

    [Handler(Filter.This)]
    void Handler(SpineAssistant.AnimationCompleted msg) {
        // Completed animations drive state changes. BeingUplifted is never interrupted by a
        // finishing Land or fizzle/attack animation, so the lift keeps running.
        var motion = SpineMotionUtil.From(msg.AnimName);
        switch (motion) {
        case SpineMotion.Land:
            if (fsm.CurrentState != State.BeingUplifted) fsm.SwitchTo(State.Idle);
            break;

        case SpineMotion.BarGrab:
            fsm.SwitchTo(State.Idle);
            break;

        case SpineMotion.ShootFizzle:
        case SpineMotion.HangingShootFizzle:
        case SpineMotion.LadderShootFizzle:
        case SpineMotion.Attack:
            if (fsm.CurrentState != State.BeingUplifted) fsm.SwitchTo(State.Idle);
            break;

        // The Death animation plays in Dying; its completion dispatches Died and moves to the
        // terminal GameOver state.
        case SpineMotion.Death:
            new Runner.Died().Dispatch();
            fsm.SwitchTo(State.GameOver);
            break;

        case SpineMotion.Exit:
            new Runner.Exited().Dispatch();
            break;
        }
    }

    // 게임 시간이 멈추면 낙하 사운드도 멈춘다.
    [Handler]
    void Handler(Stage.TimeScaleChanged msg) {
        // A time scale of exactly zero counts as a pause; any other value resumes the falling
        // sound group.
        if (msg.TimeScale == 0) {
            MasterAudio.PauseSoundGroup("Falling");
        } else {
            MasterAudio.UnpauseSoundGroup("Falling");
        }
    }

    [Handler]
    void Handler(Judge.GoldCollected msg) {
        // 캐릭터 변신: 금괴를 획득하면 변신한다.
        if (HasSpecialty(CharacterSpecialty.CanDisguiseIfCollectGold)) {
            // Gold triggers transformation only from the normal-suffix form. A new timeout starts
            // only if a transformed row actually exists, and any earlier timer is cancelled first.
            if (IsCharacterState(NORMAL_STATE)) {
                if (TransformCharacter()) {
                    Smart.Cleanup(ref disguiseTimeoutChore);
                    disguiseTimeoutChore = Chore.Execute<string, float>(DisguiseTimeoutChore, Character.Id, Model.CharacterOptions.HulkRetentionTime);
                }
            }
        }
        // 헐크의 경우 변신 유효 시간이 연장되어야 한다.
        if (IsCharacterState(TRANSFORMED_STATE)) {
            // While transformed, each gold piece restarts a running timeout, which extends the
            // form by a full HulkRetentionTime from this pickup.
            if (disguiseTimeoutChore != null && disguiseTimeoutChore.IsExecuting) {
                Smart.Cleanup(ref disguiseTimeoutChore);
                disguiseTimeoutChore = Chore.Execute<string, float>(DisguiseTimeoutChore, Character.Id, Model.CharacterOptions.HulkRetentionTime);
            }
        }
        // Collecting gold also restores a runner that is in guard form.
        if (IsKindGuard) {
            ResetCharacterFormKindGuard();
        }
    }

    /// <summary>
    /// The id is captured at start, so a timer only reverts the form it was started for. If the
    /// character has changed since then, for example to a guard form, the stale timer does nothing.
    /// </summary>
    IEnumerator DisguiseTimeoutChore(string characterId, float time) {
        yield return WaitFor.GameSeconds(time);
        if (characterId == Character.Id) ResetCharacter();
    }

    [Handler]
    void Handler(Stage.AllGoldCollected msg) {
        // 캐릭터 변신: 모든 금괴를 획득하면 변신한다.
        if (HasSpecialty(CharacterSpecialty.CanDisguiseIfCollectAllGold)) {
            // No timeout is started here; this form lasts until something else resets the
            // character.
            if (IsCharacterState(NORMAL_STATE)) TransformCharacter();
        }
    }

    [Handler(HandlerPriority.Late)]
    void Handler(Judge.RunnerCatched msg) {
        // 캐릭터 변신: guard에게 잡혔을 때 몸으로 부딪히는 경우(Judge에 의해 잡힘) 적에 의해 변환된다.
        if (HasSpecialty(CharacterSpecialty.CanDisguiseIfCaughtByGuard)) {
            // Gold carried by the catching guard is first dispatched as collected, then the runner
            // takes on the catcher's character row.
            if (msg.Catcher.CarriedGold != null) {
                new Judge.GoldCollected { Gold = msg.Catcher.CarriedGold }.Dispatch();
            }
            TransformCharacterTo(msg.Catcher.Character);
        } else if (!IsKindGuard) {
            // Characters without the disguise specialty die on capture unless they already wear a
            // guard form.
            new Judge.RunnerDied().Dispatch();
        }
    }

    [FSM]
    void Idle(Initializing e) {
        // Places the runner on the start block and claims that tile in the occupancy map. It faces
        // left when bit 0x1000000 of the block flags is clear, and the Standing motion is forced
        // so it plays even if it matches the current `motion`.
        var runner = Map.Data.GetAnySpecialBlock(BlockType.RunnerStart);
        Pos = runner.Pos.ToVector2();
        DestPos = runner.Pos;
        occupancyMap.Occupy(this, DestPos);
        IsLeft = ((int)runner.Flags & 0x1000000) == 0;
        PlayMotion(SpineMotion.Standing, true);
    }

    [FSM]
    void Idle(BeginState e) {
        // Picks an idle pose from the tile under the runner. Quadrupeds always stand; bipeds hang
        // on bars or ladders, and right after a ladder shot they hold a paused LadderDown pose.
        if (IsQuadruped) {
            PlayMotion(SpineMotion.Standing);
            return;
        }
        var oldPos = TilePos;
        var block = Map.GetBlock(oldPos);
        if (block == BlockType.Bar) {
            PlayMotion(SpineMotion.BarIdle);
        } else if (block == BlockType.Ladder) {
            PlayMotion(SpineMotion.LadderIdle);
        } else if (motion == SpineMotion.LadderShoot) {
            PlayMotion(SpineMotion.LadderDown, false, true);
        } else {
            // 사다리 입구에서 아래로 이동명령이 있을 때 아래로 사다리가 놓여있는 경우
            if (!MathfEx.IsInt(Pos.y) && oldPos.y < Pos.y && Map.GetBlock(oldPos.NextBottom) == BlockType.Ladder) {
                PlayMotion(SpineMotion.LadderIdle);
            } else {
                // Standing on a trapped guard shows the trampling pose, but only for characters
                // with CanGuardTrample.
                var guard = occupancyMap.GetEntityAt<Guard>(TilePos.NextBottom);
                bool trampling = guard != null && guard.IsTrapped() && HasSpecialty(CharacterSpecialty.CanGuardTrample);
                PlayMotion(trampling ? SpineMotion.Trampling : SpineMotion.Standing);
            }
        }
    }

    [FSM]
    void Idle(Updating e) {
        if(!occupancyMap.IsHoldable(TilePos, MoveAspect)) fsm.SwitchTo(State.Falling);
        // 캐릭터 변신: 일정 시간 가만히 있으면 변신한다.
        if (domain.Stage.IsInitialized && !domain.Stage.IsPaused && fsm.StateElapsedTime > Model.CharacterOptions.IdleDisguiseWait && HasSpecialty(CharacterSpecialty.CanDisguiseIfIdle)) {
            // After IdleDisguiseWait seconds in Idle on a running, unpaused stage, an
            // idle-disguise character switches to the "DullHead" row. If that row is missing,
            // nothing happens.
            var syamasal = Model.DB.CharacterTable.Find("DullHead");
            if (syamasal == null) return;
            TransformCharacterTo(syamasal);
        }
    }

    [FSM, Handler]
    void Idle(Guard.Boomed msg) {
        // When a guard whose destination is the tile below explodes, the pose drops back to
        // Standing. This ends a trampling pose over that guard.
        if (msg.Guard.DestPos == DestPos.NextBottom) {
            PlayMotion(SpineMotion.Standing);
        }
    }

    [FSM]
    void Looking(BeginState e) {
        // Kind-guard forms show plain idle poses instead of looking. Other forms pick the bar,
        // ladder or standing look motion, with lookDirection choosing the variant.
        var oldPos = TilePos;
        var block = Map.GetBlock(oldPos);
        if (IsKindGuard) {
            // Kind Guard의 경우 looking 모션을 사용하지 않는다.
            if (!IsQuadruped && block == BlockType.Bar) {
                PlayMotion(SpineMotion.BarIdle);
            } else if (!IsQuadruped && block == BlockType.Ladder) {
                PlayMotion(SpineMotion.LadderIdle);
            } else {
                PlayMotion(SpineMotion.Standing);
            }
            return;
        }
        if (block == BlockType.Bar) {
            PlayLookMotion(SpineMotion.BarLookSide);
        } else if (block == BlockType.Ladder) {
            PlayLookMotion(SpineMotion.LadderLookSide);
        } else {
            PlayLookMotion(SpineMotion.StandingLookSide);
        }
    }

    [FSM]
    void Looking(Updating e) {
        // Looking lasts only while blocked presses keep arriving. The first frame without input
        // returns the runner to Idle.
        if(!occupancyMap.IsHoldable(TilePos, MoveAspect)) fsm.SwitchTo(State.Falling);
        if (!commandInputed) fsm.SwitchTo(State.Idle);
    }

    [FSM]
    void MovingLR(Updating e) {
        if (DestPos.x != Pos.x) {
            IsLeft = DestPos.x < Pos.x;
        }
        // expectingPos is the tile behind DestPos, the one being left. For example, moving left
        // toward (4,y) gives (5,y).
        var expectingPos = IsLeft ? DestPos.NextRight : DestPos.NextLeft;
        // 명령이 없어도 움직이는 케이스를 고려한다.
        var expectingBlock = Map.GetBlock(expectingPos);
        var destBlock = Map.GetBlock(DestPos);
        var oldBlock = Map.GetBlock(TilePos);
        bool useCommandInputed = commandInputed;
        // Without input the runner still moves when a door touches the tile being left or the
        // target tile, or when it is already on the target tile and that tile can't hold it or
        // holds an exit. This keeps the runner from stopping halfway in those spots.
        if (!commandInputed) {
            if (IsFullAbsorbPos(expectingPos) || IsFullAbsorbPos(DestPos)) {
                useCommandInputed = true;
            } else if (DestPos == TilePos && IsHalfAbsorbPos(DestPos)) {
                useCommandInputed = true;
            }
        }
        if (useCommandInputed) {
            if (IsLeft) {
                // Max and Min clamp the step at DestPos.x, so a large deltaTime never overshoots
                // the target column.
                Pos = Pos.OverrideX (Mathf.Max(Pos.x - GetRunSpeed() * Time.deltaTime, DestPos.x));
            } else {
                Pos = Pos.OverrideX(Mathf.Min(Pos.x + GetRunSpeed() * Time.deltaTime, DestPos.x));
            }
        }
        CheckPosition();
        // 이동이 멈췄더라도 commanded가 true이면, 명령이 끝나도 Idle 상태로 돌아가지 않는다.
        if (useCommandInputed) {
            if (!IsQuadruped && oldBlock == BlockType.Bar) {
                PlayMotion(SpineMotion.BarMove);
            } else if (!IsQuadruped && expectingBlock == BlockType.Ladder) {
                PlayMotion(SpineMotion.LadderSide);
            } else {
                PlayMotion(SpineMotion.Run);
            }
            // On reaching the target column the runner goes Idle, unless a command this frame
            // already set a new DestPos, in which case walking continues without a stop frame.
            if (Pos.x == DestPos.x && !commanded) fsm.SwitchTo(State.Idle);
        } else {
            // Releasing input mid-way along a ladder-side move freezes the animation and keeps the
            // runner hanging in MovingLR. Any other release returns to Idle.
            if (motion == SpineMotion.LadderSide && expectingBlock == BlockType.Ladder && destBlock == BlockType.Ladder) {
                Spine.Paused = true;
            } else {
                fsm.SwitchTo(State.Idle);
            }
        }
    }

    [FSM]
    void BackWalk(Updating e) {
        // NOTE 'IsLeft'는 현재 바라보는 방향. 항상 목표지점 방향.
        var feetPos = IsLeft ? DestPos.NextLeft : DestPos.NextRight;
        // The motion is chosen from the tile under the runner and the tile on the facing side of
        // DestPos. Like MovingLR, each step is clamped at DestPos.x, and reaching it ends in Idle.
        var feetBlock = Map.GetBlock(feetPos);
        var oldBlock = Map.GetBlock(TilePos);
        if (IsLeft) {
            Pos = Pos.OverrideX(Mathf.Max(Pos.x - GetRunSpeed() * Time.deltaTime, DestPos.x));
        } else {
            Pos = Pos.OverrideX(Mathf.Min(Pos.x + GetRunSpeed() * Time.deltaTime, DestPos.x));
        }
        CheckPosition();
        if (oldBlock == BlockType.Bar) {
            PlayMotion(SpineMotion.BarMove);
        } else if (feetBlock == BlockType.Ladder) {
            PlayMotion(SpineMotion.LadderSide);
        } else {
            PlayMotion(SpineMotion.Run);
        }
        if (Pos.x == DestPos.x) fsm.SwitchTo(State.Idle);
    }

    [FSM]
    void MovingUD(Updating e) {
        // expectingPos is the tile being left, below DestPos when climbing up and above it when
        // going down.
        var expectingPos = IsUpward ? DestPos.NextBottom : DestPos.NextTop;
        var destBlock = Map.GetBlock(DestPos);
        // 명령이 없어도 움직이는 케이스를 고려한다.
        bool useCommandInputed = commandInputed;
        if (!commandInputed) {
            // Going down without input still completes the step when the target isn't a ladder and
            // the runner has already entered it, so it steps off the ladder onto the floor.
            // Door-adjacent positions also keep it moving.
            if (!IsUpward && destBlock != BlockType.Ladder && TilePos == DestPos) {
                useCommandInputed = true;
            } else if (IsFullAbsorbPos(expectingPos) || IsFullAbsorbPos(DestPos)) {
                useCommandInputed = true;
            }
        }
        if (useCommandInputed) {
            // A smaller y is upward. Each branch clamps at DestPos.y and plays the matching ladder
            // animation.
            if (DestPos.y < Pos.y) {
                Pos = Pos.OverrideY(Mathf.Max(Pos.y - GetRunSpeed() * Time.deltaTime, DestPos.y));
                CheckPosition();
                PlayMotion(SpineMotion.LadderUp);
            } else {
                Pos = Pos.OverrideY(Mathf.Min(Pos.y + GetRunSpeed() * Time.deltaTime, DestPos.y));
                CheckPosition();
                PlayMotion(SpineMotion.LadderDown);
            }
            // 이동이 멈췄더라도 commanded가 true이면, 명령이 끝나도 Idle 상태로 돌아가지 않는다.
            if (Pos.y == DestPos.y && !commanded) fsm.SwitchTo(State.Idle);
        } else {
            fsm.SwitchTo(State.Idle);
        }
    }

    [FSM]
    void HoleEscaping(BeginState e) {
        // DestPos is the diagonal tile the climb ends on. Pos is snapped there when the HoleClimb
        // animation completes, which guarantees the runner ends on a whole column.
        PlayMotion(SpineMotion.HoleClimb);
        DestPos = IsLeft ? TilePos.NextLT : TilePos.NextRT; // 올라간 후에, 타일 가로 정렬을 확실하게 하기 위함.
    }

    [FSM]
    IEnumerator HoleEscaping(Updating e) {
        // Waits until half of the animation has played in scaled time, then lifts the runner one
        // tile so occupancy and the judge see it out of the hole. For example, with animEnd 1.2
        // and StateTimeScale 1.5 the lift happens after 0.4 s in the state.
        var animEnd = Spine.ActiveAnim.AnimationState.Tracks.Items[0].AnimationEnd;
        var frame = fsm.StateElapsedTime * Spine.StateTimeScale;
        while (frame < animEnd * 0.5f) {
            yield return WaitFor.Update();
            animEnd = Spine.ActiveAnim.AnimationState.Tracks.Items[0].AnimationEnd;
            frame = fsm.StateElapsedTime * Spine.StateTimeScale;
        }
        Pos = TilePos.NextTop.ToVector2();
        CheckPosition();
    }

    [FSM]
    void HoleEscaping(SpineAssistant.AnimationCompleted msg) {
        // The attribute doesn't filter this handler, so other senders are rejected here. The
        // general AnimationCompleted handler has no HoleClimb case, so only this one ends the
        // escape.
        if (msg.Filter != (object)this) return;
        var motion = SpineMotionUtil.From(msg.AnimName);
        if (motion == SpineMotion.HoleClimb) {
            Pos = DestPos.ToVector2();
            fsm.SwitchTo(State.Idle);
        }
    }

    [FSM]
    void Falling(BeginState e) {
        // The fall always advances one tile at a time. The sound plays only when the fall distance
        // reported from here is three tiles or more, and the start tile is recorded for landedMsg.
        DestPos = TilePos.NextBottom;
        PlayMotion(SpineMotion.Fall);
        // 메이저 낙하시에만 낙하 사운드 재생
        if (occupancyMap.GetFallDistance(TilePos, MoveAspect, false) >= 3) {
            MasterAudio.PlaySound("Falling");
        }
        landedMsg.FallingPos = TilePos;
    }

    [FSM]
    void Falling(Updating e) {
        // Steps downward, clamped at DestPos.y. At each whole tile it checks for a hold: a biped
        // landing on a bar tile grabs the bar, others land, and with no hold DestPos moves one
        // tile lower so the fall continues next frame.
        Pos = Pos.OverrideY(Mathf.Min(Pos.y + GetFallSpeed() * Time.deltaTime, DestPos.y));
        CheckPosition();

        // 아직 DestPos위치에 도달하지 않았다면, Falling 모션을 계속 플레이
        if (Pos.y != DestPos.y) return;

        // 내려온 위치에서 홀드될 수 있다면, 홀드되는지 모션 보여주기
        if (occupancyMap.IsHoldable(DestPos, MoveAspect, IsQuadruped)) {
            // 바 그랩 모션 보여주기
            if (!IsQuadruped && Map.GetBlock(DestPos) == BlockType.Bar) {
                fsm.SwitchTo(State.BarGrabbing);
            } else {
                fsm.SwitchTo(State.Landing);
            }
        } else {
            // 홀드될 수 없다면, 한 칸 더 떨어진다
            DestPos = DestPos.NextBottom;
        }
    }

    [FSM]
    void Falling(EndState e) {
        // Stops the falling sound on every exit from Falling, whether by landing, grabbing a bar
        // or being interrupted.
        MasterAudio.StopAllOfSound("Falling");
    }

    [FSM]
    void Landing(BeginState e) {
        // The dust effect is placed at the bottom of the landing tile and tinted with the stage's
        // dark color. Idle follows when the Land animation completes.
        PlayMotion(SpineMotion.Land);
        // 착지하는 cell 하단에 파티클을 출력 
        Vector3 worldPos = Coordinates.MapToWorld(Pos + Coordinates.TILE_BOTTOM_OFFSET, -3f);
        var landingFx = PlaygroundEx.Play("FX_Landing", worldPos);
        landingFx.SetSharedMaterialPropertyRecursive("_Color", lightEnv.DarkColor);
        landedMsg.LandingPos = TilePos;
        landedMsg.Dispatch();
    }

    [FSM]
    void LandingRoll(BeginState e) {
        PlayMotion(SpineMotion.LandingRoll);
    }

    [FSM]
    void LandingRoll(Updating e) {
        // NOTE 'IsLeft'는 현재 바라보는 방향. 항상 목표지점 방향.
        if (DestPos.x != Pos.x) {
            // Faces the target first, then rolls toward it with the same clamped step used for
            // walking, ending in Idle at DestPos.x.
            IsLeft = DestPos.x < Pos.x;
        }
        if (IsLeft) {
            Pos =
                    Pos.OverrideX(Mathf.Max(Pos.x - GetRunSpeed() * Time.deltaTime, DestPos.x));
        } else {
            Pos =
                    Pos.OverrideX(Mathf.Min(Pos.x + GetRunSpeed() * Time.deltaTime, DestPos.x));
        }
        CheckPosition();
        if (Pos.x == DestPos.x) fsm.SwitchTo(State.Idle);
    }

    [FSM]
    void BarGrabbing(BeginState e) {
        // The grab animation's completion, handled in the AnimationCompleted handler, returns to
        // Idle.
        PlayMotion(SpineMotion.BarGrab);
    }

    [FSM]
    void ShootingMeltgun(BeginState e) {
        // The shot pose depends on the tile under the runner: hanging on a bar, on a ladder, or
        // standing.
        var runnerBlock = Map.GetBlock(TilePos);
        if (runnerBlock == BlockType.Bar) {
            PlayMotion(SpineMotion.HangingShoot);
        } else if (runnerBlock == BlockType.Ladder) {
            PlayMotion(SpineMotion.LadderShoot);
        } else {
            PlayMotion(SpineMotion.Shoot);
        }
    }

    [FSM]
    void Attack(BeginState e) {
        PlayMotion(SpineMotion.Attack);
    }

    [FSM]
    IEnumerator Attack(Updating e) {
        // The hit lands after AttackHitFrame frames, divided by 30 to get seconds in scaled
        // animation time. For example, 9 frames becomes 0.3 s, which at StateTimeScale 1.5 is 0.2
        // s of state time.
        var frame = fsm.StateElapsedTime * Spine.StateTimeScale;
        while (frame < Model.CharacterOptions.AttackHitFrame / 30.0f) {
            yield return WaitFor.Update();
            frame = fsm.StateElapsedTime * Spine.StateTimeScale;
        }
        // Single target: the nearest non-exiled guard in the same row, on the facing side and
        // within AttackDistance scaled by Character.Scale. For example, facing left at x 5 with
        // guards at 3.5 and 4.2 and a range of 2, the guard at 4.2 (distance 0.8) is hit.
        var guards = EntitySystem.GetList<Guard>();
        if (guards == null || guards.Count == 0) yield break;
        float attackDistance = Model.CharacterOptions.AttackDistance * Character.Scale;
        // single target attack. if succeeded,  stop now
        Guard target = null;
        float targetDistance = float.PositiveInfinity;
        foreach (var guard in guards) {
            if (guard.IsExiled) continue;
            // y 좌표는 같아야 한다.
            if (guard.TilePos.y != TilePos.y) continue;
            // 방향 일치하지 않는 guard는 제외
            if (IsLeft ? guard.Pos.x > Pos.x : guard.Pos.x < Pos.x) continue;
            // 가장 가까운 거리의 guard
            var d = IsLeft ? Pos.x - guard.Pos.x : guard.Pos.x - Pos.x;
            // 공격거리를 넘어가는 guard는 제외
            if (d > attackDistance) continue;
            if (d < targetDistance) {
                target = guard;
                targetDistance = d;
            }
        }
        if (target != null) {
            new Runner.Attacked { Target = target }.Dispatch();
        }
    }

    /// <summary>
    /// Fizzle poses mirror the shot poses; their completion returns the runner to Idle.
    /// </summary>
    [FSM]
    void ShootingMeltgunFizzle(BeginState e) {
        var runnerBlock = Map.GetBlock(TilePos);
        if (runnerBlock == BlockType.Bar) {
            PlayMotion(SpineMotion.HangingShootFizzle);
        } else if (runnerBlock == BlockType.Ladder) {
            PlayMotion(SpineMotion.LadderShootFizzle);
        } else {
            PlayMotion(SpineMotion.ShootFizzle);
        }
    }

    [FSM]
    void PortalDrifting(BeginState e) {
        // The runner is exiled, hidden and removed from occupancy for the whole drift, so nothing
        // can collide with it on the way.
        IsExiled = true;
        // 스파인 비활성화를 해주지 않으면, 포탈 스테이지에서 원위치가 나타나는 문제가 발생
        Spine.Active = false;
        stateBeginPos = Pos;
        occupancyMap.Unoccupy(this);
    }

    [FSM]
    void PortalDrifting(Updating e) {
        var driftTime = Model.StageOptions.PortalDriftTime;
        // Linear travel over PortalDriftTime seconds. For example, with 0.8 the runner is halfway
        // at 0.4 s, and Vector2.Lerp clamps the factor at 1 on the last frame.
        var elapsedTime = fsm.StateElapsedTime / driftTime;
        Pos = Vector2.Lerp(stateBeginPos, DestPos.ToVector2(), elapsedTime);
        if (elapsedTime >= 1) {
            fsm.SwitchTo(State.Idle);
        }
    }

    [FSM]
    void PortalDrifting(EndState e) {
        // Snaps to the exact target, makes the runner visible and occupying again, then reports
        // the arrival tile.
        Pos = DestPos.ToVector2();
        IsExiled = false;
        Spine.Active = true;
        occupancyMap.Occupy(this, Pos);
        driftedMsg.To = DestPos;
        driftedMsg.Dispatch();
    }

    [FSM]
    void BeingUplifted(BeginState e) {
        // Starts a one-tile lift from the current position to the tile above.
        stateBeginPos = Pos;
        DestPos = TilePos.NextTop;
    }

    [FSM]
    void BeingUplifted(Updating e) {
        // 마치 PortalDrifting 상태에서 처럼, 지정된 시간동안 Position이 변경되어야 한다(TweenMovement와 유사하게)
        var stateElapsed = fsm.StateElapsedTime / Model.AnimTimeOptions.UDDoor_UpLiftTime;
        var fromPos = stateBeginPos;
        var toPos = DestPos.ToVector2();
        // CubicInOut eases the lift over UDDoor_UpLiftTime. Unlike a portal drift, CheckPosition
        // runs every frame, so occupancy and the judge follow the runner upward.
        Pos = Vector2.Lerp(fromPos, toPos, Easing.CubicInOut(stateElapsed));
        CheckPosition();
        if (stateElapsed >= 1) fsm.SwitchTo(State.Idle);
    }

    [FSM]
    void Dying(BeginState e) {
        // The Death animation's completion dispatches Died and enters GameOver.
        PlayMotion(SpineMotion.Death);
    }

    [FSM]
    void Exiting(BeginState e) {
        PlayMotion(SpineMotion.Exit);
    }

    [FSM]
    void GameOver(BeginState e) {
        // The animation is frozen on its current frame; no further state switches are made from
        // here.
        StopMotion();
        MasterAudio.PlaySound("Dead_Player");
    }

    void SetupView() {
        // Quadrupeds load only the side spine, while others load front and side spines. The view
        // starts paused with no tracks until the first PlayMotion.
        var skeletons = (Character.Skeleton == "Quadruped") ?
            new string[] { Character.Skeleton + "SideSpine" } :
            new string[] { Character.Skeleton + "FrontSpine", Character.Skeleton + "SideSpine" };
        Spine.Setup(Character.Id, skeletons);
        Spine.SetSkin(Character.Skin);
        Spine.ClearTracks();
        Spine.Paused = true;
        Spine.SetLayer("2D");
        Spine.SetReceiver(this);
        Spine.AttachBelow("2DRoot/StageOrigin");
        // The base scale of 0.125 is multiplied by Character.Scale unless IgnoreCharacterScale is
        // set; for example, a scale of 1.2 gives 0.15.
        Spine.SetLocalScaleXY(new Vector2(0.125f, 0.125f) * (Model.CharacterOptions.IgnoreCharacterScale ? 1 : Character.Scale));
        Spine.StateTimeScale = Model.AnimOptions.RunnerAnimSpeed;
        Spine.ClearCondition();
        Spine.AddCondition("CharacterKind", Character.Kind);
        Spine.AddCondition("Character", Character.Id);
        Spine.ProcessSoundEvent = true;
        Spine.QuerySoundEvent = true;
        Spine.ProcessFXEvent = true;
        Spine.DoNotDispatchProcessedFXEvent = false;
        Spine.QueryFXEvent = true;
        Spine.SetColor(lightEnv.DarkColor);
        SwapHand();
    }

    void SwitchToShootingMeltgun(Melvezo.PointI targetPos) {
        // Faces the target, reports the shot with its success flag, and enters the matching
        // shooting or fizzle state.
        IsLeft = targetPos.x < Pos.x;
        var success = occupancyMap.IsDiggable(targetPos);
        new Runner.MeltGunFired {
            Pos = targetPos,
            IsLeft = IsLeft,
            Success = success
        }.Dispatch();
        fsm.SwitchTo(success ? State.ShootingMeltgun : State.ShootingMeltgunFizzle);
    }

    void SwitchToAttack(Melvezo.PointI targetPos) {
        IsLeft = targetPos.x < Pos.x;
        fsm.SwitchTo(State.Attack);
    }

    /// <summary>
    /// Floor conditions are refreshed before occupancy and the judge, so sound and effect events
    /// that read them see the tile under the new position.
    /// </summary>
    void CheckPosition() {
        ApplyBlockAttr();
        occupancyMap.Occupy(this, Pos);
        judge.CheckPosition(this);
    }

    /// <summary>
    /// A motion restarts only when it changes or force is set. Hands are swapped when leaving a bar
    /// motion or on force. Flip and the pause flag are applied on every call, which is why moving
    /// states call this every frame.
    /// </summary>
    void PlayMotion(SpineMotion motion_, bool force = false, bool pause = false) {
        if (force || motion != motion_) {
            if (force || (!motion_.IsBarMotion() && motion.IsBarMotion())) {
                SwapHand();
            }
            motion = motion_;
            Spine.SetAnimation(0, motion.ToAnimName(), motion.IsLoop());
        }
        ApplyFlip();
        Spine.Paused = pause;
    }

    /// <summary>
    /// This depends on enum order: each look motion is followed by its Down variant and then its Up
    /// variant.
    /// </summary>
    void PlayLookMotion(SpineMotion baseMotion) {
        if (lookDirection.IsHorizontal()) {
            PlayMotion(baseMotion);
        } else if (lookDirection == MoveDirection.Down) {
            PlayMotion(baseMotion + 1);
        } else {
            PlayMotion(baseMotion + 2);
        }
    }

    /// <summary>
    /// Hand attachments swap only when the facing actually changes, so the gun stays in the hand on
    /// the facing side.
    /// </summary>
    void ApplyFlip() {
        if (Spine.SkeletonFlipX == IsLeft) return;
        SwapHand();
        Spine.SkeletonFlipX = IsLeft;
    }

    /// <summary>
    /// Facing left puts the gun on the left hand and the open hand on the right; facing right is
    /// the reverse.
    /// </summary>
    void SwapHand() {
        Spine.SetAttachment("hand_left", IsLeft ? "hand_left_gun" : "hand_left_openhand");
        Spine.SetAttachment("hand_right", IsLeft ? "hand_right_openhand" : "hand_right_gun");
    }

    void StopMotion() {
        Spine.Paused = true;
    }

    /// <summary>
    /// Root-moving motions position themselves and skip SetViewPosition. Speed-adjustable motions
    /// scale the animation speed by GetSpeedRatio, and all others play at 1.
    /// </summary>
    void UpdateView() {
        if (!motion.IsRootMovingMotion()) SetViewPosition(Pos);
        Spine.StateTimeScale = motion.IsSpeedAdjustableMotion() ?
            Model.AnimOptions.RunnerAnimSpeed * GetSpeedRatio() : 1.0f;
    }

    void SetViewPosition(Vector2 mapPos) {
        Spine.RootTr.localPosition = Coordinates.MapToWorld(mapPos + Coordinates.TILE_BOTTOM_OFFSET, -3f);
    }

    void DisplayDebugInfo() {
    }

    void ApplyBlockAttr() {
        // The Floor condition is cleared on every call and set again from the tile below only
        // while walking, falling or rolling. Other states play with no floor attribute.
        Spine.AddCondition("Floor", null);
        bool commandMode = true;
        commandMode &= fsm.CurrentState == State.MovingLR ||
            fsm.CurrentState == State.Falling ||
            fsm.CurrentState == State.LandingRoll;
        if (commandMode) {
            var oldPos = TilePos;
            var underTileInfo = Map.GetTileInfo(oldPos.NextBottom);
            if (underTileInfo != null) Spine.AddCondition("Floor", underTileInfo.FloorAttr);
        }
    }

    /// <summary>
    /// A tile that can't hold the runner or that holds an exit; MovingLR keeps moving through such
    /// a target tile without input.
    /// </summary>
    bool IsHalfAbsorbPos(Melvezo.PointI pos) {
        if (!occupancyMap.IsHoldable(pos, MoveAspect)) return true;
        if (occupancyMap.IsThere<Exit>(pos)) return true;
        return false;
    }

    /// <summary>
    /// True when a vertical door sits on the tile or the tile above, or a horizontal door beside it
    /// has its near side on this tile.
    /// </summary>
    bool IsFullAbsorbPos(Melvezo.PointI pos) {
        // UDDoor 체크
        Melvezo.PointI topPos = pos.NextTop;
        if (occupancyMap.IsThere<UDDoor>(pos)) return true;
        if (occupancyMap.IsThere<UDDoor>(topPos)) return true;
        // LRDoor 체크
        Melvezo.PointI leftPos = pos.NextLeft;
        LRDoor leftDoor = occupancyMap.GetEntityAt<LRDoor>(leftPos);
        if (leftDoor != null && leftDoor.RightPos == pos) return true;
        Melvezo.PointI rightPos = pos.NextRight;
        LRDoor rightDoor = occupancyMap.GetEntityAt<LRDoor>(rightPos);
        if (rightDoor != null && rightDoor.LeftPos == pos) return true;
        return false;
    }

    /// <summary>
    /// Ids follow the "name_state" form. The transformed row is the name plus "_transformed", so
    /// "orange_normal" looks up "orange_transformed". It returns false when the runner isn't in the
    /// normal form or no such row exists.
    /// </summary>
    bool TransformCharacter() {
        if (!IsCharacterState(NORMAL_STATE)) return false;
        string transformedCharacterName = GetCharacterName() + "_transformed";
        CharacterRow transformedCharacter = Model.DB.CharacterTable.Find(transformedCharacterName);
        if (transformedCharacter == null) return false;
        TransformCharacterTo(transformedCharacter);
        return true;
    }

    void ResetCharacter() {
        var runner = Model.DB.CharacterTable.Find(Model.Storage.SelectedCharacter);
        TransformCharacterTo(runner);
    }

    /// <summary>
    /// If the new skin isn't in the loaded skeleton, the view is rebuilt and the current state and
    /// motion are forced onto it. Otherwise only the skin and scale change. lastTransformTime
    /// starts the dig delay, and a transform effect, sound and Runner.Transformed follow in both
    /// cases.
    /// </summary>
    void TransformCharacterTo(CharacterRow character) {
        Character = character;
        Spine.AddCondition("CharacterKind", Character.Kind);
        Spine.AddCondition("Character", Character.Id);
        lastTransformTime = Time.time;
        if (Spine.SkelAnims[0].skeleton.Data.FindSkin(Character.Skin) == null) {
            SetupView();
            // SetupView cleared the tracks and paused Spine, so the current motion is forced to
            // replay on the rebuilt skeleton.
            fsm.SwitchTo(fsm.CurrentState, true);
            PlayMotion(motion, true);
        } else {
            Spine.SetSkin(Character.Skin);
            Spine.SetLocalScaleXY(new Vector2(0.125f, 0.125f) * (Model.CharacterOptions.IgnoreCharacterScale ? 1 : Character.Scale));
        }
        UpdateView();
        Spine.SetOrderFromZ(-10f);
        Vector3 worldPos = Coordinates.MapToWorld(Pos + Coordinates.TILE_BOTTOM_OFFSET, -3f);
        var transForm = PlaygroundEx.Play(character.Id == "Spirit" ? "FX_Transform_Spirit" : "FX_Transform", worldPos);
        transForm.SetSharedMaterialPropertyRecursive("_Color", lightEnv.DarkColor);
        MasterAudio.PlaySound("CharTransforming");
        SetCharacterEffect();
        new Runner.Transformed().Dispatch();
    }

    /// <summary>
    /// Any previous emotion effect and its timer are cancelled first. "Spirit" gets a lasting
    /// effect, while the angry effect is removed two seconds before HulkRetentionTime runs out.
    /// </summary>
    void SetCharacterEffect() {
        PlaygroundEx.Stop(ref characterFx);
        Smart.Cleanup(ref characterFxTimeoutChore);
        if (Character.Id == "Spirit") {
            characterFx = PlaygroundEx.Play("FX_Emotion_Spirit", Spine.RootTr, Coordinates.TileToWorld(0, -1));
        } else if (Character.Id == "Hulk_transformed") {
            characterFx = PlaygroundEx.Play("FX_Emotion_Angry", Spine.RootTr, Coordinates.TileToWorld(0, -1));
            characterFxTimeoutChore = Chore.Execute<string, float>(CharacterFxTimeoutChore, Character.Id,
                Model.CharacterOptions.HulkRetentionTime - 2);
        }
        if (characterFx != null) characterFx.SetSharedMaterialPropertyRecursive("_Color", lightEnv.DarkColor);
    }

    /// <summary>
    /// Removes the effect only if the character hasn't changed since the timer started.
    /// </summary>
    IEnumerator CharacterFxTimeoutChore(string characterId, float time) {
        yield return WaitFor.GameSeconds(time);
        if (characterId == Character.Id) Smart.Cleanup(ref characterFx);
    }

    string GetCharacterName() {
        // The name is everything before the first underscore; an id with no underscore is returned
        // whole.
        int characterNameIdx = Character.Id.IndexOf("_"); // 캐릭터는 '캐릭터명_상태' orange_normal 으로 표현.
        if (characterNameIdx == -1) return Character.Id;
        return Character.Id.Substring(0, characterNameIdx);
    }

    bool IsCharacterState(string state) {
        // Compares everything after the first underscore with the state. An id with no underscore
        // matches no state.
        int characterNameIdx = Character.Id.IndexOf("_"); // 캐릭터는 '캐릭터명_상태' orange_normal 으로 표현.
        if (characterNameIdx == -1) return false;
        return Character.Id.Substring(characterNameIdx + 1) == state;
    }

    /// <summary>
    /// When "Spirit" is selected, escaping a guard form leaves the "Spirit_empty" form for
    /// SpiritPenaltyTime, after which the timeout resets to the selected character. Other
    /// selections are restored at once.
    /// </summary>
    void ResetCharacterFormKindGuard() {
        if (Model.Storage.SelectedCharacter == "Spirit") {
            var headlessSpirit = Model.DB.CharacterTable.Find("Spirit_empty");
            TransformCharacterTo(headlessSpirit);
            Smart.Cleanup(ref disguiseTimeoutChore);
            disguiseTimeoutChore = Chore.Execute<string, float>(DisguiseTimeoutChore, Character.Id,
                Model.CharacterOptions.SpiritPenaltyTime);
        } else {
            ResetCharacter();
        }
    }
}

}
