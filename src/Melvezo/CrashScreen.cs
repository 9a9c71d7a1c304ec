/*
 * Shows an error message in place of the game's normal view. Print turns off every existing camera
 * and creates one black orthographic camera with a GUILayer. It then hard-wraps the text and draws
 * it as five stacked GUIText objects, which together form an outlined label. Nothing is removed
 * afterwards, so each call adds another camera and five more text objects.
 */
using UnityEngine;

namespace Melvezo
{
	public class CrashScreen
	{
		public static void Print(string text)
		{
			var cam = Camera.allCameras;
			for (int i = 0; i < cam.Length; i++)
				cam[i].enabled = false;

			GameObject go = new GameObject("Debug_CrashCamera");
			Transform tr = go.transform;

			Camera c = go.AddComponent<Camera>();
			c.clearFlags = CameraClearFlags.SolidColor;
			c.backgroundColor = Color.black;
			c.orthographic = true;
			c.nearClipPlane = 1;
			c.farClipPlane = 2;
			go.AddComponent<GUILayer>();

			// create crash-screen
			int lineLimit = (Screen.width > Screen.height) ? 160 : 80;
			string t = WrapText(text, lineLimit);
			CreateOutlineGUIText(tr, t, Color.white, Color.black);
		}

		static GUIText CreateGUIText(Transform parent, string text, Color color, Vector2 offset)
		{
			GameObject go = new GameObject("CrashScreen");
			Transform tr = go.transform;
			tr.parent = parent;
			// In viewport terms, x and y of 0.5 centre the text on screen.
			tr.localPosition = new Vector3(0.5f, 0.5f, 1.5f);

			var gt = go.AddComponent<GUIText>();
			gt.text = text;
			gt.color = color;
			gt.alignment = TextAlignment.Center;
			gt.anchor = TextAnchor.MiddleCenter;
			gt.lineSpacing = 1f;
			gt.pixelOffset = offset;

			return gt;
		}

		static void CreateOutlineGUIText(Transform parent, string text, Color textColor, Color outlineColor)
		{
			// The white text is made first, then four black copies shifted one pixel left, right,
			// up and down give it an outline.
			CreateGUIText(parent, text, textColor, Vector2.zero);
			CreateGUIText(parent, text, outlineColor, new Vector2(1, 0));
			CreateGUIText(parent, text, outlineColor, new Vector2(-1, 0));
			CreateGUIText(parent, text, outlineColor, new Vector2(0, 1));
			CreateGUIText(parent, text, outlineColor, new Vector2(0, -1));
		}

		static string WrapText(string str, int lineLimit)
		{
			var lines = str.Split(new[] { '\n' });
			var wrapped = new System.Text.StringBuilder();

			for (int i = 0; i < lines.Length; ++i)
			{
				string line = lines[i];
				if (line.Length > lineLimit)
				{
					// With a limit of 80, a 200-character line becomes chunks at 0–79, 80–159 and
					// 160–199, the last being 40 characters long.
					for (int cur = 0; cur < line.Length; cur += lineLimit)
					{
						int length = System.Math.Min(lineLimit, line.Length - cur);
						wrapped.AppendLine(line.Substring(cur, length));
					}
				}
				else
				{
					wrapped.AppendLine(line);
				}
			}

			return wrapped.ToString();
		}
	}
}
