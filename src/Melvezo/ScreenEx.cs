/*
 * Estimates screen DPI and the physical diagonal size in inches from a saved resolution.
 */
using UnityEngine;

namespace Melvezo
{
	public class ScreenEx
	{
		/// <summary>
		/// Zero until BackupNativeResolution runs, so GetSizeInInch returns 0 before then.
		/// </summary>
		public static int NativeWidth;
		public static int NativeHeight;

		public static void BackupNativeResolution()
		{
			NativeWidth = Screen.width;
			NativeHeight = Screen.height;
		}

		public static float GetDpi(float defaultValue = DEFAULT_DPI)
		{
			float dpi = 0f;

			if (UnityEngine.Application.platform == RuntimePlatform.IPhonePlayer)
			{
				// This helper returns -1, so iPhone falls through to Screen.dpi.
				dpi = CalculateSpecialIphoneDpi();
			}
			
			if (dpi <= 0f)
			{
				dpi = UnityEngine.Screen.dpi;
			}

			// Screen.dpi reports 0 when unknown; the default (160) is used then.
			return dpi <= 0f ? defaultValue : dpi;
		}

		public static float GetSizeInInch(float defaultDpi = DEFAULT_DPI)
		{
			// E.g. 1080x1920 gives a diagonal of about 2202.9 pixels, about 13.77 inches at 160
			// dpi.
			float diagValue = Mathf.Sqrt(NativeWidth * NativeWidth + NativeHeight * NativeHeight);
			return diagValue / GetDpi(defaultDpi);
		}

		private static float CalculateSpecialIphoneDpi()
		{
			return -1f;
		}

		private static float CalculateDpi(float inch)
		{
			float diagValue = Mathf.Sqrt(NativeWidth * NativeWidth + NativeHeight * NativeHeight);
			return diagValue / inch;
		}

		private const float DEFAULT_DPI = 160f;
	}
}
