// Stand-in for 2D Toolkit's sprite animation (tk2dSpriteAnimator, clip, frame): the animation art is absent, so no clip plays and the callbacks are only held.
using System;
using UnityEngine;

public class tk2dSpriteAnimationFrame
{
	public tk2dSpriteCollectionData spriteCollection;
	public int spriteId;
	public bool triggerEvent;
	public string eventInfo = "";
	public int eventInt;
	public float eventFloat;
}

public class tk2dSpriteAnimationClip
{
	public string name = "";
	public tk2dSpriteAnimationFrame[] frames = new tk2dSpriteAnimationFrame[0];
	public float fps = 30f;
}

public class tk2dSpriteAnimator : MonoBehaviour
{
	/// <summary>Raised when a clip finishes.</summary>
	public Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip> AnimationCompleted;
	/// <summary>Raised on a frame that carries an event (the index of the frame is passed).</summary>
	public Action<tk2dSpriteAnimator, tk2dSpriteAnimationClip, int> AnimationEventTriggered;
}
