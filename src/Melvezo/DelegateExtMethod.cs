/*
 * Invokes Action delegates only when they are non-null, and lists a multicast delegate's
 * invocation entries as text for debugging.
 */
using System.Text;
using System;


namespace Melvezo
{
    public static class DelegateExtMethod
    {
        /// <summary>
        /// Action を安全に呼び出すメソッドです
        /// Action がセットされていないなら何もしない
        /// </summary>
        public static void Fire( this System.Action act )
		{
			// The null check covers an event or field with no handlers attached; exceptions thrown
			// by a handler still propagate.
			if( act != null )
			{
				act();
			}
		}

        /// <summary>
        /// Action を安全に呼び出すメソッドです
        /// Action がセットされていないなら何もしない
        /// </summary>
		public static void Fire<T1>( this System.Action<T1> act, T1 arg1 )
		{
			if( act != null )
			{
				act( arg1 );
			}
		}

        /// <summary>
        /// Action を安全に呼び出すメソッドです
        /// Action がセットされていないなら何もしない
        /// </summary>
		public static void Fire<T1, T2>( this System.Action<T1, T2> act, T1 arg1, T2 arg2 )
		{
			if( act != null )
			{
				act( arg1, arg2 );
			}
		}

        /// <summary>
        /// デバッグに便利
        /// </summary>
        public static string DumpString( this MulticastDelegate d )
        {
            var sb = new StringBuilder();
            var invokeList = d.GetInvocationList();
            for( int i = 0; i < invokeList.Length; ++i )
            {
                // Each line is the entry's index and its method signature from MethodInfo
                // DumpString, e.g. "0: void MyNs.Foo.OnTick()"; the target object is not shown.
                sb.AppendFormat( "{0}: {1}\n", i, invokeList[ i ].Method.DumpString() );
            }
            return sb.ToString();
        }

    }
}
