/*
 * Keeps a tk2d sprite's color in sync with a public Color field, which it first copies from the
 * sprite; edits to the field then recolor the sprite every frame.
 */
using UnityEngine;
using DG.Tweening;

namespace Melvezo
{
	[AddComponentMenu("Melvezo/TK2D/Tk2DAnimationAssistant")]
	[ExecuteInEditMode]
	public class tk2dAnimationAssistant : MonoBehaviour
	{
		/// <summary>
		/// Stays null when there is no sprite, which makes Update return at once.
		/// </summary>
		tk2dBaseSprite sprite;

		public Color Color = Color.white;

		void Start()
		{
			sprite = GetComponent<tk2dBaseSprite>();
			if(sprite != null)
			{
				Color = sprite.color;
			}
		}

		void Update()
		{
			if(sprite == null)
				return;

			if(sprite.color != Color)
			{
				sprite.color = Color;
			}
		}
	}
}
