// Stand-in for NGUI's UITweener (a blank tween: it changes nothing, plays for its duration and then runs onFinished).
using System.Collections.Generic;
using UnityEngine;

public class UITweener : MonoBehaviour
{
	public List<EventDelegate> onFinished = new List<EventDelegate>();
	// Placeholder play length in seconds.
	const float Duration = 1f;

	float mElapsed;

	void OnEnable() { mElapsed = 0f; }

	void Update()
	{
		mElapsed += Time.deltaTime;
		if (mElapsed < Duration) return;
		enabled = false;
		EventDelegate.Execute(onFinished);
	}
}
