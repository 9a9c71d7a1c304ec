/*
 * Forwards a tk2d sprite animator's clip-completed and frame-event callbacks as messages to a
 * receiver object. Start subscribes to the animator on the same GameObject, and OnDestroy
 * unsubscribes and drops the receiver. The static SetReceiver helper sets the receiver on an
 * object that already has this component.
 */
using UnityEngine;

namespace Melvezo
{
	[AddComponentMenu("Melvezo/TK2D/Tk2DAssistant")]
	public class Tk2DAssistant : MonoBehaviour
	{
		public class AnimationCompleted : MessageBase
		{
			public tk2dSpriteAnimator Animator;
			public tk2dSpriteAnimationClip Clip;
		}

		public class EventTriggered : MessageBase
		{
			public tk2dSpriteAnimator Animator;
			public tk2dSpriteAnimationClip Clip;
			public int FrameCount;
			public tk2dSpriteAnimationFrame Frame;
		}

		/// <summary>
		/// One message instance of each kind is shared by all components and refilled before each
		/// dispatch, so a receiver should copy any fields it needs rather than keep the message.
		/// </summary>
		static AnimationCompleted completedMsg = new AnimationCompleted();
		static EventTriggered triggeredMsg = new EventTriggered();

		public object MessageReceiver;
		/// <summary>
		/// When true, events are dropped while no receiver is set; when false, Dispatch is called
		/// even with a null receiver.
		/// </summary>
		public bool FilteredOnlyDispatching = true;

		public static bool SetReceiver(Transform tr, object receiver)
		{
			return SetReceiver(tr.gameObject, receiver);
		}

		public static bool SetReceiver(GameObject obj, object receiver)
		{
			Tk2DAssistant asst = obj.GetComponent<Tk2DAssistant>();
			// Returns false when the object has no Tk2DAssistant, and the receiver is not stored
			// anywhere.
			if (asst == null)
				return false;

			asst.MessageReceiver = receiver;
			return true;
		}

		void Start()
		{
			tk2dSpriteAnimator animator = GetComponent<tk2dSpriteAnimator>();
			if (animator != null)
			{
				animator.AnimationCompleted += OnAnimationCompleted;
				animator.AnimationEventTriggered += OnEventTriggered;
			}
		}

		void OnDestroy()
		{
			tk2dSpriteAnimator animator = GetComponent<tk2dSpriteAnimator>();
			if (animator != null)
			{
				animator.AnimationCompleted -= OnAnimationCompleted;
				animator.AnimationEventTriggered -= OnEventTriggered;
			}

			this.MessageReceiver = null;
		}

		void OnDespawn()
		{
			// 리시버 제거.
			// OnDestroy에서 destroyed 모드가 아닌 despawn 모드에서는 Receiver가 Null이 아니라서 메세지가 이후에도 계속 발송된다.
			this.MessageReceiver = null;
		}

		void OnAnimationCompleted(tk2dSpriteAnimator animator, tk2dSpriteAnimationClip clip)
		{
			if (FilteredOnlyDispatching && MessageReceiver == null)
				return;
			
			completedMsg.Animator = animator;
			completedMsg.Clip = clip;
			completedMsg.Dispatch(MessageReceiver);
		}

		void OnEventTriggered(tk2dSpriteAnimator animator, tk2dSpriteAnimationClip clip, int frameCount)
		{
			if (FilteredOnlyDispatching && MessageReceiver == null)
				return;

			triggeredMsg.Animator = animator;
			triggeredMsg.Clip = clip;
			triggeredMsg.FrameCount = frameCount;
			// frameCount is used as the index into the clip's frames, so Frame is the frame whose
			// event fired.
			triggeredMsg.Frame = clip.frames[frameCount];
			triggeredMsg.Dispatch(MessageReceiver);
		}
	}
}
