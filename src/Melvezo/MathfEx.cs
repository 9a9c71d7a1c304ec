/*
 * IsInt checks nearness to the rounded value; Distance gives the absolute difference.
 */
using UnityEngine;

namespace Melvezo
{
    public class MathfEx
    {
        public static bool IsInt(float x)
        {
            return Mathf.Approximately(x, Mathf.Round(x));
        }

        public static float Distance(float a, float b)
        {
            return Mathf.Abs(a - b);
        }
    }
}
