namespace LodeRunner
{
    /// <summary>
    /// A decoration entity behind the map (wires); cleaned up with the stage.
    /// </summary>
    public interface IBackgroundEntity
    {
    }
}
