// Stand-in for the murmurhash library: MurmurHash3 x64 128-bit as a HashAlgorithm (16-byte result: h1 then h2, little-endian).
using System;
using System.Security.Cryptography;

namespace Murmur
{
    // Auto picks the x64 variant (the stand-in always runs as a 64-bit process).
    public enum AlgorithmPreference { Auto, X64 }

    public static class MurmurHash
    {
        /// <summary>
        /// Ignores managed and preference and always returns this managed x64 hash, whereas the
        /// library returns an unmanaged implementation when managed is false and an x86 variant
        /// when that is chosen, which gives a different 128-bit result.
        /// </summary>
        public static Murmur128 Create128(uint seed = 0, bool managed = true, AlgorithmPreference preference = AlgorithmPreference.Auto)
        {
            return new Murmur128(seed);
        }
    }

    public class Murmur128 : HashAlgorithm
    {
        const ulong C1 = 0x87c37b91114253d5UL, C2 = 0x4cf5ad432745937fUL;

        readonly uint seed;
        readonly byte[] pending = new byte[16];
        int pendingCount;
        ulong h1, h2, length;

        internal Murmur128(uint seed)
        {
            this.seed = seed;
            HashSizeValue = 128;
            Initialize();
        }

        public uint Seed { get { return seed; } }

        public override void Initialize()
        {
            h1 = h2 = seed;
            length = 0;
            pendingCount = 0;
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            length += (ulong)cbSize;
            int end = ibStart + cbSize;
            if (pendingCount > 0)
            {
                int take = Math.Min(16 - pendingCount, cbSize);
                Buffer.BlockCopy(array, ibStart, pending, pendingCount, take);
                pendingCount += take;
                ibStart += take;
                if (pendingCount < 16)
                    return;
                Block(pending, 0);
                pendingCount = 0;
            }
            for (; ibStart + 16 <= end; ibStart += 16)
                Block(array, ibStart);
            pendingCount = end - ibStart;
            Buffer.BlockCopy(array, ibStart, pending, 0, pendingCount);
        }

        void Block(byte[] b, int i)
        {
            ulong k1 = BitConverter.ToUInt64(b, i), k2 = BitConverter.ToUInt64(b, i + 8);
            h1 ^= Rotl(k1 * C1, 31) * C2;
            h1 = (Rotl(h1, 27) + h2) * 5 + 0x52dce729;
            h2 ^= Rotl(k2 * C2, 33) * C1;
            h2 = (Rotl(h2, 31) + h1) * 5 + 0x38495ab5;
        }

        protected override byte[] HashFinal()
        {
            ulong k1 = 0, k2 = 0;
            for (int i = pendingCount - 1; i >= 8; i--) k2 = (k2 << 8) | pending[i];
            for (int i = Math.Min(pendingCount, 8) - 1; i >= 0; i--) k1 = (k1 << 8) | pending[i];
            if (pendingCount > 8) h2 ^= Rotl(k2 * C2, 33) * C1;
            if (pendingCount > 0) h1 ^= Rotl(k1 * C1, 31) * C2;

            h1 ^= length; h2 ^= length;
            h1 += h2; h2 += h1;
            h1 = Mix(h1); h2 = Mix(h2);
            h1 += h2; h2 += h1;

            var result = new byte[16];
            BitConverter.TryWriteBytes(new Span<byte>(result, 0, 8), h1);
            BitConverter.TryWriteBytes(new Span<byte>(result, 8, 8), h2);
            return result;
        }

        static ulong Rotl(ulong x, int r) { return (x << r) | (x >> (64 - r)); }

        static ulong Mix(ulong k)
        {
            k ^= k >> 33; k *= 0xff51afd7ed558ccdUL;
            k ^= k >> 33; k *= 0xc4ceb9fe1a85ec53UL;
            k ^= k >> 33;
            return k;
        }
    }
}
