namespace Melvezo
{
    public static class ArrayExtMethod
    {
        /// <summary>
        /// 配列が null か 要素数が 0 なら true
        /// </summary>
		public static bool IsNullOrEmpty<T>( this T[] array )
		{
			return ( null==array || 0==array.Length );
		}

        /// <summary>
        /// 指定された index の要素を除いた配列を作る。
        /// 配列がもともと null か 要素なしならば 空の配列が戻る
        /// </summary>
        public static T[] Remove<T>( this T[] array, int index )
        {
            // Null or empty input gives a new empty array, never null.
            if( array == null || array.Length == 0 )
            {
                return new T[ 0 ];
            }
            var len = array.Length - 1;
            var newArray = new T[ len ];
            // The result is one element shorter, and index must lie within the array:
            // Remove({a,b,c}, 1) gives {a,c}.
            for( int src = 0, dst = 0; src < array.Length; ++src, ++dst )
            {
                if( src == index )
                {
                    --dst; // 次にずらして入れるために dst を戻しておく
                    continue;
                }
                newArray[ dst ] = array[ src ];
            }
            return newArray;
        }
    }
}
