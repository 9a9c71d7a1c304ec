/*
 * Reads little-endian ints from byte arrays and formats bytes as uppercase hexadecimal text.
 */
using System.Text;

namespace Melvezo
{
    public static class BytesExtMethod
    {
        /// <summary>
        /// byte 配列 [pos] から4個の byte を int に変換する
        /// </summary>
        public static int ReadInt( this byte[] bytes, int pos )
        {
            // bytes[pos] is the lowest byte, so {0x01,0x00,0x00,0x00} at pos 0 gives 1; pos+3 must
            // be inside the array.
            return IntEx.FromByte( bytes[ pos + 3 ], bytes[ pos + 2 ], bytes[ pos + 1 ], bytes[ pos ] );
        }

        /// <summary>
        /// 16進数文字列に変換する。
        /// </summary>
        public static string ToHexString( this byte[] bytes )
        {
            var sb = new StringBuilder();
            for( int i = 0; i < bytes.Length; ++i )
            {
                // "X2" gives two uppercase digits per byte, so {0x0A, 0xFF} becomes "0AFF".
                sb.Append( bytes[ i ].ToString( "X2" ) );
            }
            return sb.ToString();
        }
    }
}
