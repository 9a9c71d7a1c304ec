using UnityEngine;
using Melvezo;

/// <summary>
/// Transform helpers that name the other object by its scene path ("Root/Child/...").
/// </summary>
public static class TransformPathExtMethod
{
    /// <summary>
    /// Moves the transform under the object at parentPath; a path that finds nothing moves it to
    /// the scene root.
    /// </summary>
    public static void SetParent(this Transform tr, string parentPath, bool worldPositionStays)
    {
        tr.SetParent(TransformEx.Find(parentPath), worldPositionStays);
    }
}
