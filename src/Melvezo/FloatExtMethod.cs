/*
 * Float helpers: tolerance comparisons, a check for values too close to zero to divide by, and a
 * finiteness test.
 */
using System;
using UnityEngine;

namespace Melvezo
{
    public static class FloatExtMethod
    {
        public struct MathfInternal
        {
            public static volatile float FloatMinNormal = 1.175494E-38f;
            public static volatile float FloatMinDenormal = float.Epsilon;
            /// <summary>
            /// If float.Epsilon reads back as 0, denormals are being flushed to zero, so Epsilon
            /// falls back to the smallest normal float.
            /// </summary>
            public static bool IsFlushToZeroEnabled = (FloatMinDenormal == 0);
            public static readonly float Epsilon = IsFlushToZeroEnabled ? FloatMinNormal : FloatMinDenormal;
        }

        public static bool IsEpsilonRange( this float value )
        {
            // Only ±0 and ±float.Epsilon pass; even 1e-30f fails.
            return ( -float.Epsilon <= value && value <= float.Epsilon );
        }

        public static bool IsBadDividingFloat( this float value )
        {
            return float.IsNaN( value ) || IsEpsilonRange( value );
        }

        /// <summary>
        /// Unityの推奨方法で等しいかどうか
        /// </summary>
        public static bool Approximately( this float lhs, float rhs )
        {
            // Relative tolerance of 1e-6 of the larger magnitude, with 8 * Epsilon as the floor
            // near zero: 1000f and 1000.0005f differ by 0.0005 < 0.001, so they count as equal.
            return Math.Abs( rhs - lhs ) < Math.Max( 1E-06f * Math.Max( Math.Abs( lhs ), Math.Abs( rhs ) ), MathfInternal.Epsilon * 8f );
        }

        public static bool Approximately( this float lhs, float rhs, float epsilon )
        {
            var sub = lhs - rhs;
            return -epsilon < sub && sub < epsilon;
        }

        public static bool IsValid( this float value )
        {
            return (float.IsNaN( value ) == false ) && (float.IsInfinity( value ) == false );
        }
    }

}
