/*
 * String helpers for null-or-empty checks, bool and number parsing with fallback defaults,
 * counting lines and line widths, cutting strings by length, position or delimiter, stripping
 * quotes and prefixes, and keeping only digit characters. The Slice variants build on each other:
 * the char overload finds the position and calls the position overload, and the SliceWithTrim
 * overloads trim both results of a successful slice. LeaveNumberOnly reuses one static
 * StringBuilder that every call clears first.
 */
using System;
using System.Text;


namespace Melvezo
{
    public static class StringExtMethod
    {
		public static bool IsNullOrEmpty( this string str )
		{
			return string.IsNullOrEmpty( str );
		}

		public static string OrIfNull( this string str, string defValue )
		{
			// Empty strings are replaced too, not just null: "".OrIfNull("x") gives "x".
			return string.IsNullOrEmpty( str ) ? defValue : str;
		}

        public static bool IsBoolString(this string str)
        {
            // Only these four exact spellings count; "TRUE" or " true" are rejected, unlike
            // ToBool, whose bool.TryParse ignores case and surrounding whitespace.
            return str=="True" || str=="true" || str=="False" || str=="false";
        }

        public static bool IsBoolTrueString(this string str)
        {
            return str=="True" || str=="true";
        }

        public static bool IsBoolFalseString(this string str)
        {
            return str=="False" || str=="false";
        }

        /// <summary>
        /// 文字列 = 改行文字の数 + 1 とした昔ながらの "行数"
        /// </summary>
        public static int LineCount( this string str )
        {
            // Starts at 1, so "" counts as one line and "a\nb\n" as three.
            int cr = 1;
            for( int i = 0; i < str.Length; ++i )
            {
                if( str[ i ] == '\n' )
                {
                    ++cr;
                }
            }
            return cr;
        }

        /// <summary>
        /// 複数行文字列の中の最大文字数を求める
        /// </summary>
        public static int MaxLineCharacterCount( this string str )
        {
            // 戻り値
            int result = 0;
            // 行潜在文字数
            int potentialCount = 0;
            // 文字列をすべて取得
            for( int i = 0; i < str.Length; i++ )
            {
                //今見ている文字
                char c = str[ i ];
                // \r は改行や文字数としてみなさない
                if( c == '\r' )
                {
                    // Skipping '\r' keeps "\r\n" endings from adding a character to the line
                    // before them.
                    continue;
                }
                // 改行文字の場合
                if( c == '\n' )
                {
                    // 戻り値より行文字数が大きい場合は代入する
                    if( result < potentialCount )
                    {
                        result = potentialCount;
                    }
                    // 初期化
                    potentialCount = 0;
                    continue;
                }
                // \n の場合上にくるので、\n以外は文字数をカウントする
                potentialCount++;
            }
            // The last line has no trailing '\n', so it is compared here: "ab\r\ncde" gives max(2,
            // 3) = 3.
            return Math.Max( result, potentialCount );
        }

        /// <summary>
        /// bool に変換する
        /// </summary>
        public static bool ToBool( this string text, bool defaultValue )
        {
            bool value;
            // bool.TryParse accepts "true" or "false" in any case; null or any other text gives
            // defaultValue.
            if(bool.TryParse(text, out value))
            {
                return value;
            }
            return defaultValue;
        }
		public static bool IsBoolFormat( this string text )
		{
			bool value;
			return bool.TryParse( text, out value );
		}

        /// <summary>
        /// int に変換する
        /// </summary>
        public static int ToInt( this string text, int defaultValue )
        {
            int value;
            // Null, non-numeric or out-of-range text all fall back to defaultValue.
            if(int.TryParse(text, out value))
            {
                return value;
            }
            return defaultValue;
        }
		
		public static bool IsIntFormat( this string text )
		{
			int value;
			return int.TryParse( text, out value );
		}
		/// <summary>
		/// long に変換する
		/// </summary>
		public static long ToLong( this string text, long defaultValue )
		{
			long value;
			if( long.TryParse( text, out value ) )
			{
				return value;
			}
			return defaultValue;
		}

        /// <summary>
        /// float に変換する
        /// </summary>
        public static float ToFloat( this string text, float defaultValue )
        {
            float value;
            // float and double TryParse here use the current culture's number format, so whether
            // "1,5" or "1.5" parses depends on the machine's settings.
            if(float.TryParse(text, out value))
            {
                return value;
            }
            return defaultValue;
        }
		
		public static bool IsFloatFormat( this string text )
		{
			float value;
			return float.TryParse( text, out value );
		}
        /// <summary>
        /// double に変換する
        /// </summary>
        public static double ToDouble( this string text, double defaultValue )
        {
            double value;
            if(double.TryParse(text, out value))
            {
                return value;
            }
            return defaultValue;
        }
		
		public static bool IsDoubleFormat( this string text )
		{
			double value;
			return double.TryParse( text, out value );
		}

        /// <summary>
        /// limitLength に文字数が制限された文字列を作る。制限以上の場合、後ろを ... にしてしまう
        /// </summary>
		public static string EllipsisReduce(this string str, int limitLength)
        {
            if( str.Length <= limitLength )
            {
                return str;
            }
            // The ellipsis counts toward the limit: "abcdefgh" with limit 6 becomes "abc...".
            return str.Substring(0, limitLength-3) + "...";
        }

        /// <summary>
        /// 文字列の両端にあるダブルクォーテーションを取り除く。
        /// </summary>
        public static string UndecorateQuote(this string str)
        {
            int startIndex = 0;
            int length = str.Length;
            // Each end is checked separately and either quote kind is accepted, so "'abc\""
            // becomes abc and an unquoted string comes back unchanged; str must not be empty.
            if( str[ 0 ] == '"' || str[ 0 ] == '\'' )
            {
                // 先頭にあるので index を 1 つずらし、 length も 1 つ減らす
                startIndex = 1;
                --length;
            }
            if( str[ str.Length - 1 ] == '"' || str[ str.Length - 1 ] == '\'' )
            {
                --length;
            }

            return str.Substring( startIndex, length );
        }

        public static string DecorateQuote(this string str, char q = '"')
        {
            return q + str + q;
        }
        
        /// <summary>
        /// 文字列を length 文字で切り詰める
        /// </summary>
        public static string Truncate(this string str, int length)
        {
            return (str.Length<=length) ? str : str.Substring(0, length);
        }
        
        /// <summary>
        /// 文字列を左から length 個取る
        /// </summary>
        public static string FromLeft(this string str, int length)
        {
            // Gives the same result as Truncate for every length.
            return (str.Length < length) ? str : str.Substring(0, length);
        }
        
        /// <summary>
        /// 文字列を右から length 個取る
        /// </summary>
        public static string FromRight(this string str, int length)
        {
            // Keeps the tail: "abcdef" with 2 gives "ef".
            return (str.Length < length) ? str : str.Substring(str.Length - length, length);
        }
        
        /// <summary>
        /// fromIndex から toIndex 手前までを切り取る。
        /// </summary>
        public static string Mid(this string str, int fromIndex, int toIndex)
        {
            // fromIndex at or past the end gives an empty string, and a toIndex past the end is
            // clamped to the length: "abcdef".Mid(2, 4) gives "cd" and .Mid(2, 99) gives "cdef".
            if (str.Length < fromIndex + 1)
            {
                return string.Empty;
            }
            
            if (str.Length < toIndex)
            {
                return str.Substring(fromIndex, str.Length-fromIndex);
            }
            
            return str.Substring(fromIndex, toIndex-fromIndex);
        }

        /// <summary>
        /// 指定された位置で文字列を２つに切り分ける。
        /// 位置が文字列の長さを超えていたら false が戻る。
        /// </summary>
        /// <param name="forepart">pos より前に位置する文字列を返す。</param>
        /// <param name="backpart">pos より後に位置する文字列を返す。</param>
        public static bool Slice(this string str, int pos, out string forepart, out string backpart)
        {
            // The outputs are set first so a failed slice leaves the whole string in forepart and
            // an empty backpart.
            forepart = str;
            backpart = String.Empty;
            if (str.Length < pos + 1)
            {
                return false;
            }
            // The character at pos belongs to neither part: "key=value" at pos 3 gives "key" and
            // "value".
            forepart = str.Substring(0, pos);
            // When pos is the last index there is nothing after it, so backpart stays empty: "ab="
            // at 2 gives "ab" and "".
            if(pos+2 <= str.Length)
            {
                backpart = str.Substring(pos+1);
            }
            return true;
        }
        public static bool Slice(this string str, char c, out string forepart, out string backpart)
        {
            forepart = str;
            backpart = String.Empty;

            // Only the first occurrence splits: "a=b=c" on '=' gives "a" and "b=c".
            int pos = str.IndexOf(c);
            if (pos == -1)
            {
                return false;
            }
            return str.Slice(pos, out forepart, out backpart);
        }
        public static bool SliceWithTrim(this string str, int pos, out string forepart, out string backpart)
        {
            if(str.Slice(pos, out forepart, out backpart))
            {
                // Trimming happens only on success; on failure the untrimmed defaults from Slice
                // are kept.
                forepart = forepart.Trim();
                backpart = backpart.Trim();
                return true;
            }
            return false;

        }
        /// <summary>
        /// 指定された文字で文字列を２つに切り分ける。
        /// 切り分ける対象の文字が無ければ false が戻る。
        /// </summary>
        /// <param name="forepart">c より前に位置する文字列を返す。</param>
        /// <param name="backpart">c より後に位置する文字列を返す。</param>
        public static bool SliceWithTrim(this string str, char c, out string forepart, out string backpart)
        {
            if(str.Slice(c, out forepart, out backpart))
            {
                forepart = forepart.Trim();
                backpart = backpart.Trim();
                return true;
            }
            return false;
        }

        /// <summary>
        /// 指定された文字で括られている部分の文字列を取得する
        /// </summary>
        public static string ExtractSurrounded(this string str, char c)
        {
            // Uses the first and last occurrence, so inner occurrences stay: "'a'b'" on '\'' gives
            // "a'b".
            int frontIdx = str.IndexOf(c);
            if (frontIdx == -1)
            {
                return string.Empty;
            }
            
            int backIdx = str.LastIndexOf( c );
            // A single occurrence is not a pair, so it gives an empty string.
            if (backIdx == frontIdx)
            {
                return string.Empty;
            }
            
            return str.Mid(frontIdx+1, backIdx);
        }

        public static string RemovePrefix( this string str, string prefix )
        {
            if( str.StartsWith(prefix) == false )
            {
                return str;
            }
            // Only one leading copy is removed: "abab" with prefix "ab" gives "ab".
            return str.Substring( prefix.Length );
        }

        /// <summary>
        /// 全てが数字であるかどうか
        /// </summary>
        public static bool IsNumberOnly( this string str )
        {
            if( string.IsNullOrEmpty( str ) )
            {
                // Null and "" count as all-digit, so LeaveNumberOnly returns them as they are.
                return true;
            }

            for( int i = 0; i < str.Length; ++i )
            {
                // Char.IsNumber also accepts non-ASCII numeric characters such as full-width
                // digits, so these count as digits too.
                if( Char.IsNumber( str[ i ] ) == false )
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 全てが数字だけからなるものを作る : "0120" -> "0120": "abc0220d" -> "0220"
        /// </summary>
        public static string LeaveNumberOnly( this string str )
        {
            if( IsNumberOnly( str ) )
            {
                return str;
            }

            // The shared builder is cleared before each use; otherwise text from an earlier call
            // would be prepended.
            sb.Length = 0;

            for( int i = 0; i < str.Length; ++i )
            {
                if( Char.IsNumber( str[ i ] ) )
                {
                    sb.Append( str[ i ] );
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// One builder kept for all calls of LeaveNumberOnly, created with capacity 1024.
        /// </summary>
        static StringBuilder sb = new StringBuilder( 1024 );
    }
}
