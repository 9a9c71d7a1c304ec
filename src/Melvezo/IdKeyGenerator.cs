/*
 * An identifier value type wraps a long and is compared, ordered and hashed by that number, with 0
 * reserved as Invalid. IdKeyGenerator hands out keys from a shared counter, and IdKeyRef wraps a
 * key in a class whose equality also follows the number.
 */
using System;
using UnityEngine;

namespace Melvezo
{
    public struct IdKey : IEquatable<IdKey>
    {
        /// <summary>
        /// From also returns this on unparsable input, so a failed parse and a parsed "0" give
        /// equal keys.
        /// </summary>
        public static readonly IdKey Invalid = new IdKey(0);

        private readonly long raw;

        public IdKey(long value)
        {
            raw = value;
        }

        public override string ToString() { return raw.ToString(); }

        public override bool Equals(object rhs)
        {
            if (rhs == null) return false;
            // This is an exact type check, so a boxed long or an IdKeyRef holding the same number
            // does not compare equal.
            if (rhs.GetType() != typeof(IdKey)) return false;
            return this == (IdKey)rhs;
        }

        public bool Equals(IdKey rhs) { return raw == rhs.raw; }

        public override int GetHashCode()
        {
            // The hash folds the high and low 32 bits with XOR, so 4294967297 (high 1, low 1)
            // hashes to 0, the same as 0 and -1.
            var num = (int)(raw >> 32);
            var num2 = (int)raw;
            return num ^ num2;
        }

        public static IdKey From(string str)
        {
            long val;
            // TryParse fails on null, on non-digits and on values outside the long range, and each
            // of these gives Invalid.
            if (long.TryParse(str, out val)) return new IdKey(val);
            return Invalid;
        }

        // Comparisons
        public static bool operator ==(IdKey lhs, IdKey rhs) { return lhs.raw == rhs.raw; }

        public static bool operator !=(IdKey lhs, IdKey rhs) { return lhs.raw != rhs.raw; }

        public static bool operator <(IdKey lhs, IdKey rhs) { return lhs.raw < rhs.raw; }

        public static bool operator >(IdKey lhs, IdKey rhs) { return lhs.raw > rhs.raw; }

        public static bool operator <=(IdKey lhs, IdKey rhs) { return lhs.raw <= rhs.raw; }

        public static bool operator >=(IdKey lhs, IdKey rhs) { return lhs.raw >= rhs.raw; }

        // Casts
        public static explicit operator long (IdKey lhs) { return lhs.raw; }
    }

    public class IdKeyGenerator
    {
        // Do not use this value directly because this is NOT thread safe.
        public SyncLong Seed = new SyncLong(0);

        public IdKeyGenerator(long seed = 0)
        {
            Seed.Set(seed);
        }

        // NOTE: SetSeed is not thread-safe.
        public void SetSeed(long seed)
        {
            Seed.Set(seed);
        }

        // Thread-safe
        public IdKey Generate()
        {
            return new IdKey(Seed.Increase());
        }
    }

    /// <summary>
    /// A reference holder for an IdKey; two instances with the same number are equal and hash
    /// alike, so they act as the same dictionary key.
    /// </summary>
    public class IdKeyRef
    {
        public readonly IdKey Value;

        public IdKeyRef(IdKey value)
        {
            Value = value;
        }

        public override string ToString() { return Value.ToString(); }

        public override bool Equals(object rhs)
        {
            var other = rhs as IdKeyRef;
            // This == is the overloaded operator below, whose object casts let it handle null
            // without recursing.
            if (other == (IdKeyRef)null) return false;
            return Value == other.Value;
        }

        public bool Equals(IdKeyRef rhs)
        {
            if (rhs == (IdKeyRef)null) return false;
            return Value == rhs.Value;
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public static bool operator ==(IdKeyRef lhs, IdKeyRef rhs)
        {
            if ((object)lhs == null && (object)rhs == null) return true;
            if ((object)lhs == null || (object)rhs == null) return false;
            return lhs.Value == rhs.Value;
        }

        public static bool operator !=(IdKeyRef lhs, IdKeyRef rhs)
        {
            if ((object)lhs == null && (object)rhs == null) return false;
            if ((object)lhs == null || (object)rhs == null) return true;
            return lhs.Value != rhs.Value;
        }

        public static explicit operator long (IdKeyRef lhs)
        {
            // A null IdKeyRef throws here, because Value is read without a check.
            return (long)lhs.Value;
        }
    }
}
