/*
 * Extension helpers for SpineMotion. A two-way table maps each motion's int value to a Spine
 * animation name and is used to convert in both directions. Switch-based predicates sort motions
 * into looping, bar, ladder, speed-adjustable and root-moving groups. Failed lookups return
 * fallbacks instead of throwing.
 */
using UnityEngine;
using Melvezo;

namespace LodeRunner
{
    //--------------------------------------------------------------------------
    // モーションの拡張メソッド定義
    //--------------------------------------------------------------------------
    public static class SpineMotionUtil
    {
        /// <summary>
        /// モーションから動画アニメ名を取り出します.
        /// </summary>
        public static string ToAnimName(this SpineMotion motion)
        {
            // The enum is cast to int because the table is keyed by int. When the lookup yields
            // null, the result becomes the literal "Invalid", for example for any SpineMotion
            // value not listed in motionToAnim.
            return motionToAnim.ToSecondOrDefault((int)motion) ?? "Invalid";
        }

        /// <summary>
        /// アニメ名から対応するSpineMotionを取得します.
        /// </summary>
        public static SpineMotion From(string animName)
        {
            int motion;
            // An unknown name logs a warning and returns Standing, so callers always get a motion.
            // Because "standing" also maps to Standing, the return value alone can't tell a real
            // Standing from a failed lookup.
            if (!motionToAnim.TryGetValueSecond(animName, out motion)) {
                Debug.LogWarning("SpineMotionUtil.From(): No such SpineMotion: " + animName);
                return SpineMotion.Standing;
            }
            return (SpineMotion)motion;
        }

        /// <summary>
        /// Returns false for the one-shot motions: shooting, death, exit, trapped, hole climb,
        /// birth, jumps, hops and landing. Every motion not listed returns true, including Run,
        /// Fall, Rolling, Sleep and ChopAttack.
        /// </summary>
        public static bool IsLoop(this SpineMotion motion)
        {
            switch (motion) {
                case SpineMotion.Shoot:
                case SpineMotion.ShootFizzle:
                case SpineMotion.HangingShoot:
                case SpineMotion.HangingShootFizzle:
                case SpineMotion.LadderShoot:
                case SpineMotion.LadderShootFizzle:
                case SpineMotion.Death:
                case SpineMotion.Exit:
                case SpineMotion.Trapped:
                case SpineMotion.HoleClimb:
                case SpineMotion.Birth:
                case SpineMotion.JumpReady:
                case SpineMotion.Jump:
                case SpineMotion.JumpEnd:
                case SpineMotion.HopUp:
                case SpineMotion.HopUp_Land:
                case SpineMotion.HopDown:
                case SpineMotion.HopDown_Land:
                case SpineMotion.Land:
                    return false;

                default:
                    return true;
            }
        }

        /// <summary>
        /// True only for the six bar motions. HangingShoot and HangingShootFizzle are not listed,
        /// so they return false.
        /// </summary>
        public static bool IsBarMotion(this SpineMotion motion)
        {
            switch (motion) {
                case SpineMotion.BarMove:
                case SpineMotion.BarIdle:
                case SpineMotion.BarLookSide:
                case SpineMotion.BarLookDown:
                case SpineMotion.BarLookUp:
                case SpineMotion.BarGrab:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// True only for the seven ladder motions. LadderShoot and LadderShootFizzle are not
        /// listed, so they return false.
        /// </summary>
        public static bool IsLadderMotion(this SpineMotion motion)
        {
            switch (motion) {
                case SpineMotion.LadderUp:
                case SpineMotion.LadderDown:
                case SpineMotion.LadderSide:
                case SpineMotion.LadderIdle:
                case SpineMotion.LadderLookSide:
                case SpineMotion.LadderLookDown:
                case SpineMotion.LadderLookUp:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns false for the death, exit, hole, birth, sleep and standing or idle motions.
        /// Every other motion returns true, including Run, Fall, the bar and ladder movements and
        /// all shoot motions.
        /// </summary>
        public static bool IsSpeedAdjustableMotion(this SpineMotion motion)
        {
            switch (motion) {
                case SpineMotion.Death:
                case SpineMotion.Exit:
                case SpineMotion.Trapped:
                case SpineMotion.ReadyToEscape:
                case SpineMotion.HoleClimb:
                case SpineMotion.Birth:
                case SpineMotion.Sleep:
                case SpineMotion.Standing:
                case SpineMotion.StandingTrampling:
                case SpineMotion.StandingLookSide:
                case SpineMotion.StandingLookDown:
                case SpineMotion.StandingLookUp:
                case SpineMotion.BarIdle:
                case SpineMotion.LadderIdle:
                    return false;

                default:
                    return true;
            }
        }

        /// <summary>
        /// True only for the four hop motions and HoleClimb. Jump, JumpReady and JumpEnd are not
        /// included.
        /// </summary>
        public static bool IsRootMovingMotion(this SpineMotion motion)
        {
            switch (motion) {
                case SpineMotion.HopUp:
                case SpineMotion.HopUp_Land:
                case SpineMotion.HopDown:
                case SpineMotion.HopDown_Land:
                case SpineMotion.HoleClimb:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Each motion and each name appears once, which the reverse lookup in From depends on.
        /// Several names differ from their motion names: Shoot is shoot_del, Death is dead, Trapped
        /// is hole, HoleClimb is hole_out and HopUp is jump_up.
        /// </summary>
        static BiDictionary<int, string> motionToAnim = new BiDictionary<int, string> {
            { (int)SpineMotion.Standing, "standing" },
            { (int)SpineMotion.StandingTrampling, "standing_trampling" },
            { (int)SpineMotion.StandingLookSide, "standing_lookside" },
            { (int)SpineMotion.StandingLookDown, "standing_lookdown" },
            { (int)SpineMotion.StandingLookUp, "standing_lookup" },
            { (int)SpineMotion.Run, "run" },
            { (int)SpineMotion.Fall, "fall" },
            { (int)SpineMotion.Land, "fall_end" },
            { (int)SpineMotion.Rolling, "fall_rolling" },
            { (int)SpineMotion.BarMove, "bar" },
            { (int)SpineMotion.BarIdle, "bar_idle" },
            { (int)SpineMotion.BarLookSide, "bar_lookside" },
            { (int)SpineMotion.BarLookDown, "bar_lookdown" },
            { (int)SpineMotion.BarLookUp, "bar_lookup" },
            { (int)SpineMotion.BarGrab, "bar_grab" },
            { (int)SpineMotion.LadderUp, "ladder_up" },
            { (int)SpineMotion.LadderDown, "ladder_down" },
            { (int)SpineMotion.LadderSide, "ladder_side" },
            { (int)SpineMotion.LadderIdle, "ladder_idle" },
            { (int)SpineMotion.LadderLookSide, "ladder_lookside" },
            { (int)SpineMotion.LadderLookDown, "ladder_lookdown" },
            { (int)SpineMotion.LadderLookUp, "ladder_lookup" },
            { (int)SpineMotion.Shoot, "shoot_del" },
            { (int)SpineMotion.ShootFizzle, "shoot_del_fizzle" },
            { (int)SpineMotion.HangingShoot, "bar_shoot" },
            { (int)SpineMotion.HangingShootFizzle, "bar_shoot_fizzle" },
            { (int)SpineMotion.LadderShoot, "ladder_shoot" },
            { (int)SpineMotion.LadderShootFizzle, "ladder_shoot_fizzle" },
            { (int)SpineMotion.ChopAttack, "chopattack" },
            { (int)SpineMotion.Death, "dead" },
            { (int)SpineMotion.Exit, "exit" },
            { (int)SpineMotion.Trapped, "hole" },
            { (int)SpineMotion.ReadyToEscape, "hole_ready" },
            { (int)SpineMotion.HoleClimb, "hole_out" },
            { (int)SpineMotion.Birth, "birth" },
            { (int)SpineMotion.Sleep, "sleep" },
            { (int)SpineMotion.JumpReady, "jump_ready" },
            { (int)SpineMotion.Jump, "jump" },
            { (int)SpineMotion.JumpEnd, "jump_end" },
            { (int)SpineMotion.HopUp, "jump_up" },
            { (int)SpineMotion.HopUp_Land, "jump_up_end" },
            { (int)SpineMotion.HopDown, "jump_down" },
            { (int)SpineMotion.HopDown_Land, "jump_down_end" } };
    }
}
