using System;


namespace Melvezo
{
    public static class UIntExtMethod
    {
        /// <summary>
        /// n 番目の byte を得る
        /// </summary>
		public static byte ByteGet( this uint value, int index )
		{
			// index counts bytes from the least significant: 0x12345678 gives 0x78 at index 0 and
			// 0x12 at index 3.
			return (byte)((value >> (index*8)) & 0xff);
		}

        /// <summary>
        /// n 番目の byte を設定する
        /// </summary>
		public static uint ByteSet( this uint value, byte b, int index )
		{
			uint uintB = (uint)b;
			uintB <<= (index*8);
			uint mask = 0xffU;
			mask <<= (index*8);
			// Clear the target byte before OR-ing so the old bits do not mix with b:
			// ByteSet(0x12345678, 0xAB, 1) gives 0x1234AB78.
			value &= ~mask;
			return value | uintB;
		}
    }


    public static class UIntEx
    {

        /// <summary>
        /// 4つの byte から uint を復元する
        /// <remarks>
        /// byte b3 = (byte)(i &gt;&gt; 24);
        /// byte b2 = (byte)(i &gt;&gt; 16);
        /// byte b1 = (byte)(i &gt;&gt; 8);
        /// byte b0 = (byte)i;
        /// 
        /// で作られていると仮定している。IntEx.FromByte の uint 版
        /// </remarks>
        /// </summary>
		public static uint FromByte( byte b3, byte b2, byte b1, byte b0 )
		{
			// Casting to uint before shifting keeps a b3 >= 0x80 out of signed int arithmetic.
			return ( (uint)b3 << 24 ) | ( (uint)b2 << 16 ) | ( (uint)b1 << 8 ) | (uint)b0;
		}

        /// <summary>
        /// 16進数文字列から uint を作る
        /// </summary>
        public static uint FromHexString(string hexString)
        {
            // Parses base 16 and accepts an optional "0x" prefix. Bad text or a value above
            // uint.MaxValue throws.
            return Convert.ToUInt32( hexString, 16 );
        }
    }
}
