/*
 * Compares doubles within an absolute tolerance; both bounds are strict, so a difference exactly
 * equal to error fails.
 */
using UnityEngine;

namespace Melvezo
{
    public static class DoubleExtMethod
    {
        /// <summary>
        /// error より近いなら、近いとみなす。
        /// </summary>
        public static bool EqualWithinError( this double lhs, double rhs, double error )
        {
            var sub = lhs - rhs;
            return -error < sub && sub < error;
        }
    }

}
