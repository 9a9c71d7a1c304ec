// Stand-in for NGUI's UILabel, NGUIText, UIFont and UITextList (labels hold their text; sizes come from a fixed-advance font model; nothing is drawn).
using System.Collections.Generic;
using UnityEngine;

public class UILabel : UIWidget
{
	public enum Overflow { ShrinkContent, ClampContent, ResizeFreely, ResizeHeight }

	string mText = "";
	Overflow mOverflow = Overflow.ShrinkContent;
	int mOverflowWidth;
	// Point size of the (absent) font used by the size model.
	protected int mFontSize = 16;

	public string text
	{
		get { return mText; }
		set
		{
			string v = value ?? "";
			if (mText == v) return;
			mText = v;
			MarkAsChanged();
			ProcessText();
		}
	}

	public Overflow overflowMethod { get { return mOverflow; } set { mOverflow = value; MarkAsChanged(); ProcessText(); } }

	/// <summary>Widest a freely resizing label may grow before it wraps (0 = no limit).</summary>
	public int overflowWidth { get { return mOverflowWidth; } set { mOverflowWidth = value; MarkAsChanged(); ProcessText(); } }

	/// <summary>Loads this label's settings into NGUIText so its static measuring functions use them.</summary>
	public void UpdateNGUIText()
	{
		NGUIText.fontSize = mFontSize;
		NGUIText.rectHeight = mHeight;
		if (mOverflow == Overflow.ResizeFreely)
			NGUIText.rectWidth = mOverflowWidth > 0 ? mOverflowWidth : int.MaxValue;
		else
			NGUIText.rectWidth = mWidth;
	}

	/// <summary>Freely resizing labels take the size of their printed text (height only for ResizeHeight).</summary>
	void ProcessText()
	{
		if (mOverflow != Overflow.ResizeFreely && mOverflow != Overflow.ResizeHeight) return;
		UpdateNGUIText();
		Vector2 size = NGUIText.CalculatePrintedSize(mText);
		if (mOverflow == Overflow.ResizeFreely) mWidth = Mathf.Max(Mathf.CeilToInt(size.x), minWidth);
		mHeight = Mathf.Max(Mathf.CeilToInt(size.y), minHeight);
	}
}

/// <summary>Text measuring with the settings last loaded by UILabel.UpdateNGUIText.</summary>
public static class NGUIText
{
	public static int fontSize = 16;
	public static int rectWidth = int.MaxValue;
	public static int rectHeight = int.MaxValue;

	static float Advance(char c) { return c < 0x1100 ? fontSize * 0.5f : fontSize; }

	/// <summary>Width of the widest line and height of all lines, wrapping at rectWidth.</summary>
	public static Vector2 CalculatePrintedSize(string text)
	{
		if (string.IsNullOrEmpty(text)) return Vector2.zero;
		float maxWidth = 0f, lineWidth = 0f;
		int lines = 1;
		foreach (char c in text)
		{
			if (c == '\n')
			{
				maxWidth = Mathf.Max(maxWidth, lineWidth);
				lineWidth = 0f;
				++lines;
				continue;
			}
			float adv = Advance(c);
			if (lineWidth > 0f && lineWidth + adv > rectWidth)
			{
				maxWidth = Mathf.Max(maxWidth, lineWidth);
				lineWidth = 0f;
				++lines;
			}
			lineWidth += adv;
		}
		maxWidth = Mathf.Max(maxWidth, lineWidth);
		return new Vector2(maxWidth, lines * fontSize);
	}
}

public class UIFont : MonoBehaviour
{
	/// <summary>Font that every label using this one is redirected to.</summary>
	public UIFont replacement;
}

public class UITextList : MonoBehaviour
{
	/// <summary>Most paragraphs kept; older ones are dropped.</summary>
	public int paragraphHistory = 100;

	readonly List<string> mParagraphs = new List<string>();

	public void Add(string text)
	{
		mParagraphs.Add(text);
		while (mParagraphs.Count > Mathf.Max(paragraphHistory, 1)) mParagraphs.RemoveAt(0);
	}
}
