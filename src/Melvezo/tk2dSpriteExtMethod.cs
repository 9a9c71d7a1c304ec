/*
 * Adds helpers that set sorting order or color on tk2d sprites, either on one sprite or down a
 * whole Transform hierarchy.
 */
using UnityEngine;

namespace Melvezo
{
	public static class tk2dSpriteExtMethod
	{
		public static void SetOrderFromZ(this tk2dBaseSprite sprite, float multiplier)
		{
			// The product is cast to int, which truncates toward zero: z of 2.56 with multiplier
			// 10 gives 25, and z of -0.35 gives -3.
			sprite.SortingOrder = (int)(sprite.transform.position.z * multiplier);
		}

		public static void SetAlpha(this tk2dBaseSprite sprite, float alpha)
		{
			sprite.color = sprite.color.OverrideAlpha(alpha);
		}
	}

	public static class tk2dSpriteEx
	{
		/// <summary>
		/// Visits the node first, then each child depth-first; only tk2dSprite components are
		/// recolored, not other tk2dBaseSprite types.
		/// </summary>
		public static void SetColorRecusive(Transform tr, Color color)
		{
			tk2dSprite sprite = tr.GetComponent<tk2dSprite> ();
			if (sprite != null)
			{
				sprite.color = color;
			}

			for (int i = 0; i < tr.childCount; ++i)
			{
				Transform child = tr.GetChild (i);
				SetColorRecusive (child, color);
			}
		}

		public static void SetOrderRecusive(Transform tr, int order)
		{
			tk2dSprite sprite = tr.GetComponent<tk2dSprite> ();
			if (sprite != null)
			{
				sprite.SortingOrder = order;
			}

			for (int i = 0; i < tr.childCount; ++i)
			{
				Transform child = tr.GetChild (i);
				SetOrderRecusive (child, order);
			}
		}
	}
}
