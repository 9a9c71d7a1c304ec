/*
 * Defines the abstract Runner, the command surface every controllable character exposes, and
 * RunnerController, which turns directional and dig input into those commands. Runner also holds
 * the shared state (position, destination tile, facing, buff) and the message types. It computes
 * speed as a base chosen by skeleton type times a ratio built from options, buff, fever mode and
 * the current kind of movement. RunnerController resolves diagonal and between-tile input before
 * issuing a move. A dig request is stored as a reservation that its Update walks the runner toward
 * and then carries out. The first Move or Dig dispatches MoveStarted once.
 */
using UnityEngine;
using Melvezo;
using AnimDataMap = System.Collections.Generic.Dictionary<string, string>;

namespace LodeRunner
{
    /// <summary>
    /// 로드 러너가 가지고 있는 조작 가능한 동작들의 정의. 타일맵상의 충돌 판별과 최대 이동거리 등을 제외하고,
    /// 이 클래스에서 선언된 메소드를 통해 모든 조작을 수행할 수 있다. 유저의 입력이든, 리플레이든, 검보딩이든.
    /// </summary>
    /// <seealso cref="RunnerController"/>
    /// <seealso cref="GuardController"/>
    /// <seealso cref="ReplayGuardController"/>
    public abstract class Runner : ResettableEntity
    {
        //===============================================================================
        // 선언
        //===============================================================================
        #region // Declarations ------------------------------------------------
        //----- 필수 의존성
        [Injection]
        protected TileMap        Map;

        //----- 상수
        public const string      NORMAL_STATE = "normal";
        public const string      TRANSFORMED_STATE = "transformed";

        //----- 뷰
        protected CompositeSpine Spine = new CompositeSpine();

        //----- 메시지 정의
        public class MeltGunFired : MessageBase
        {
            public PointI Pos;
            public bool   IsLeft;
            public bool   Success;
        }
        public class Attacked : MessageBase
        {
            public Guard  Target;
        }
        public class Buried : MessageBase
        {
        }
        public class Landed : MessageBase
        {
            public PointI FallingPos;
            public PointI LandingPos;
        }
        public class PortalDrifted : MessageBase
        {
            public PointI To;
        }
        public class Died : MessageBase
        {
        }
        public class Exited : MessageBase
        {
        }
        public class Commanded : MessageBase
        {
        }
        public class Transformed : MessageBase
        {
        }
        #endregion


        //===============================================================================
        // 일반
        //===============================================================================
        #region // Properties -----------------------------------------------------
        public CharacterRow Character { get; protected set; }
        public Vector2      Pos { get; protected set; }
        public PointI       DestPos { get; protected set; }
        public PointI       TilePos { get { return Coordinates.ToTile_Round(Pos); } }
        public bool         IsSpeedBuff { get; protected set; }
        public bool         IsLeft { get; protected set; }
        public bool         IsUpward { get; protected set; }
        public bool         IsExiled { get; protected set; }
        /// <summary>
        /// false when no character is set; otherwise true only for that one character id.
        /// </summary>
        public bool         IsHorrible { get { return Character != null && Character.Id == "CTL_transformed"; } }
        public bool         IsKindGuard { get { return Character != null && Character.Kind == "Guard"; } }
        /// <summary>
        /// The same two flags are always returned, whatever the character.
        /// </summary>
        public MoveAspect   MoveAspect { get { return MoveAspect.MovableInHole | MoveAspect.MovableAboveActiveGuard; } }

        public bool HasSpecialty(CharacterSpecialty specialty)
        {
            // Any shared bit counts, so a combined specialty mask passes when one of its flags is
            // present.
            return (Character.Specialty & specialty) != 0;
        }
        #endregion

        #region // Commands -------------------------------------------------------
        /// <summary>
        /// Each direction pairs an IsAbleTo query with a command; RunnerController asks
        /// IsAbleToCommandUp and IsAbleToCommandDown to resolve diagonal input.
        /// </summary>
        public abstract bool IsUserControllable();

        public abstract bool IsAbleToCommandUp();
        public abstract bool CommandUp();
        public abstract bool IsAbleToCommandDown();
        public abstract bool CommandDown();
        public abstract bool IsAbleToCommandLeft();
        public abstract bool CommandLeft();
        public abstract bool IsAbleToCommandRight();
        public abstract bool CommandRight();
        public abstract bool IsAbleToCommandBackWalk();
        public abstract bool CommandBackWalk();

        public abstract bool IsAbleToCommandDig();
        /// <summary>
        /// Used by RunnerController.Dig when tryIfFail is false, to reject a dig before reserving
        /// it.
        /// </summary>
        public abstract bool IsSuccessToCommandDig(PointI standPos, bool isLeft);
        public abstract bool CommandDigLeft();
        public abstract bool CommandDigRight();

        public abstract bool IsFalling();
        public abstract bool IsMovingLR();
        public abstract bool IsMovingUD();
        public abstract bool IsShooting();
        public abstract bool IsExiting();
        public abstract bool IsIdle();
        public abstract bool IsLooking();
        public abstract MoveDirection GetLookDirection();
        #endregion

        //===============================================================================
        // 내부
        //===============================================================================
        #region // Misc -----------------------------------------------------------
        protected float GetRunSpeed()
        {
            // Speed is the base times the ratio. For example, base 4, RunnerSpeedRatio 1, speed
            // buff multiplier 1.5, fever off, running on the ground with RunSpeed 1.2 gives 4 ×
            // 1.5 × 1.2 = 7.2.
            return GetRunSpeedBase() * GetSpeedRatio();
        }
        protected float GetFallSpeed()
        {
            return GetFallSpeedBase() * GetSpeedRatio();
        }
        protected float GetSpeedRatio()
        {
            float ratio = Model.CharacterOptions.RunnerSpeedRatio;
            if (IsSpeedBuff)
            {
                ratio *= Model.StageOptions.SpeedBuffMultiplier;
            }
            if (Model.StageOptions.FeverMode)
            {
                ratio *= Model.StageOptions.FeverMultiplier;
            }

            // Only one movement factor applies, checked in order: falling, then left/right, then
            // up/down; a runner doing none of these gets no movement factor.
            if (IsFalling())
            {
                ratio *= Character.FallSpeed;
            }
            else if (IsMovingLR())
            {
                // Bar speed applies when either the current or the destination tile is a bar, so
                // it takes effect as soon as the runner heads onto or off a bar.
                if (Map.GetBlock(TilePos) == BlockType.Bar || Map.GetBlock(DestPos) == BlockType.Bar)
                {
                    ratio *= Character.BarSpeed;
                }
                else
                {
                    ratio *= Character.RunSpeed;
                }
            }
            else if (IsMovingUD())
            {
                ratio *= Character.LadderSpeed;
            }
            return ratio;
        }
        float GetRunSpeedBase()
        {
            // A missing character or an unknown skeleton returns 0 with a warning, which makes the
            // final speed 0.
            if (Character == null)
            {
                Debug.LogWarning("Character is null.");
                return 0.0f;
            }
            // The skeleton string, not the character id, selects which option value is the base.
            switch (Character.Skeleton)
            {
                case "Human":        return Model.CharacterOptions.RunnerRunSpeed;
                case "GuardDefault": return Model.CharacterOptions.GuardRunSpeed;
                case "Quadruped":    return Model.CharacterOptions.QuadrupedRunSpeed;
                default:
                    Debug.LogWarning("Unknown Character Skeleton." + Character.Skeleton);
                    return 0.0f;
            }
        }
        float GetFallSpeedBase()
        {
            if (Character == null)
            {
                Debug.LogWarning("Character is null.");
                return 0.0f;
            }
            // Same selection as GetRunSpeedBase, using the fall speed options.
            switch (Character.Skeleton)
            {
                case "Human":        return Model.CharacterOptions.RunnerFallSpeed;
                case "GuardDefault": return Model.CharacterOptions.GuardFallSpeed;
                case "Quadruped":    return Model.CharacterOptions.QuadrupedFallSpeed;
                default:
                    Debug.LogWarning("Unknown Character Skeleton." + Character.Skeleton);
                    return 0.0f;
            }
        }
        #endregion
    }

    [EntityListing(new[] { typeof(RunnerControllerBase) })]
    public class RunnerController : RunnerControllerBase
    {
        //===============================================================================
        // 선언
        //===============================================================================
        #region // Declarations ------------------------------------------------

        //----- 필수 의존성
        [Injection]
        TileMap                  map;
        [Injection]
        OccupancyMap             occupancyMap;
        [Injection]
        Runner                   runner;

        //----- 옵션
        bool                     moveStarted;

        //----- 내부 상태 멤버
        bool                     digReserved; // 목적지에 도달 후 자동 굴착 여부
        // Holds the direction after adjustment, so the comparison in Move uses the resolved
        // direction, not the raw input.
        MoveDirection            lastDir;
        // Frozen at the moment of the Dig request; ControlRunner walks the runner back to this
        // tile before digging.
        PointI                   digStandPos;
        PointI                   digTargetPos;
        #endregion

        //===============================================================================
        // 생성자
        //===============================================================================
        #region // Initialization ---------------------------------------------------

        protected override bool OnSetup()
        {
            digReserved = false;

            return true;
        }


        protected override void OnCleanup()
        {
        }


        public override void Update()
        {
            // Each frame only drives a reserved dig; plain moves are issued directly from Move.
            ControlRunner();
        }


        #endregion


        //===============================================================================
        // 일반
        //===============================================================================
        #region // Commands -------------------------------------------------------
        public void Move(MoveDirection dir)
        {
             // 아직 굴착이 끝나지 않았을 수도 있으므로 굴착 명령 중엔 이동 금지
            if (digReserved)
            {
                return;
            }

            // 낙하 명령에 의해 처리 중인 경우에는 공회전을 방지하기 위해 이 명령의 최초 시행만을 허용.
            if (!moveStarted && runner.IsFalling())
            {
                return;
            }

            // 이제부터 Hold 상황 아님
            MakeTimeFlow();

            // 러너 기준 유효성 판단
            dir = AdjustDiagonalInput(dir);
            dir = AdjustInterTileInput(dir);

            // 이동 명령 수행 루틴
            CommandMove(dir);

            if (lastDir != dir)
            {
                digReserved = false;
            }
            // Recorded even when the runner could not move, so the next call compares with the
            // last requested direction.
            lastDir = dir;
        }
        public void Stop()
        {
            // Only cancels a pending dig; it does not send any command to the runner.
            digReserved = false;
        }

        // With tryIfFail true, the default, a dig is reserved even if it would fail from the
        // current tile; with false, IsSuccessToCommandDig is checked at the current tile first.
        public bool Dig(bool isLeft, bool tryIfFail = true)
        {
            MakeTimeFlow();

            if (!runner.IsAbleToCommandDig())
            {
                return false;
            }
            else if (!tryIfFail && !runner.IsSuccessToCommandDig(runner.TilePos, isLeft))
            {
                return false;
            }

            digReserved = true;
            digStandPos = runner.TilePos;
            // The target is the lower-left or lower-right neighbour of the stand tile;
            // ControlRunner uses only its x to choose the side.
            digTargetPos = isLeft ? digStandPos.NextLB : digStandPos.NextRB;

            return true;
        }
        public bool DigLeft()
        {
            return Dig(true);
        }

        public bool DigRight()
        {
            return Dig(false);
        }
        #endregion

        //===============================================================================
        // 내부
        //===============================================================================
        #region // Misc -----------------------------------------------------------
        MoveDirection AdjustDiagonalInput(MoveDirection dir)
        {
            // UpLeft becomes Up when the runner can go up and Left otherwise; down diagonals use
            // IsAbleToCommandDown in the same way.
            if (dir.IsDiagonal())
            {
                bool upDown = dir.IsUpDiagonal() ? runner.IsAbleToCommandUp() : runner.IsAbleToCommandDown();
                dir = upDown ? dir.ToVertical() : dir.ToHorizontal();
            }
            return dir;
        }
        // Vertical input between columns becomes horizontal. It heads toward DestPos when only the
        // destination column allows that vertical move, and otherwise back toward TilePos. For
        // example, with Pos.x 3.3, TilePos.x 3 and no ladder ahead, Up becomes Left because 3 <
        // 3.3.
        MoveDirection AdjustInterTileInput(MoveDirection dir)
        {
            PointI tilePos = runner.TilePos;
            if (dir.IsVertical())
            {
                float fx = runner.Pos.x;
                if (!fx.IsInt())
                {
                    if (dir == MoveDirection.Up && map.GetBlock(tilePos) != BlockType.Ladder && map.GetBlock(runner.DestPos) == BlockType.Ladder)
                    {
                        return runner.DestPos.x < runner.Pos.x ? MoveDirection.Left : MoveDirection.Right;
                    }
                    else if (dir == MoveDirection.Down && !IsAbleToMoveDown(tilePos) && IsAbleToMoveDown(runner.DestPos))
                    {
                        return runner.DestPos.x < runner.Pos.x ? MoveDirection.Left : MoveDirection.Right;
                    }
                    dir = tilePos.x < runner.Pos.x ? MoveDirection.Left : MoveDirection.Right;
                }
            }
            else if (dir.IsHorizontal())
            {
                // Horizontal input between rows is turned into vertical movement toward the row of
                // TilePos. A smaller row y means Up, so Pos.y 5.2 with TilePos.y 5 gives Up.
                float fy = runner.Pos.y;
                if (!fy.IsInt())
                {
                    dir = tilePos.y < runner.Pos.y ? MoveDirection.Up : MoveDirection.Down;
                }
            }
            return dir;
        }
        bool IsAbleToMoveDown(PointI pos)
        {
            // True when the tile below is a ladder.
            return map.GetBlock(pos.NextBottom) == BlockType.Ladder || map.GetBlock(pos) == BlockType.Ladder && map.GetBlock(pos) == BlockType.Space;
        }
        void ControlRunner()
        {
            if (!digReserved)
            {
                return;
            }
            // Reservations are carried out automatically only for user-controllable runners or
            // guard-kind characters.
            if (!runner.IsUserControllable() && !runner.IsKindGuard)
            {
                return;
            }

            // Characters that can attack guards, and guard kinds, may dig once their rounded tile
            // matches; all others must also sit exactly on a tile.
            bool isFree = runner.HasSpecialty(CharacterSpecialty.CanAttackGuard) || runner.IsKindGuard || Coordinates.IsAtExactTile(runner.Pos);
            if (isFree && runner.TilePos == digStandPos) // 굴착 지점에 도착
            {
                // The side comes from the target column compared with the current x: left when the
                // target lies to the left.
                if (digTargetPos.x < runner.Pos.x)
                {
                    runner.CommandDigLeft();
                }
                else
                {
                    runner.CommandDigRight();
                }
                // Cleared after one dig command whatever its result, so a failed dig is not
                // retried.
                digReserved = false;
            }
            else // 굴착 지점에 아직 도착 못함
            {
                // On an exact row, the runner walks toward the stand column. When it faces the
                // other way, CommandBackWalk is issued instead of CommandLeft or CommandRight.
                if (runner.Pos.y.IsInt())
                {
                    if (digStandPos.x < runner.Pos.x)
                    {
                        if (runner.IsLeft)
                        {
                            runner.CommandLeft();
                        }
                        else
                        {
                            runner.CommandBackWalk();
                        }
                    }
                    else
                    {
                        if (runner.IsLeft)
                        {
                            runner.CommandBackWalk();
                        }
                        else
                        {
                            runner.CommandRight();
                        }
                    }
                }
                else
                {
                    // Between rows, the runner first finishes the vertical move toward the stand
                    // row, using the same smaller-y-is-up convention as AdjustInterTileInput.
                    if (digStandPos.y < runner.Pos.y)
                    {
                        runner.CommandUp();
                    }
                    else
                    {
                        runner.CommandDown();
                    }
                }
            }
        }
        void MakeTimeFlow()
        {
            if (!moveStarted)
            {
                // Dispatched with a null argument; the flag ensures it is sent only once.
                new MoveStarted().Dispatch(null);
                moveStarted = true;
            }
        }
        void CommandMove(MoveDirection dir)
        {
            // Only the four straight directions issue a command; any other value does nothing, and
            // Move has already removed diagonals.
            switch (dir)
            {
                case MoveDirection.Left:  runner.CommandLeft();  break;
                case MoveDirection.Right: runner.CommandRight(); break;
                case MoveDirection.Up:    runner.CommandUp();    break;
                case MoveDirection.Down:  runner.CommandDown();  break;
            }
        }
        #endregion
    }
}
