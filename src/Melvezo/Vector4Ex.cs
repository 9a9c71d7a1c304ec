/*
 * Builds a Vector4 from a Vector3's components plus a given w.
 */
using UnityEngine;

namespace Melvezo
{
    public static class Vector4Ex
    {
        public static Vector4 FromVector3(Vector3 vec, float w)
        {
            return new Vector4(vec.x, vec.y, vec.z, w);
        }
    }
}
