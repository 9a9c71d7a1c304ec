using UnityEngine;

namespace Melvezo
{
    /// <summary>
    /// Vector3에 대한 확장 static 메서드 컨테이너.
    /// </summary>
    public static class Vector3ExtMethod
    {
        /// <summary>
        /// 두 벡터값의 근사 여부를 반환합니다.
        /// </summary>
        /// <param name="lhs"></param>
        /// <param name="rhs"></param>
        /// <returns></returns>
        public static bool Approximately(this Vector3 lhs, Vector3 rhs)
        {
            return Mathf.Approximately(lhs.x, rhs.x) && Mathf.Approximately(lhs.y, rhs.y) && Mathf.Approximately(lhs.z, rhs.z);
        }

        /// <summary>
        /// 두 벡터값의 근사 여부를 반환합니다.
        /// </summary>
        /// <param name="lhs"></param>
        /// <param name="rhs"></param>
        /// <param name="epsilon"></param>
        /// <returns></returns>
        public static bool Approximately(this Vector3 lhs, Vector3 rhs, float epsilon)
        {
            // Straight-line distance with a strict test: epsilon 0 never matches, and a difference
            // exactly equal to epsilon fails.
            return Vector3.SqrMagnitude(lhs - rhs) < epsilon * epsilon;
        }

        public static bool IsValid(this Vector3 vec)
        {
            return vec.x.IsValid() && vec.y.IsValid() && vec.z.IsValid();
        }

        /// <summary>
        /// x 성분을 대체합니다.
        /// </summary>
        /// <param name="vec"></param>
        /// <param name="x"></param>
        /// <returns></returns>
        public static Vector3 OverrideX(this Vector3 vec, float x)
        {
            return new Vector3(x, vec.y, vec.z);
        }

        /// <summary>
        /// y 성분을 대체합니다.
        /// </summary>
        /// <param name="vec"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public static Vector3 OverrideY(this Vector3 vec, float y)
        {
            return new Vector3(vec.x, y, vec.z);
        }

        /// <summary>
        /// z 성분을 대체합니다.
        /// </summary>
        /// <param name="vec"></param>
        /// <param name="z"></param>
        /// <returns></returns>
        public static Vector3 OverrideZ(this Vector3 vec, float z)
        {
            return new Vector3(vec.x, vec.y, z);
        }

        /// <summary>
        /// Same test as Approximately with epsilon.
        /// </summary>
        public static bool IsInRange(this Vector3 v1, Vector3 v2, float epsilon)
        {
            return (v1 - v2).sqrMagnitude < epsilon * epsilon;
        }

        // ----- Xz Vector Functions -----

        /// <summary>
        /// x - z 평면상의 두 벡터의 내적값을 반환합니다.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static float XZVectorDot(this Vector3 a, Vector3 b)
        {
            // The y of both vectors is ignored.
            return a.x * b.x + a.z * b.z;
        }

        /// <summary>
        /// x - z 평면상의 두 벡터의 외적값을 반환합니다.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static float XZVectorCross(this Vector3 a, Vector3 b)
        {
            // Positive when b lies on the side that XZVectorRotateLeft turns a toward: a (1,0,0)
            // with b (0,0,1) gives 1. The result is zero for parallel or zero vectors.
            return a.x * b.z - a.z * b.x;
        }

        /// <summary>
        /// x - z 평면상의 벡터를 왼쪽으로 회전시킵니다.
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        public static Vector3 XZVectorRotateLeft(this Vector3 v)
        {
            // Drops y: (1,5,0) becomes (0,0,1).
            return new Vector3(-v.z, 0f, v.x);
        }

        /// <summary>
        /// x - z 평면상의 벡터를 오른쪽으로 회전시킵니다.
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        public static Vector3 XZVectorRotateRight(this Vector3 v)
        {
            return new Vector3(v.z, 0f, -v.x);
        }

        /// <summary>
        /// x - z 평면상의 벡터를 angle만큼 회전시킵니다.
        /// </summary>
        /// <param name="v"></param>
        /// <param name="angle">라디안 단위, 시계방향인 경우 양수</param>
        /// <returns></returns>
        public static Vector3 XZVectorRotate(this Vector3 v, float angle)
        {
            // The angle is in radians and y is dropped: (1,0,0) with angle π/2 gives about
            // (0,0,1), the same as XZVectorRotateLeft.
            float sin = Mathf.Sin(angle);
            float cos = Mathf.Cos(angle);

            // (xcos - zsin, 0, xsin + zcos)
            return new Vector3(v.x * cos - v.z * sin, 0f, v.x * sin + v.z * cos);

        }

        /// <summary>
        /// Returns the quarter-turn of a that points toward b's side. When the cross product is
        /// zero, left is chosen.
        /// </summary>
        public static Vector3 XZVectorTangentNear(this Vector3 a, Vector3 b)
        {
            float dir = a.XZVectorCross(b);
            if (dir >= 0f)
            {
                return a.XZVectorRotateLeft();
            }
            else
            {
                return a.XZVectorRotateRight();
            }
        }

        /// <summary>
        /// x - z 평면상에 존재하는 a 벡터에 b 벡터를 근접하게 회전시키는 벡터를 구합니다.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="angle">  회전각 (라디안, 시계방향인 경우 양수)</param>
        /// <param name="b"></param>
        /// <returns></returns>
        public static Vector3 XZVectorRotateNear(this Vector3 a, float angle, Vector3 b)
        {
            // Rotates a toward b's side by angle; parallel or zero vectors use +angle.
            float dir = a.XZVectorCross(b);
            return dir >= 0f ? a.XZVectorRotate(angle) : a.XZVectorRotate(-angle);
        }
    }
}
