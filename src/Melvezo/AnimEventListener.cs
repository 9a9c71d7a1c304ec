/*
 * Forwards animation events raised on this GameObject to a receiver object as a Happend message. A
 * single static message instance is reused for every event. SetReceiver attaches the receiver at
 * runtime, and destroy or despawn clears it.
 */
using UnityEngine;

using Melvezo;


namespace Melvezo
{
	[AddComponentMenu("Melvezo/View/AnimEventListener")]
	public class AnimEventListener : MonoBehaviour
	{
		[HideInInspector]
		public object MessageReceiver = null;
		public bool FilteredOnlyDispatching = true;
		
		public class Happend : MessageBase
		{
			public AnimationEvent Event;
			public GameObject GameObj;
		}
		
		static Happend happendMsg = new Happend();
		
		////

		void OnDestroy() {
			MessageReceiver = null;
		}

		void OnDespawn() {
			MessageReceiver = null;
		}

		void OnEvent(AnimationEvent evt)
		{
			// With filtering on, events are dropped while no receiver is set. With it off,
			// Dispatch is still called, with a null receiver.
			if (FilteredOnlyDispatching && MessageReceiver == null)
				return;

			happendMsg.Event = evt;
			happendMsg.GameObj = this.gameObject;
			happendMsg.Dispatch(MessageReceiver);
			// Clearing the shared static message stops it holding the last event and GameObject
			// between dispatches.
			happendMsg.Event = null;
			happendMsg.GameObj = null;
		}

		public static bool SetReceiver(GameObject obj, object receiver)
		{
			AnimEventListener aniEventListener = obj.GetComponent<AnimEventListener>();
			
			if (aniEventListener == null)
				return false;

			aniEventListener.MessageReceiver = receiver;
			return true;
		}
	}
}
