namespace LodeRunner
{
    /// <summary>
    /// Character motions, in the order of SpineMotionUtil's animation table. Each look-side motion
    /// is followed by its look-down and look-up motions (BasicRunner.PlayLookMotion adds 1 or 2).
    /// </summary>
    public enum SpineMotion
    {
        Standing,
        StandingTrampling,
        StandingLookSide,
        StandingLookDown,
        StandingLookUp,
        Run,
        Fall,
        Land,
        Rolling,
        BarMove,
        BarIdle,
        BarLookSide,
        BarLookDown,
        BarLookUp,
        BarGrab,
        LadderUp,
        LadderDown,
        LadderSide,
        LadderIdle,
        LadderLookSide,
        LadderLookDown,
        LadderLookUp,
        Shoot,
        ShootFizzle,
        HangingShoot,
        HangingShootFizzle,
        LadderShoot,
        LadderShootFizzle,
        ChopAttack,
        Death,
        Exit,
        Trapped,
        ReadyToEscape,
        HoleClimb,
        Birth,
        Sleep,
        JumpReady,
        Jump,
        JumpEnd,
        HopUp,
        HopUp_Land,
        HopDown,
        HopDown_Land,

        // Names the runner's states use for the motions above.
        Trampling = StandingTrampling,
        LandingRoll = Rolling,
        Attack = ChopAttack,
    }
}
