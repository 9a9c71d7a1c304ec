/*
 * Factory of objects for a chore's routine to yield. Each one is interpreted by Chore's step: null
 * or an unrecognised value waits one Update, and ChoreInstruction values map to fixed-update,
 * display or timed waits. IEnumerators such as WaitForReturn run as nested routines, and
 * ChoreSignal values block the chore until triggered.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

namespace Melvezo
{
    public class WaitFor
    {
        public static WaitForReturn<T> Return<T>( IEnumerator<ChoreReturn<T>> enumerator )
        {
            return new WaitForReturn<T>( enumerator );
        }

        /// <summary>
        /// Null falls through every type check in the step and so yields an Update wait.
        /// </summary>
        public static object Update()
        {
            return null;    // == yield return null
        }
        /// <summary>
        /// Both this and OnDisplaying return shared ChoreInstruction instances rather than new
        /// objects.
        /// </summary>
        public static object FixedUpdate()
        {
            return ChoreInstruction.WaitForFixedUpdate;
        }
        public static object OnDisplaying()
        {
            return ChoreInstruction.WaitForOnDisplaying;
        }

        public static object Seconds( float time )
        {
            // The instance is taken from the scheduler for Cord.Current and its Time is
            // overwritten; the chore's step copies Time into AwakeTime when it reads the yield.
            ChoreInstruction instruction = ChoreInstruction.WaitForSeconds;
            instruction.Time = time;
            return instruction;
        }

        public static object GameSeconds( float time )
        {
            // The shared GameSeconds instance gets the new Time, measured later against Time.time;
            // for example, 1.5 yields a wait until 1.5 scaled seconds past the step.
            ChoreInstruction instruction = ChoreInstruction.WaitForGameSeconds;
            instruction.Time = time;
            return instruction;
        }

        public static object WWW( WWW www )
        {
            return new WaitForWWW( www );
        }

        public static ChoreSignalMessage<T> Message<T>( object filter = null )
        {
            return new ChoreSignalMessage<T>( filter );
        }

        public static ChoreSignalMessage<T> Message<T>( object filter, HandlerPriority priority )
        {
            return new ChoreSignalMessage<T>( filter, priority );
        }

        public static ChoreSignalMessage<T> Message<T>( object filter, int priority )
        {
            return new ChoreSignalMessage<T>( filter, priority );
        }

        public static ChoreSignalMessages<T1, T2> Messages<T1, T2>()
        {
            return new ChoreSignalMessages<T1, T2>();
        }

        public static ChoreSignalMessages<T1, T2> Messages<T1, T2>( object filter1, object filter2 )
        {
            return new ChoreSignalMessages<T1, T2>( filter1, filter2 );
        }

        public static ChoreSignalMessages<T1, T2, T3> Messages<T1, T2, T3>()
        {
            return new ChoreSignalMessages<T1, T2, T3>();
        }

        public static ChoreSignalMessages<T1, T2, T3> Messages<T1, T2, T3>( object filter1, object filter2, object filter3 )
        {
            return new ChoreSignalMessages<T1, T2, T3>( filter1, filter2, filter3 );    
        }

        /// <summary>
        /// Unlike the generic overloads, this returns a WaitForMessages and takes no filters.
        /// </summary>
        public static WaitForMessages Messages()
        {
            return new WaitForMessages();
        }

        /// <summary>
        /// Reply is limited to RequestBase requests; filter is optional.
        /// </summary>
        public static ChoreSignalReply<T> Reply<T>( T req, object filter = null ) where T : RequestBase
        {
            return new ChoreSignalReply<T>( req, filter );
        }

        public static WaitForAsyncOperation Async( AsyncOperation operation )
        {
            return new WaitForAsyncOperation( operation );
        }

        public static ChoreSignalCoroutine Coroutine( Coroutine coroutine )
        {
            // With no coroutine processor the error is logged and null is returned, which a
            // yielding chore treats as a one-Update wait.
            if ( GameSystem.CoroutineProcessor == null )
            {
                Debug.LogError( "ChoreSignalCoroutine.ChoreSignalCoroutine(): No Coroutine Processor." );
                return null;
            }

            return new ChoreSignalCoroutine( coroutine );
        }

        public static ChoreSignalAsyncCallback AsyncCallback()
        {
            return new ChoreSignalAsyncCallback();
        }

        //-----------------------------------------------------------------------------

        public static ChoreSignalCallback Callback()
        {
            return new ChoreSignalCallback();
        }

        public static ChoreSignalCallback<T1> Callback<T1>( System.Action<T1> action = null )
        {
            return new ChoreSignalCallback<T1>();
        }

        public static ChoreSignalCallback<T1, T2> Callback<T1, T2>( System.Action<T1, T2> action = null )
        {
            return new ChoreSignalCallback<T1, T2>();
        }

        public static ChoreSignalCallback<T1, T2, T3> Callback<T1, T2, T3>( System.Action<T1, T2, T3> action = null )
        {
            return new ChoreSignalCallback<T1, T2, T3>();
        }

        //-----------------------------------------------------------------------------

        public static ChoreSignalChoreFinished Chore( Chore chore )
        {
            // Chore's step builds this same signal when a routine yields a chore that has not
            // finished.
            return new ChoreSignalChoreFinished( chore );
        }

        public static WaitForAll<T> All<T>( List<T> signals ) where T : ChoreSignal
        {
            return new WaitForAll<T>( signals );
        }

        /// <summary>
        /// The params overloads let signals be listed directly; the List overloads keep the element
        /// type T.
        /// </summary>
        public static WaitForAll<ChoreSignal> All( params ChoreSignal[] signals )
        {
            return new WaitForAll<ChoreSignal>( signals );
        }

        public static WaitForAny<T> Any<T>( List<T> signals ) where T : ChoreSignal
        {
            return new WaitForAny<T>( signals );
        }

        public static WaitForAny<ChoreSignal> Any( params ChoreSignal[] signals )
        {
            return new WaitForAny<ChoreSignal>( signals );
        }

        /// <summary>
        /// Wraps a BestHTTP request for a chore to yield.
        /// </summary>
        public static ChoreSignalHTTP Http( BestHTTP.HTTPRequest request )
        {
            return new ChoreSignalHTTP( request );
        }              

        /// <summary>
        /// Takes a DOTween Tweener; Tweenning below takes a UITweener instead.
        /// </summary>
        public static ChoreSignalTweenCompletion TweenCompletion( DG.Tweening.Tweener tween )
        {
            return new ChoreSignalTweenCompletion( tween );
        }

        public static ChoreSignalTweening Tweenning( UITweener tweener )
        {
            return new ChoreSignalTweening( tweener );
        }
    }
}
