/*
 * Estimates a text mesh's width and height for a string from the font's per-character advance and
 * line height.
 */
using UnityEngine;
using System.Linq;

namespace Melvezo
{
	public static class tk2dTextMeshExtMethod
	{
		public static Vector2 GetTextSize(this tk2dTextMesh textMesh, string text)
		{
			if (textMesh.font == null)
				return Vector2.zero;

			float width = 0;
			float maxWidth = 0;
			int lines = 1;
			// Only the first maxChars characters are measured, matching how many the mesh can
			// show.
			int length = Mathf.Min(textMesh.maxChars, text.Length);
			for (int i=0; i<length; ++i)
			{
				// 넓이.
				if (text[i] == '\n')
				{
					lines++;
					maxWidth = Mathf.Max(maxWidth, width);
					width = 0;
				}
				else
				{
					// The character code is used directly as the index into the font's chars
					// array.
					tk2dFontChar fontChar = textMesh.font.chars[(int)text[i]];
					width += fontChar.advance * textMesh.scale.x;
				}

				// 높이는 높이를 알아내는 방법을 잘 모르겠다. 그냥 곱해볼까?
			}

			// For "ab\nc" the widths of "ab" and "c" are compared, and height is two line heights.
			maxWidth = Mathf.Max(maxWidth, width);
			float lineHeight = textMesh.font.lineHeight * textMesh.scale.y;
			float height = lineHeight * lines;
			return new Vector2(maxWidth, height);
		}
	}
}
