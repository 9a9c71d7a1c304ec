/*
 * Helpers for starting chores into a list and for cancelling one chore or every chore in a list.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Melvezo
{
	public static class ChoreExtMethod
	{
		public static T ExecuteAndAdd<T>( this List<T> list, Func< IEnumerator > func ) where T : Chore
		{
			// Starts the chore at once on the scheduler for Cord.Current before adding it.
			Chore chore = Chore.Execute( func );
			T c = chore as T;
			list.Add( c );
			return c;
		}

		public static T ExecuteAndAdd<T, TArg1>( this List<T> list, Func<TArg1, IEnumerator> func, TArg1 arg1 ) where T : Chore
		{
			Chore chore = Chore.Execute( func, arg1 );
			T c = chore as T;
			list.Add( c );
			return c;
		}

		public static void SafeCancel( this Chore chore )
		{
			if ( chore != null )
				chore.Cancel();
		}

		public static void CancelIfNotOnStack( this Chore chore )
		{
			// Skips a chore that is inside its own step, where Cancel would only log an error.
			if ( chore != null && chore.IsOnStack == false )
				chore.Cancel();
		}

		public static void CancelAll<T>( this List<T> list ) where T : Chore
		{
			for ( int i = 0; i < list.Count; ++i )
				list[i].Cancel();
		}

		public static void CancelAndClearAll<T>( this List<T> list ) where T : Chore
		{
			for ( int i = 0; i < list.Count; ++i )
				list[i].Cancel();

			// Clearing after the loop keeps indices stable while each chore is cancelled.
			list.Clear();
		}
	}
}
