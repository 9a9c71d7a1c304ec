using System.Collections.Generic;
using System.Text;
using System;
using System.Linq;
using System.Collections;


namespace Melvezo
{
    /// <summary>
    /// Sequence shortcuts. SelectCastable and EachToString are lazy iterators, so nothing runs
    /// until the result is enumerated.
    /// </summary>
    public static class EnumerableExtMethod
    {
        /// <summary>
        /// IEnumerable の中から T 型にキャスト可能なものだけ抜き出して、キャスト結果を IEnumerable<T> にして返す
        /// </summary>
		public static IEnumerable<TTarget> SelectCastable<TTarget>( this IEnumerable source ) where TTarget : class
		{
			// "as" drops null elements and elements of other types instead of throwing.
			foreach( var item in source )
			{
				var casted = item as TTarget;
				if( casted != null )
				{
					yield return casted;
				}
			}
		}

        /// <summary>
        /// IEnumerable T の各要素に ToString を行い、指定のセパレータで結合した文字列を作る。
        /// </summary>
        /// <typeparam name="T">要素の型</typeparam>
        /// <param name="separator">区切り文字列</param>
        /// <returns>要素を ToString した文字列を separator で結合した文字列</returns>
        public static string DumpString<T>( this IEnumerable<T> enumerable, string separator = ", " )
        {
            // Debug 用なので処理効率は考えません
            var sb = new StringBuilder();
            // isFirst puts the separator only between elements: 1,2,3 gives "1, 2, 3", and an
            // empty sequence gives "".
            var isFirst = true;
            foreach( var o in enumerable )
            {
                if( isFirst )
                {
                    isFirst = false;
                }
                else
                {
                    sb.Append( separator );
                }
                sb.Append( o );
            }
            return sb.ToString();
        }

        /// <summary>
        /// IEnumerable T の各要素に ToString する
        /// </summary>
        /// <typeparam name="T">要素の型</typeparam>
        /// <returns>要素を ToString した IEnumerable</returns>
        public static IEnumerable<string> EachToString<T>( this IEnumerable<T> enumerable )
        {
            foreach( var o in enumerable )
            {
                // A null element throws here, while DumpString's Append(null) just adds nothing.
                yield return o.ToString();
            }
        }

        /// <summary>
        /// Union の key selector 指定バージョン
        /// </summary>
        public static IEnumerable<TSource> UnionWithSelector<TSource, TKey>( this IEnumerable<TSource> first, IEnumerable<TSource> second, Func<TSource, TKey> selector )
        {
            // Union の IEqualityComparer<TSource> comparer で比較する
            return first.Union( second, PartEqualityComparer.Create( selector ) );
        }
    }
}
