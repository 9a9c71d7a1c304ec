namespace LodeRunner
{
    /// <summary>
    /// A map entity that is placed once and not updated by the stage (text plates).
    /// </summary>
    public interface IPassiveMapEntity
    {
    }
}
