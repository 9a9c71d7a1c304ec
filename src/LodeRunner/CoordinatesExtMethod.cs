/*
 * Lets a Vector2 map position call Coordinates' four tile converters as extension methods, as in
 * mapPos.ToLeftTile(); each one passes its argument straight through and returns Coordinates'
 * PointI result unchanged, so they follow the same rules as Coordinates.
 */
using UnityEngine;
using Melvezo;

namespace LodeRunner
{
    /// <summary>
    /// Coordinates' tile converters as extension methods of a map position.
    /// </summary>
    public static class CoordinatesExtMethod
    {
        public static PointI ToLeftTile(this Vector2 mapPos)
        {
            return Coordinates.ToLeftTile(mapPos);
        }

        public static PointI ToRightTile(this Vector2 mapPos)
        {
            return Coordinates.ToRightTile(mapPos);
        }

        public static PointI ToTopTile(this Vector2 mapPos)
        {
            return Coordinates.ToTopTile(mapPos);
        }

        public static PointI ToBottomTile(this Vector2 mapPos)
        {
            return Coordinates.ToBottomTile(mapPos);
        }
    }
}
