// Stand-in for NGUI's UIButtonColor, UIButton and UIToggle (buttons hold their state colours and run their onClick list; toggles hold their value and run onChange).
using System.Collections.Generic;
using UnityEngine;

public class UIButtonColor : MonoBehaviour
{
	public enum State { Normal, Hover, Pressed, Disabled }

	/// <summary>Object whose widget is tinted by the state colours (this object unless set).</summary>
	public GameObject tweenTarget;
	public Color hover = new Color(0.9f, 0.9f, 0.9f, 1f);
	public Color pressed = new Color(0.7f, 0.7f, 0.7f, 1f);
	public Color disabledColor = new Color(0.5f, 0.5f, 0.5f, 1f);

	protected State mState = State.Normal;
	bool mInitDone;
	Color mStartingColor = Color.white;
	Color mDefaultColor = Color.white;

	protected virtual void Awake()
	{
		if (!mInitDone) CacheDefaultColor();
	}

	/// <summary>Colour of the normal state; the first read takes it from the target widget.</summary>
	public Color defaultColor
	{
		get { if (!mInitDone) CacheDefaultColor(); return mDefaultColor; }
		set { if (!mInitDone) CacheDefaultColor(); mDefaultColor = value; }
	}

	public State state { get { return mState; } set { SetState(value, false); } }

	UIWidget TargetWidget { get { return tweenTarget != null ? tweenTarget.GetComponent<UIWidget>() : null; } }

	/// <summary>Takes the target widget's current colour as both the starting and the default colour.</summary>
	public void CacheDefaultColor()
	{
		mInitDone = true;
		if (tweenTarget == null) tweenTarget = gameObject;
		UIWidget w = TargetWidget;
		mStartingColor = w != null ? w.color : Color.white;
		mDefaultColor = mStartingColor;
	}

	/// <summary>Puts the default colour back to the cached starting colour.</summary>
	public void ResetDefaultColor() { defaultColor = mStartingColor; }

	/// <summary>Switches the state and tints the target widget with that state's colour (at once; nothing animates).</summary>
	public virtual void SetState(State state, bool instant)
	{
		if (!mInitDone) CacheDefaultColor();
		mState = state;
		UIWidget w = TargetWidget;
		if (w == null) return;
		switch (state)
		{
			case State.Hover: w.color = hover; break;
			case State.Pressed: w.color = pressed; break;
			case State.Disabled: w.color = disabledColor; break;
			default: w.color = mDefaultColor; break;
		}
	}
}

public class UIButton : UIButtonColor
{
	/// <summary>The button whose onClick list is running.</summary>
	public static UIButton current;

	public List<EventDelegate> onClick = new List<EventDelegate>();

	bool mEnabled = true;

	/// <summary>A disabled button shows its disabled colour and ignores clicks.</summary>
	public bool isEnabled
	{
		get { return enabled && mEnabled; }
		set
		{
			if (mEnabled == value) return;
			mEnabled = value;
			SetState(value ? State.Normal : State.Disabled, false);
		}
	}

	/// <summary>Re-applies the colour of the current state (disabled when not enabled).</summary>
	public void UpdateColor(bool instant)
	{
		SetState(isEnabled ? (mState == State.Disabled ? State.Normal : mState) : State.Disabled, instant);
	}

	/// <summary>Click event (sent by the UI input): runs onClick with current set to this button.</summary>
	public void OnClick()
	{
		if (!isEnabled) return;
		UIButton prev = current;
		current = this;
		try { EventDelegate.Execute(onClick); }
		finally { current = prev; }
	}
}

public class UIToggle : MonoBehaviour
{
	/// <summary>The toggle whose onChange list is running.</summary>
	public static UIToggle current;

	public List<EventDelegate> onChange = new List<EventDelegate>();

	bool mIsActive;

	public bool value { get { return mIsActive; } set { Set(value, true); } }

	/// <summary>Sets the state; when it changes and notify is true, runs onChange with current set to this toggle.</summary>
	public void Set(bool state, bool notify = true)
	{
		if (mIsActive == state) return;
		mIsActive = state;
		if (!notify) return;
		UIToggle prev = current;
		current = this;
		try { EventDelegate.Execute(onChange); }
		finally { current = prev; }
	}

	/// <summary>Click event (sent by the UI input): flips the value.</summary>
	public void OnClick()
	{
		if (enabled) value = !value;
	}
}
