using System;
using System.Collections;
using System.Text;
using UnityEngine;
using DarkTonic.MasterAudio;
using Melvezo;

public class UIHelper
{
	private static StringBuilder builder = new StringBuilder();

	/// <summary>
	/// Execute animation which refreshes gold info label.
	/// </summary>
	/// <param name="labels"></param>
	/// <param name="chore"></param>
	/// <param name="instant"></param>
	public static void RefreshGoldLabel(UILabel[] labels, ref Chore chore, bool instant)
	{
		// Cancel any running count animation first so two animations never write the same labels
		// at once.
		if (chore != null) {
			chore.Cancel();
		}
		if (instant) {
			SetDigitLabels (labels, LodeRunner.Model.Storage.AccGoldCollected);
		} else {
			chore = Chore.Execute<UILabel[]> (GoldLabelAnimation, labels);
		}
	}
	
	/// <summary>
	/// Play animation which replaces the values of the label.
	/// </summary>
	/// <returns>Animation Clip</returns>
	/// <param name="labels">Array of Gold Label</param>	
	private static IEnumerator GoldLabelAnimation(UILabel[] labels)
	{
		// 0.4 s animation measured on the wall clock, so it runs at the same speed whatever the
		// game time scale is.
		TimeTracker tracker = TimeTracker.Create(0.4f, ClockType.DateTime);
		// Starts from the digits currently on screen, so an interrupted animation continues from
		// the value it had reached.
		int fromGoldValue = GetDigitLabelValue (labels);

		MasterAudio.PlaySound("DeductGold");

		while(!tracker.IsIntervalOver) {
			// Interpolates linearly from the displayed value to the stored total; e.g. 120 -> 200
			// at rate 0.5 shows 160.
			int value = Mathf.RoundToInt (Number.Proportion(0f, tracker.IntervalRate01, 1f, fromGoldValue, LodeRunner.Model.Storage.AccGoldCollected));
			SetDigitLabels (labels, value);
			yield return WaitFor.Update();
		}
		// Ensure the target value
		SetDigitLabels (labels, LodeRunner.Model.Storage.AccGoldCollected);
	}

	/// <summary>
	/// Returns array of widgets with specified path.
	/// </summary>
	/// <returns>array of widgets</returns>
	/// <param name="pathPrefix">(ex) WindowRoot/Panel/Balance/Symbols/ProductName_0</param>
	/// <param name="count">Count.</param>
	public static T[] GetWidgetArray<T>(string pathPrefix, int count) {
		// Children are numbered from 1, so count 3 looks up pathPrefix + "1", "2" and "3".
		T[] widgets = new T[count];
		for (int i = 0; i < count; ++i) {
			Transform child = TransformEx.Find(pathPrefix + (i+1));
			widgets[i] = child.GetComponent<T>();
		}
		return widgets;
	}

	/// <summary>
	/// Sets the digits of the gold values.
	/// </summary>
	/// <returns>The number of zero-filled digits.</returns>
	/// <param name="labels">Labels.</param>
	/// <param name="value">Value.</param>
	public static int SetDigitLabels(UILabel[] labels, int value) {
		// Compute the digits of value.
		int digits = value < 1 ? 0 : Mathf.FloorToInt (Mathf.Log10(value) + 1f);
		// Truncate when the number exceeds the capacity.
		if (digits > labels.Length) {
			// Keeps only the lowest digits that fit, e.g. 12345 on 4 labels shows 2345.
			value %= Mathf.RoundToInt(Mathf.Pow (10f, (float)labels.Length));
			digits = labels.Length;
		}
		// Count of digits to fill with zero.
		int fillZero = labels.Length - digits;
		string valueString = value.ToString ();
		
		for (int i = 0; i < labels.Length; ++i) {
			UILabel label = labels[i];
			label.transform.localScale = Vector3.one;
			if (i < fillZero) {
				label.text = "0";
				label.alpha = 0.4f;
			}
			else {
				label.text = valueString.Substring(i - fillZero, 1);
				label.alpha = 1f;
			}
		}
		return fillZero;
	}

	public static int GetDigitLabelValue(UILabel[] labels) {
		// Reuses the shared static builder, so this is not reentrant and must run on one thread
		// only.
		builder.Length = 0;
		foreach (UILabel label in labels) {
			builder.Append(label.text);
		}
		// Dimmed leading zeros are still "0" text, so they parse harmlessly; a label with
		// non-digit text makes this throw.
		return Convert.ToInt32 (builder.ToString ());
	}
	
	/// <summary>
	/// Caches the default color of every UIButtonColor under the root.
	/// </summary>
	/// <param name="root">Root.</param>
	public static void CacheButtonDefaultColor (Component root) {
		UIButtonColor[] buttonColors = root.GetComponentsInChildren<UIButtonColor>(true);
		foreach (UIButtonColor uiButtonColor in buttonColors) {
			uiButtonColor.CacheDefaultColor();
		}
	}

	/// <summary>
	/// Sets the UIButtonColor color. CacheButtonDefaultColor() need to be called in advance.
	/// </summary>
	/// <param name="buttonColor">buttonColor.</param>
	/// <param name="isDisabled">If set to <c>true</c> is disabled.</param>
	public static void SetDisabledColor (UIButtonColor buttonColor, bool isDisabled) {
		// Setting DefaultColor must be here to avoid bad side effect from propergation.
		if (isDisabled) {
			// The cached default color must already exist, because re-enabling restores it through
			// ResetDefaultColor.
			buttonColor.defaultColor = buttonColor.disabledColor;
		}
		else {
			buttonColor.ResetDefaultColor();
		}
		
		// Hover and pressed follow the current default, so a disabled button gives no visual press
		// feedback.
		buttonColor.hover = isDisabled? buttonColor.disabledColor : buttonColor.defaultColor;
		buttonColor.pressed = isDisabled? buttonColor.disabledColor : buttonColor.defaultColor;
		
		buttonColor.SetState(UIButtonColor.State.Normal, false);

	}
	
}
