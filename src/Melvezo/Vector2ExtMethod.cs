using UnityEngine;

namespace Melvezo
{
    /// <summary>
    /// Vector2에 대한 확장 static 메서드 컨테이너.
    /// </summary>
    public static class Vector2ExtMethod
    {
        /// <summary>
        /// x 성분을 대체합니다.
        /// </summary>
        /// <param name="vec"></param>
        /// <param name="x"></param>
        /// <returns></returns>
        public static Vector2 OverrideX(this Vector2 vec, float x)
        {
            // Vectors are structs, so vec itself is unchanged and a new value is returned.
            return new Vector2(x, vec.y);
        }

        /// <summary>
        /// y 성분을 대체합니다.
        /// </summary>
        /// <param name="vec"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public static Vector2 OverrideY(this Vector2 vec, float y)
        {
            return new Vector2(vec.x, y);
        }

        /// <summary>
        /// 두 벡터값의 근사 여부를 반환합니다.
        /// </summary>
        /// <param name="lhs"></param>
        /// <param name="rhs"></param>
        /// <returns></returns>
        public static bool Approximately(this Vector2 lhs, Vector2 rhs)
        {
            return Mathf.Approximately(lhs.x, rhs.x) && Mathf.Approximately(lhs.y, rhs.y);
        }

        /// <summary>
        /// 두 벡터값의 근사 여부를 반환합니다.
        /// </summary>
        /// <param name="lhs"></param>
        /// <param name="rhs"></param>
        /// <param name="epsilon"></param>
        /// <returns></returns>
        public static bool Approximately(this Vector2 lhs, Vector2 rhs, float epsilon)
        {
            Vector2 diffVec = lhs - rhs;
            // This is a per-component box test that is inclusive at the edge: (0,0) against
            // (0.1,0.1) with epsilon 0.1 is true. The Vector3 version measures straight-line
            // distance instead.
            return -epsilon <= diffVec.x && diffVec.x <= epsilon &&
                   -epsilon <= diffVec.y && diffVec.y <= epsilon;
        }

        /// <summary>
        /// 길이가 같은 수직인 벡터를 반환합니다.
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        public static Vector2 Perpendicular(this Vector2 v)
        {
            // Gives the same result as RotateCW90: (1,0) becomes (0,-1).
            return new Vector2(v.y, -v.x);
        }

        /// <summary>
        /// 90도 반시계방향으로 회전한 벡터를 반환합니다.
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        public static Vector2 RotateCCW90(this Vector2 v)
        {
            return new Vector2(-v.y, v.x);
        }

        /// <summary>
        /// 90도 시계방향으로 회전한 벡터를 반환합니다.
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        public static Vector2 RotateCW90(this Vector2 v)
        {
            return new Vector2(v.y, -v.x);
        }

        /// <summary>
        /// 주어진 각도만큼 회전시킨 벡터를 반환합니다.
        /// </summary>
        /// <param name="v"></param>
        /// <param name="angle">회전시킬 각도(도, Degree)</param>
        /// <returns></returns>
        public static Vector2 Rotate(this Vector2 v, float angle)
        {
            // The angle is in degrees and a positive value turns counterclockwise: (1,0) at 90
            // gives about (0,1), with tiny float residues left over.
            float rad = angle * Mathf.Deg2Rad;
            float sin = Mathf.Sin(rad);
            float cos = Mathf.Cos(rad);

            Vector2 ret;
            ret.x = v.x * cos + v.y * (-sin);
            ret.y = v.x * sin + v.y * cos;

            return ret;
        }
    }
}
