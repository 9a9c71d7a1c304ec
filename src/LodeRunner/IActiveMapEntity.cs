using Melvezo;

namespace LodeRunner
{
    /// <summary>
    /// A map entity the stage updates every frame while playing (Stage.Update).
    /// </summary>
    public interface IActiveMapEntity : IEntityUpdate
    {
    }
}
