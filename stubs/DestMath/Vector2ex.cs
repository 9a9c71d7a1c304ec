// Stand-in for the Dest.Math geometry library: the vector conversions the scripts call.
using UnityEngine;

namespace Dest.Math
{
    public static class Vector2ex
    {
        // The 2D vector placed in the XY plane (z = 0).
        public static Vector3 ToVector3XY(this Vector2 vector) { return new Vector3(vector.x, vector.y, 0f); }
    }

    public static class Vector3ex
    {
        // The X and Y components (z dropped).
        public static Vector2 ToVector2XY(this Vector3 vector) { return new Vector2(vector.x, vector.y); }
    }
}
