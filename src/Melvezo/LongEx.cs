/*
 * Converts sequences of decimal strings to a List<long> with long.Parse, with overloads for
 * arrays, lists and any IEnumerable<string>.
 */
using System;
using System.Collections.Generic;


namespace Melvezo
{
    public static class LongEx
    {
        /// <summary>
        /// long.Parseで配列から作る
        /// </summary>
        public static List<long> ArrayParse( string[] strings )
        {
            // Capacity is preset from the array length; the IEnumerable overload cannot know its
            // count and starts empty.
            var list = new List<long>( strings.Length );
            foreach( string s in strings)
            {
                // A malformed, out-of-range or null string makes long.Parse throw, and the
                // exception propagates with no partial list returned.
                list.Add(long.Parse(s));
            }
            return list;
        }

        /// <summary>
        /// long.Parseでリストから作る
        /// </summary>
        public static List<long> ArrayParse( List<string> strings )
        {
            var list = new List<long>( strings.Count );
            foreach (string s in strings)
            {
                list.Add(long.Parse(s));
            }
            return list;
        }

        /// <summary>
        /// long.Parseで列挙から作る
        /// </summary>
        public static List<long> ArrayParse( IEnumerable<string> strings )
        {
            var list = new List<long>();
            foreach (string s in strings)
            {
                list.Add(long.Parse(s));
            }
            return list;
        }
    }
}
