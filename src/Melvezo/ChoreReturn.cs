/*
 * Lets a routine typed IEnumerator<ChoreReturn<T>> both wait and hand back a value. Its yields are
 * either Control wrappers around ordinary yield objects or a Return carrying the result.
 * WaitForReturn adapts such a routine into a plain IEnumerator that a chore can push, exposing
 * each ControlObj as Current and stopping at the first Return.
 */
using System.Collections.Generic;

namespace Melvezo
{
	public class ChoreReturn
	{
		public static ChoreReturn<T> Return<T>( T value )
		{
			return new ChoreReturn<T>()
			{
				Value = value,
				IsReturned = true,
			};
		}

		/// <summary>
		/// Leaves IsReturned false, so WaitForReturn passes ControlObj on to the chore instead of
		/// stopping.
		/// </summary>
		public static ChoreReturn<Null> Control( object obj )
		{
			return new ChoreReturn<Null>()
			{
				ControlObj = obj,
			};
		}

		public class WaitFor
		{
			public static ChoreReturn<Null> Update()
            {
                return Control( Melvezo.WaitFor.Update() );
            }

            public static ChoreReturn<Null> Message<T>( object filter = null )
            {
                return Control( Melvezo.WaitFor.Message<T>( filter ) );
            }

            public static ChoreReturn<Null> Reply<T>( T req, object filter = null ) where T : RequestBase
            {
                return Control( Melvezo.WaitFor.Reply( req, filter ) );
            }

            public static ChoreReturn<Null> Chore( Chore chore )
            {
                return Control( Melvezo.WaitFor.Chore( chore ) );
            }

            public static ChoreReturn<Null> Return<T>( IEnumerator<ChoreReturn<T>> enumerator )
            {
                return Control( new WaitForReturn<T>( enumerator ) );
            }
		}
	}

	//-----------------------------------------------------------------------------

	public struct ChoreReturn<T>
	{
		public static implicit operator T( ChoreReturn<T> ret )
		{
            return ret.Value;
		}

		/// <summary>
		/// Lets a Control result, built as ChoreReturn&lt;Null&gt;, be yielded from an iterator of
		/// any ChoreReturn&lt;T&gt;; only ControlObj is kept.
		/// </summary>
		public static implicit operator ChoreReturn<T>( ChoreReturn<Null> ret )
		{
            return new ChoreReturn<T>()
            {
                ControlObj = ret.ControlObj,
            };
        }

		public T Value;
        public bool IsReturned;
		public object ControlObj;
    }

    // ChoreReturn<T>을 사용하는 enumerator를 비동기 호출하여 WaitForChoreReturn을 넘겨주고
    // 결과는 Value 필드로 받을 수 있도록 도와주는 클래스
	public class WaitForReturn<T> : System.Collections.IEnumerator
	{
        public WaitForReturn( IEnumerator<ChoreReturn<T>> enumerator_ )
        {
            enumerator = enumerator_;
        }

        public T		Value				{ get { return choreRet.Value; } }

        /// <summary>
        /// For example, an inner routine yielding Control(null) then Return(5) gives true with
        /// Current null, then false with Value 5, so the chore pops this wrapper and the caller
        /// reads the value.
        /// </summary>
        public bool		MoveNext()
        {
            bool ret = enumerator.MoveNext();
            if ( ret == true )
            {
                choreRet = enumerator.Current;
                if ( choreRet.IsReturned == true )
                    return false;
            }

            return ret;
        }

		public object	Current				{ get { return choreRet.ControlObj; } }
		public void		Reset()             {}

        IEnumerator<ChoreReturn<T>>			enumerator;
        ChoreReturn<T>						choreRet;

        public static implicit operator T( WaitForReturn<T> wait )
        {
            return wait.Value;
        }
	}
}
