using UnityEngine;
using Melvezo;

namespace LodeRunner
{
    /// <summary>
    /// Converts between tile indices, fractional map positions, pixels, world units and screen
    /// points. Map y grows downward while world y grows upward, so every map-to-world step negates
    /// y.
    /// </summary>
    public class Coordinates
    {
        //=====================================================================
        // Common
        //=====================================================================

        public const int TILE_TEXTURE_WIDTH = 48;
        public const int TILE_TEXTURE_HEIGHT = 64;

        /// <summary>
        /// Tile size in pixels. TileToWorld, MapToWorld and MapToPixel scale by these, while
        /// WorldToMap divides by TILE_WIDTH_IN_WORLD and 0.64, so both sides must change together.
        /// </summary>
        public const int TILE_WIDTH = 48;
        public const int TILE_HEIGHT = 64;
        public const float TILE_HALF_WIDTH = 24.0f;
        public const float TILE_HALF_HEIGHT = 32.0f;

        /// <summary>
        /// Anchor offsets as fractions of a tile, with y measured downward: (0.5, 1.0) is bottom
        /// centre, (1.0, 0.0) is top right.
        /// </summary>
        public static readonly Vector2 TILE_TOP_OFFSET = new Vector2(0.5f, 0.0f);
        public static readonly Vector2 TILE_CENTER_OFFSET = new Vector2(0.5f, 0.5f);
        public static readonly Vector2 TILE_BOTTOM_OFFSET = new Vector2(0.5f, 1.0f);
        public static readonly Vector2 TILE_LT_OFFSET = new Vector2(0.0f, 0.0f);
        public static readonly Vector2 TILE_LEFT_OFFSET = new Vector2(0.0f, 0.5f);
        public static readonly Vector2 TILE_LB_OFFSET = new Vector2(0.0f, 1.0f);
        public static readonly Vector2 TILE_RT_OFFSET = new Vector2(1.0f, 0.0f);
        public static readonly Vector2 TILE_RIGHT_OFFSET = new Vector2(1.0f, 0.5f);
        public static readonly Vector2 TILE_RB_OFFSET = new Vector2(1.0f, 1.0f);

        /// <summary>
        /// Equals TILE_WIDTH * PIXEL_TO_METER, i.e. 48 * 0.01. It is the divisor in WorldToMap.
        /// </summary>
        public const float TILE_WIDTH_IN_WORLD = 0.48f;

        public const float PIXEL_TO_METER = 0.01f;

        public const int STANDARD_SCREEN_WIDTH = 1280;
        public const int STANDARD_SCREEN_HEIGHT = 720;

        //=====================================================================
        // Depth Constants
        //=====================================================================

        public const float STAGEBG_DEPTH_BASE = 30f;                // Base depth value for stage background.
        public const float STAGEBG_DEPTH_STEP = -1f;                // Step size for each incrementally-buit stage background.

        public const float TILE_CUSTOMOBJ_DEPTH = 1f;               // Depth value for a tile's custom object.
        public const float TILE_LAYER_DEPTH_BASE = 0f;              // Base depth value for tile layers.
        public const float TILE_LAYER_DEPTH_STEP = -1f;             // Step size for each incrementally-built tile layer.
        public const float TILETEXT_LAYER_DEPTH = -0.5f;            // Depth for tile texts.
        public const float PLAY_LAYER_DEPTH = -1f;                  // Depth for the play layer (player, monsters, ...)
        public const float OVERRIDETILE_LAYER_DEPTH = -1.1f;        // Depth for the overridetile layer.

        public const float PLAYER_DEPTH = -3f;                      // Depth for the player.
        public const float MELTING_LAYER_DEPTH = -1.5f;             // Depth for the melting layer.
        public const float NAVIGATION_DEPTH = -4f;                  // Depth for the navigation.
        public const float LIGHT_DEPTH = -5f;                       // Depth for the light spot, fog effect.
        public const float WEATHER_DEPTH = -6f;                     // Depth for the weather effect.
        public const float MAINLIGHT_DEPTH = -7f;                   // Depth for the main light effect.
        public const float DEBUG_DEPTH = -9f;                       // Depth for the debug object. (Text, Debug Quad...)

        public const float CAMERA_DEPTH = -10f;                     // Depth for the camera.

        /// <summary>
        /// Negative, so a more negative depth (closer to the camera) gives a larger sorting order.
        /// For example, PLAYER_DEPTH -3 gives order 30.
        /// </summary>
        public const float DEPTH_TO_ORDER = -10f;                   // 1 depth ~= 10 order in layer, in through-transition.

        //=============================================================================
        // Coordinate Tranformations
        //=============================================================================

        public static Vector3 UIToWorld(Camera camera2D, Vector3 uiPos)
        {
            // The returned z is the camera distance, which is dropped so results stay on the z = 0
            // plane.
            Vector3 ret = camera2D.ScreenToWorldPoint(uiPos);
            return ret.OverrideZ(0);
        }

        public static Vector3 WorldToUI(Camera camera2D, Vector3 worldPos)
        {
            Vector3 ret = camera2D.WorldToScreenPoint(worldPos);
            return ret.OverrideZ(0);
        }

        // Pixel image of the tile 0,0 starts at the origin.
        public static Vector3 TileToWorld(int x, int y, float z = 0)
        {
            // Example: tile (2, 3) maps to world (0.96, -1.92). Tile 0,0's top-left corner sits at
            // the origin, and rows go down into negative y.
            return new Vector3(x * TILE_WIDTH * PIXEL_TO_METER, -y * TILE_HEIGHT * PIXEL_TO_METER, z);
        }

        public static Vector3 TileToWorld(PointI pos, float z = 0)
        {
            return new Vector3(pos.x * TILE_WIDTH * PIXEL_TO_METER, -pos.y * TILE_HEIGHT * PIXEL_TO_METER, z);
        }

        // Pixel image of the tile 0,0 starts at the origin.
        public static Vector3 MapToWorld(Vector2 mapPos, float z = 0)
        {
            return new Vector3(mapPos.x * TILE_WIDTH * PIXEL_TO_METER, -mapPos.y * TILE_HEIGHT * PIXEL_TO_METER, z);
        }

        public static Vector2 WorldToMap(Vector3 worldPos)
        {
            // Inverse of MapToWorld. 0.64 is TILE_HEIGHT * PIXEL_TO_METER. Example: world (0.96,
            // -1.92) gives map (2, 3).
            return new Vector2(worldPos.x / TILE_WIDTH_IN_WORLD, -worldPos.y / 0.64f);
        }

        public static Vector2 MapToPixel(Vector2 mapPos)
        {
            // y is negated, so the pixel result uses the same y-up sense as world space.
            return new Vector2(mapPos.x * TILE_WIDTH, -mapPos.y * TILE_HEIGHT);
        }

        public static Vector2 PixelToWorld(Vector2 pixel)
        {
            return pixel * PIXEL_TO_METER;
        }

        public static Vector2 WorldToPixel(Vector2 world)
        {
            return world / PIXEL_TO_METER;
        }

        //=============================================================================
        // Coordinate Converters (Fractional) (mapPos)
        //=============================================================================

        // Scroll common logic.
        public static PointI ToLeftTile(Vector2 mapPos)
        {
            // Snapping a near-integer x first keeps float noise such as 3.0000001 from shifting
            // the ceiling. Exactly on 3 gives tile 2, and 3.4 gives tile 3.
            if (MathfEx.IsInt(mapPos.x))
                mapPos.x = Mathf.Round(mapPos.x);
                
            return new PointI(Mathf.CeilToInt(mapPos.x - 1.0f), Mathf.RoundToInt(mapPos.y));
        }

        // Scroll common logic.
        public static PointI ToRightTile(Vector2 mapPos)
        {
            // Same snapping as ToLeftTile. x = 3 gives 4, and x = 3.4 gives 4.
            if (MathfEx.IsInt(mapPos.x))
                mapPos.x = Mathf.Round(mapPos.x);

            return new PointI(Mathf.FloorToInt(mapPos.x + 1.0f), Mathf.RoundToInt(mapPos.y));
        }

        // Scroll common logic.
        public static PointI ToTopTile(Vector2 mapPos)
        {
            // Same pattern on y. y = 5 gives row 4, and y = 5.2 gives row 5.
            if (MathfEx.IsInt(mapPos.y))
                mapPos.y = Mathf.Round(mapPos.y);

            return new PointI(Mathf.RoundToInt(mapPos.x), Mathf.CeilToInt(mapPos.y - 1.0f));
        }

        // Scroll common logic.
        public static PointI ToBottomTile(Vector2 mapPos)
        {
            // y = 5 gives row 6, and y = 5.2 gives row 6.
            if (MathfEx.IsInt(mapPos.y))
                mapPos.y = Mathf.Round(mapPos.y);

            return new PointI(Mathf.RoundToInt(mapPos.x), Mathf.FloorToInt(mapPos.y + 1.0f));
        }

        /// <summary>
        /// True only when both axes are within float tolerance of an integer, meaning the entity
        /// rests exactly on a tile and is not between two.
        /// </summary>
        public static bool IsAtExactTile(Vector2 mapPos)
        {
            return Mathf.Approximately(mapPos.x, Mathf.Round(mapPos.x))
                && Mathf.Approximately(mapPos.y, Mathf.Round(mapPos.y));
        }

        // IsOnSwitch depends on the horizontally moving speed per sec and the interval time.
        public static bool IsOnSwitch(Vector2 entityPos, PointI switchPos)
        {
            // The entity must occupy the tile directly above the switch (NextTop) and be within
            // 0.45 tiles horizontally. A speed step larger than the window could skip it.
            return ToTile_Round(entityPos) == switchPos.NextTop
                && Mathf.Abs(entityPos.x - switchPos.x) <= 0.45f;
        }

        public static PointI ToTile_Round(Vector2 mapPos)
        {
            return new PointI(Mathf.RoundToInt(mapPos.x), Mathf.RoundToInt(mapPos.y));
        }

        //=============================================================================
        // Triple tile logic.
        //=============================================================================

        // NOTE: Use this to retrieve all states - On/Coming In/Going Out.
        public static PointI ToTile(Vector2 mapPos)
        {
            // Floors, so a position between tiles resolves to the upper or left one. Negative
            // values floor downward, e.g. -0.2 gives -1.
            return new PointI(Mathf.FloorToInt(mapPos.x), Mathf.FloorToInt(mapPos.y));
        }
   
        // This is a transition state only.
        public static bool IsComingIn(PointI checkPos, Vector2 curPos, PointI destPos)
        {
            PointI fromPos = ToTile_Round(curPos);

            // TRUE if we are moving to destPos from any other tile.
            return destPos == checkPos && !(IsAtExactTile(curPos) && fromPos == destPos);
        }

        public static bool IsOnTile(PointI checkPos, Vector2 curPos, PointI destPos)
        {
            PointI fromPos = ToTile_Round(curPos);

            // TRUE if we are on the tile.
            return destPos == checkPos && fromPos == checkPos && IsAtExactTile(curPos);
        }

        // This is a transition state only.
        public static bool IsGoingOut(PointI checkPos, Vector2 curPos, PointI destPos)
        {
            PointI fromPos = EstimateFromPos(curPos, destPos);

            // A zero taxi distance means fromPos equals destPos, so the entity is staying, not
            // leaving.
            return fromPos == checkPos && checkPos.TaxiDistance(destPos) > 0;
        }

        public static bool IsMovingInOut(PointI checkPos, Vector2 curPos, PointI destPos)
        {
            return IsComingIn(checkPos, curPos, destPos) || IsGoingOut(checkPos, curPos, destPos);
        }

        // This is an estimation. Will be TRUE if we're ON fromPos.
        public static PointI EstimateFromPos(Vector2 curPos, PointI toPos)
        {
            // Resting on the destination returns it unchanged, so IsGoingOut sees zero distance.
            if (IsAtExactTile(curPos))
            {
                PointI fromPos = ToTile_Round(curPos);

                if (fromPos == toPos)
                    return toPos;
            }

            // Same X-axis, so it should be comming or going vertically.
            if (Mathf.Approximately(curPos.x, toPos.x))
            {
                // Ceil rounds a partial step up to a whole tile. curPos.y 4.3 heading to 6 gives
                // count 2, so the origin is tile y 4.
                int count = Mathf.CeilToInt(Mathf.Abs(toPos.y - curPos.y));
                PointI _offset = new PointI(0, curPos.y < toPos.y ? -count : count);

                return toPos + _offset;
            }

            // Same Y-axis, so it should be comming or going horizontally.
            if (Mathf.Approximately(curPos.y, toPos.y))
            {
                int count = Mathf.CeilToInt(Mathf.Abs(toPos.x - curPos.x));
                PointI _offset = new PointI(curPos.x < toPos.x ? -count : count, 0);

                return toPos + _offset;
            }

            // Diagonal or off-axis positions have no clear origin, so the rounded current tile is
            // the best guess.
            return ToTile_Round(curPos);
        }

    }
}
