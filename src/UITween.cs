using System;
using UnityEngine;
using System.Collections;
using Melvezo;
using DarkTonic.MasterAudio;

public class UITween {

	#region Simple Property Tweens

	/// <summary>
	/// Fade UIRect from current value.
	/// </summary>
	/// <param name="uiRect"></param>
	/// <param name="fadeIn"></param>
	/// <param name="duration"></param>
	/// <param name="delay"></param>
	public static Chore Fade (UIRect uiRect, bool fadeIn, float duration, float delay = 0f)
	{
		return Fade(uiRect, fadeIn, duration, Easing.Linear, delay);
	}

	/// <summary>
	/// Fade UIRect from current value.
	/// </summary>
	/// <param name="uiRect"></param>
	/// <param name="fadeIn"></param>
	/// <param name="duration"></param>
	/// <param name="easing"></param>
	/// <param name="delay"></param>
	public static Chore Fade (UIRect uiRect, bool fadeIn, float duration, Func<float, float, float, float, float> easing, float delay = 0f)
	{
		return Chore.Execute (FadeChore(uiRect, fadeIn, duration, easing, delay));
	}

	/// <summary>
	/// Scale UIRect from current value.
	/// </summary>
	/// <param name="uiRect"></param>
	/// <param name="toScale"></param>
	/// <param name="duration"></param>
	/// <param name="delay"></param>
	public static Chore Scale (UIRect uiRect, Vector3 toScale, float duration, float delay = 0f)
	{
		return Scale(uiRect, toScale, duration, Easing.Linear, delay);
	}

	/// <summary>
	/// Scale UIRect from current value.
	/// </summary>
	/// <param name="uiRect"></param>
	/// <param name="toScale"></param>
	/// <param name="duration"></param>
	/// <param name="easing"></param>
	/// <param name="delay"></param>
	public static Chore Scale (UIRect uiRect, Vector3 toScale, float duration, Func<float, float, float, float, float> easing, float delay = 0f)
	{
		return Chore.Execute (ScaleChore(uiRect, toScale, duration, easing, delay));
	}

	/// <summary>
	/// Move UIRect from current value.
	/// </summary>
	/// <param name="uiRect"></param>
	/// <param name="toPos"></param>
	/// <param name="duration"></param>
	/// <param name="delay"></param>
	public static Chore Move (UIRect uiRect, Vector3 toPos, float duration, float delay = 0f)
	{
		return Move(uiRect, toPos, duration, Easing.Linear, delay);
	}

	/// <summary>
	/// Move UIRect from current value.
	/// </summary>
	/// <param name="uiRect"></param>
	/// <param name="toPos"></param>
	/// <param name="duration"></param>
	/// <param name="easing"></param>
	/// <param name="delay"></param>
	public static Chore Move (UIRect uiRect, Vector3 toPos, float duration, Func<float, float, float, float, float> easing, float delay = 0f)
	{
		return Chore.Execute (MoveChore(uiRect, toPos, duration, easing, delay));
	}

	/// <summary>
	/// If easing returns 1 at t == duration, the loop and the final assignment agree; the final
	/// assignment guarantees the end value even when the frames skip past duration.
	/// </summary>
	private static IEnumerator FadeChore(UIRect uiRect, bool fadeIn, float duration, Func<float, float, float, float, float> easing, float delay) {
		if (delay > 0f)
			yield return WaitFor.Seconds(delay);
		float startTime = TimeEx.Time;
		// Fades from the current alpha, so a fade that interrupts another starts from wherever
		// that one stopped.
		float fromAlpha = uiRect.alpha;
		int toAlpha = fadeIn ? 1 : 0;
		// A zero or negative duration skips the loop and jumps straight to the target.
		while (TimeEx.Time - startTime < duration) {
			// Elapsed time is clamped to [0, duration] and passed as the easing's time argument
			// with start 0, change 1, giving a 0..1 progress factor.
			float t = easing (Mathf.Clamp (TimeEx.Time - startTime, 0f, duration), 0f, 1f, duration);
			uiRect.alpha = fromAlpha + (toAlpha - fromAlpha) * t;
			yield return WaitFor.Update();
		}
		// Ensure the final value. 
		uiRect.alpha = toAlpha;
	}

	private static IEnumerator ScaleChore(UIRect uiRect, Vector3 toScale, float duration, Func<float, float, float, float, float> easing, float delay) {
		if (delay > 0f)
			yield return WaitFor.Seconds(delay);
		float startTime = TimeEx.Time;
		// Uses cachedTransform's current local scale as the start, so the result is relative to
		// the scale at the time the delay ends, not at the call.
		Vector3 fromScale = uiRect.cachedTransform.localScale;
		while (TimeEx.Time - startTime < duration) {
			float t = easing (Mathf.Clamp (TimeEx.Time - startTime, 0f, duration), 0f, 1f, duration);
			uiRect.cachedTransform.localScale = fromScale + (toScale - fromScale) * t;
			yield return WaitFor.Update();
		}
		// Ensure the final value. 
		uiRect.cachedTransform.localScale = toScale;
	}
	
	private static IEnumerator MoveChore(UIRect uiRect, Vector3 toPos, float duration, Func<float, float, float, float, float> easing, float delay) {
		if (delay > 0f)
			yield return WaitFor.Seconds(delay);
		float startTime = TimeEx.Time;
		// The start position is read after the delay, so moves made during the delay are
		// respected.
		Vector3 fromPos = uiRect.cachedTransform.localPosition;
		while (TimeEx.Time - startTime < duration) {
			float t = easing (Mathf.Clamp (TimeEx.Time - startTime, 0f, duration), 0f, 1f, duration);
			uiRect.cachedTransform.localPosition = fromPos + (toPos - fromPos) * t;
			yield return WaitFor.Update();
		}
		// Ensure the final value. 
		uiRect.cachedTransform.localPosition = toPos;
	}
	#endregion
	#region More Compound Tweens 
	public static Chore OpenWindow(UIRect rect, UIRect screenCover = null, Component activeTarget = null) {
		return Chore.Execute (OpenWindowChore (rect, screenCover, activeTarget));
	}
	
	public static Chore CloseWindow(UIRect rect, UIRect screenCover = null, Component activeTarget = null) {
		return Chore.Execute (CloseWindowChore (rect, screenCover, activeTarget));
	}

	private static IEnumerator OpenWindowChore(UIRect rect, UIRect screenCover = null, Component activeTarget = null) {
		// Input stays blocked until the scale finishes, so the window cannot be clicked while it
		// is animating open.
		InputBlockModule.BlockInput (0f);
		(activeTarget ?? rect.transform).SetActive (true);
		MasterAudio.PlaySound("MessageBoxShow");

		// Starting Scale
		rect.cachedTransform.localScale = new Vector3(0.75f, 0.75f, 1f);
		
		// Screen Cover (but no need wait for it complete)
		if (screenCover != null) {
			// The cover fade runs as its own chore and is not awaited; at 0.2 s it ends before the
			// 0.25 s scale.
			Fade (screenCover, true, 0.2f, Easing.CubicOut);
		}
		
		// Open the window.
		yield return Scale(rect, Vector3.one, 0.25f, Easing.BackOut);
		
		// Input comes back only after the scale completes; if this chore is cancelled earlier,
		// input stays blocked.
		InputBlockModule.AllowInput ();
	}
	
	private static IEnumerator CloseWindowChore(UIRect rect, UIRect screenCover = null, Component activeTarget = null) {
		InputBlockModule.BlockInput (0f);
		MasterAudio.PlaySound("MessageBoxClose");
		
		// Screen Cover (but no need wait for it complete)
		if (screenCover != null) {
			Fade (screenCover, false, 0.2f, Easing.CubicIn);
		}
		
		// Close the window.
		yield return Scale(rect, new Vector3(0.75f, 0.75f, 1f), 0.25f, Easing.ExpoIn);
		(activeTarget ?? rect.transform).SetActive (false);
		
		InputBlockModule.AllowInput ();
	}
	#endregion

}
