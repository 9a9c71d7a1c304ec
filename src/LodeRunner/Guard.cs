/*
 * Abstract base for the guard characters on the tile map. It holds the guard's continuous map
 * position, its destination tile, its facing, any gold it carries and the movement abilities taken
 * from its character row. Subclasses supply the commands and state queries. InitializeModel must
 * succeed before InitializeView, because the view setup reads Character. CheckPosition,
 * CheckDestPos and GetSpeedRatio combine the subclass queries with the shared occupancy map, the
 * Moderator, the Judge and the Runner.
 */
using UnityEngine;
using Melvezo;
using LodeRunner.Model;
using static LodeRunner.Model.MapData;
using System;
using DG.Tweening;



namespace LodeRunner
{
    public abstract class Guard : ResettableEntity<DeployInfo>
    {
        [Injection] protected LightEnv LightEnv;
        [Injection] protected TileMap Map;
        [Injection] protected OccupancyMap OccupancyMap;
        [Injection] protected Moderator Moderator;
        [Injection] protected Judge Judge;
        [Injection] protected Runner Runner;

        protected SpineMotion Motion;

        protected DeployInfo DeployInfo;

		protected CompositeSpine Spine = new CompositeSpine();

        public CharacterRow Character { get; protected set; }
        public Vector2 Pos { get; protected set; }
        public PointI DestPos { get; protected set; }
        /// <summary>
        /// Rounds the continuous Pos to the nearest tile, so while the guard is moving this can
        /// differ from DestPos.
        /// </summary>
        public PointI TilePos { get { return Coordinates.ToTile_Round(Pos); } }
        public bool IsJumpable
        {
            // Reads the subclass GetMoveAspect result, not the MoveAspect field, so a subclass can
            // report abilities other than the ones set in InitializeModel.
            get { return (GetMoveAspect() & MoveAspect.Jumpable) != 0; }
        }
        public bool IsHoppable
        {
            get { return (GetMoveAspect() & MoveAspect.Hoppable) != 0; }
        }
        public bool IsExiled { get; protected set; }
        public Gold CarriedGold { get; protected set; }
        public bool IsAngry { get; protected set; }
        public bool IsLeft { get; protected set; }

        /// <summary>
        /// Bits are only OR-ed in by InitializeModel, so a second initialization keeps any bits set
        /// earlier.
        /// </summary>
        protected MoveAspect MoveAspect;

        public class GoldReleased : MessageBase
        {
            public Gold Gold;
            public PointI Pos;
        }

        public class Boomed : MessageBase
        {
            public Guard Guard;
        }

        public class Exiled : MessageBase
        {
            public Guard Guard;
        }

        public class Revived : MessageBase
        {
            public Guard Guard;
        }



        //
        // Commands.
        //

        public abstract bool IsUserControllable();

        public abstract bool IsAbleToCommandLeft();
        public abstract bool CommandLeft();

        public abstract bool IsAbleToCommandRight();
        public abstract bool CommandRight();

        public abstract bool IsAbleToCommandUp();
        public abstract bool CommandUp();

        public abstract bool IsAbleToCommandDown();
        public abstract bool CommandDown();

        public abstract bool IsAbleToCommandJumpLeft();
        public abstract bool CommandJumpLeft();

        public abstract bool IsAbleToCommandJumpRight();
        public abstract bool CommandJumpRight();

        public abstract bool IsAbleToCommandHopLeftUp();
        public abstract bool CommandHopLeftUp();

        public abstract bool IsAbleToCommandHopLeftDown();
        public abstract bool CommandHopLeftDown();

        public abstract bool IsAbleToCommandHopRightUp();
        public abstract bool CommandHopRightUp();

        public abstract bool IsAbleToCommandHopRightDown();
        public abstract bool CommandHopRightDown();

        public abstract void LookAt(bool isLeft);

        public abstract bool IsRunnerCatchable();

        public abstract bool IsFalling();

        public abstract bool IsMovingLR();

        public abstract bool IsMovingUD();

        public abstract bool IsGoldCapturable();

        public abstract bool IsTrapped();

        public abstract bool IsHoleEscaping();


        public abstract MoveAspect GetMoveAspect();

        /// <summary>
        /// ApplyBlockAttr runs first, then the guard's current Pos is registered in the occupancy
        /// map, and only then does the Judge examine the guard.
        /// </summary>
        protected void CheckPosition()
        {
            ApplyBlockAttr();
            OccupancyMap.Occupy(this, Pos);
            Judge.CheckPosition(this);
        }

        /// <summary>
        /// The animation restarts only when the motion changes or force is set. Flip and pause are
        /// applied on every call, so turning around takes effect without restarting the current
        /// animation.
        /// </summary>
        protected void PlayMotion(SpineMotion motion_, bool force = false, bool pause = false)
        {
            if (force || Motion != motion_)
            {
                Motion = motion_;
                Spine.SetAnimation(0, SpineMotionUtil.ToAnimName(Motion), SpineMotionUtil.IsLoop(Motion));
            }

            Spine.SkeletonFlipX = IsLeft;
            Spine.Paused = pause;
        }

        protected abstract void ApplyBlockAttr();

        protected abstract float GetRunSpeed();

        protected abstract float GetFallSpeed();

        //
        // Model.
        //

        protected bool InitializeModel(DeployInfo info)
        {
            DeployInfo = info;
            // On a failed lookup the method returns before touching Pos, DestPos or either
            // occupancy map, so the guard claims no tile.
            Character = DB.CharacterTable.Find(DeployInfo.Row.PlayAttr);
            if (Character == null)
            {
                Debug.LogError("Guard.InitializeView(): Can't find the Character: " + DeployInfo.Row.PlayAttr);
                return false;
            }
            if ((Character.Specialty & CharacterSpecialty.MovableInHole) != 0)
            {
                MoveAspect |= MoveAspect.MovableInHole;
            }
            if ((Character.Specialty & CharacterSpecialty.Jumpable) != 0)
            {
                MoveAspect |= MoveAspect.Jumpable;
            }
            if ((Character.Specialty & CharacterSpecialty.Hoppable) != 0)
            {
                MoveAspect |= MoveAspect.Hoppable;
            }

            Pos = DeployInfo.Pos.ToVector2();
            DestPos = DeployInfo.Pos;
            // The guard faces left unless the GuardRight deploy flag is set.
            IsLeft = (DeployInfo.Flags & DeployFlags.GuardRight) == 0;

            CarriedGold = null;
            IsAngry = false;

            // The starting tile is claimed in both the occupancy map and the Moderator, as
            // CheckDestPos does later for each new move.
            OccupancyMap.Occupy(this, DestPos);
            Moderator.OccupyGuardPosition(this, DestPos);
            return true;
        }

        //
        // View.
        //

        protected virtual void UpdateView()
        {
			// For root-moving motions the view position is not overwritten from Pos here.
			if (!SpineMotionUtil.IsRootMovingMotion(Motion))
			{
	            SetViewPosition(Pos);
			}
        }

        /// <summary>
        /// Starts from the global guard ratio, applies the angry multiplier, then exactly one state
        /// multiplier chosen in priority order: falling, left/right, up/down, hole escape. For
        /// example, with a base of 1, AngryMultiplier 1.5 and RunSpeed 2, an angry guard running on
        /// floor gets 3. A guard in none of those states keeps only the base and angry factors.
        /// </summary>
        protected float GetSpeedRatio()
        {
            float speedRatio = CharacterOptions.GuardSpeedRatio;
            if (IsAngry)
            {
                speedRatio *= Character.AngryMultiplier;
            }
            if (IsFalling())
            {
                speedRatio *= Character.FallSpeed;
            }
            else if (IsMovingLR())
            {
                // The bar speed applies if either the rounded current tile or the destination tile
                // is a bar, so it covers stepping onto or off a bar.
                if (Map.GetBlock(TilePos) == BlockType.Bar || Map.GetBlock(DestPos) == BlockType.Bar)
                {
                    speedRatio *= Character.BarSpeed;
                }
                else
                {
                    speedRatio *= Character.RunSpeed;
                }
            }
            else if (IsMovingUD())
            {
                speedRatio *= Character.LadderSpeed;
            }
            else if (IsHoleEscaping())
            {
                speedRatio *= Character.RunSpeed;
            }
            return speedRatio;
        }

        //
        // Action.
        //

        protected bool CheckDestPos(PointI toPos)
        {
            // guard とのチェックは runner のみ
            if (Runner.IsKindGuard || Runner.IsHorrible)
            {
                // Only when the runner is guard-kind or horrible does the guard refuse a tile the
                // runner is moving into or out of, or is standing on.
                if (Coordinates.IsMovingInOut(toPos, Runner.Pos, Runner.DestPos)) { return false; }
                if (Coordinates.IsOnTile(toPos, Runner.Pos, Runner.DestPos)) { return false; }
            }

            if (OccupancyMap.IsThere<Guard>(toPos)) { return false; }

            // Runs last, so the Moderator is asked only after the runner and guard checks have
            // passed.
            if (!Moderator.OccupyGuardPosition(this, toPos)) { return false; }

            return true;
        }

        //
        // Debug.
        //

        protected virtual void DisplayDebugInfo()
        {

        }

        //
        // Resource.
        //

        protected void InitializeView(params string[] prefabNames)
        {
            // Reads Character, so it needs a successful InitializeModel first.
            Spine.Setup(Character.Id, prefabNames);
            Spine.SetSkin(Character.Skin);

            Spine.ClearTracks();
            Spine.Paused = true;
            Spine.SetLayer("2D");
            Spine.SetReceiver(this);
            Spine.AttachBelow("2DRoot/StageOrigin");
            // The base scale of 0.125 is multiplied by the character's own Scale unless
            // IgnoreCharacterScale is set. For example, Scale 2 gives 0.25.
            Spine.SetLocalScaleXY(new Vector2(0.125f, 0.125f) * (CharacterOptions.IgnoreCharacterScale ? 1 : Character.Scale));
			Spine.StateTimeScale = AnimOptions.GuardAnimSpeed;
			Spine.ClearCondition();
			Spine.AddCondition("CharacterKind", Character.Kind);
            Spine.AddCondition("Character", Character.Id);
			Spine.ProcessSoundEvent = true;
			Spine.QuerySoundEvent = true;
			Spine.ProcessFXEvent = true;
			Spine.DoNotDispatchProcessedFXEvent = false;
			Spine.QueryFXEvent = true;

            // Places the view root at Pos before draw order and color are applied.
            UpdateView();
            Spine.SetOrderFromZ(-10);
            Spine.SetColor(LightEnv.DarkColor);
        }
        
        protected void SetViewPosition(Vector2 mapPos)
        {
            // TILE_BOTTOM_OFFSET is added in map units before the conversion to world space.
            Spine.RootTr.localPosition = Coordinates.MapToWorld(mapPos + Coordinates.TILE_BOTTOM_OFFSET, -3f);
        }
    }
}
