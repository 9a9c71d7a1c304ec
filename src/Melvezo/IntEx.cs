using System;

namespace Melvezo
{
    /// <summary>
    /// Rebuilds a 32-bit int from four bytes in little-endian order.
    /// </summary>
    public static class IntEx
    {
        /// <summary>
        /// 4つの byte から int を復元する
        /// <remarks>
        /// もともとの int は以下の方法で作られていると仮定されている。
        /// 
        /// byte b3 = (byte)(i &gt;&gt; 24);
        /// byte b2 = (byte)(i &gt;&gt; 16);
        /// byte b1 = (byte)(i &gt;&gt; 8);
        /// byte b0 = (byte)i;
        /// 
        /// </remarks>
        /// </summary>
        public static int FromByte( byte b3, byte b2, byte b1, byte b0 )
        {
            // The shifts run in int, so b3 becomes the sign byte: b3 >= 0x80 gives a negative
            // result, and FF FF FF FF gives -1.
            return ( b3 << 24 ) | ( b2 << 16 ) | ( b1 << 8 ) | b0;
        }

        /// <summary>
        /// 4つの byte から int を復元する
        /// <remarks>
        /// もともとの int は以下の方法で作られていると仮定されている。
        /// 
        /// buf[3] = (byte)(i &gt;&gt; 24);
        /// buf[2] = (byte)(i &gt;&gt; 16);
        /// buf[1] = (byte)(i &gt;&gt; 8);
        /// buf[0] = (byte)i;
        /// 
        /// </remarks>
        /// </summary>
        public static int FromBytes( byte[] buf )
        {
            // Exactly four bytes are required. A longer buffer is rejected rather than read in
            // part.
            if( buf.Length != 4 )
            {
                throw new System.Exception( "buf.Length should be 4: " + buf.Length );
            }
            return ( buf[ 3 ] << 24 ) | ( buf[ 2 ] << 16 ) | ( buf[ 1 ] << 8 ) | buf[ 0 ];
        }

        /// <summary>
        /// 4つの byte から int を復元する offset は buf の開始位置
        /// <remarks>
        /// もともとの int は以下の方法で作られていると仮定されている。
        /// 
        /// buf[offset + 3] = (byte)(i &gt;&gt; 24);
        /// buf[offset + 2] = (byte)(i &gt;&gt; 16);
        /// buf[offset + 1] = (byte)(i &gt;&gt; 8);
        /// buf[offset] = (byte)i;
        /// 
        /// </remarks>
        /// </summary>
        public static int FromBytes( byte[] buf, int offset )
        {
            // offset + 4 must not exceed Length. With Length 8, offsets up to 4 are accepted.
            if( buf.Length < offset + 4 )
            {
                throw new System.Exception( "buf.Length is not enough 4: " + buf.Length + " / " + offset );
            }
            return ( buf[ offset + 3 ] << 24 ) | ( buf[ offset + 2 ] << 16 ) | ( buf[ offset + 1 ] << 8 ) | buf[ offset ];
        }
    }
}
