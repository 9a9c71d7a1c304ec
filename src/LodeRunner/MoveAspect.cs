namespace LodeRunner
{
    /// <summary>
    /// Movement abilities tested by OccupancyMap and the path finders; combined with | and &amp;.
    /// </summary>
    [System.Flags]
    public enum MoveAspect
    {
        None                    = 0,
        MovableInHole           = 1 << 0,
        MovableAboveActiveGuard = 1 << 1,
        Jumpable                = 1 << 2,
        Hoppable                = 1 << 3,
        HoldableAboveHole       = 1 << 4,
        LadderClimbable         = 1 << 5,
        CrossEdge               = 1 << 6,
    }
}
