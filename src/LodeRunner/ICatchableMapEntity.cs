using UnityEngine;

namespace LodeRunner
{
    /// <summary>
    /// A map entity the runner picks up by touching it (Judge.CheckCatching).
    /// </summary>
    public interface ICatchableMapEntity
    {
        bool IsTouched(Vector2 checkPos);
    }
}
