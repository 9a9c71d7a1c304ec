namespace LodeRunner
{
    /// <summary>
    /// What a down command does at a position (OccupancyMap.GetDownMoveAction).
    /// </summary>
    public enum DownMoveAction
    {
        None,
        Ladder,
        Falling,
    }
}
