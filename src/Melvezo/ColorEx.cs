/*
 * Converts integer channels and ARGB hex strings into Unity Color values by dividing each 0–255
 * channel by 255.
 */
using System.Globalization;
using UnityEngine;

namespace Melvezo
{
    /// <summary>
    /// 유니티의 Color 구조체용 유틸 static 메서드 컨테이너
    /// </summary>
    public static class ColorEx
    {
        public static Color FromInt(int r, int g, int b)
        {
            return new Color(r / 255f, g / 255f, b / 255f, 1f);
        }

        public static Color FromInt(int r, int g, int b, int a)
        {
            return new Color(r / 255f, g / 255f, b / 255f, a / 255f);
        }

        public static Color FromARGB(string str)
        {
            // Only 8 hex digits, or 10 characters whose first two are dropped (such as a 0x
            // prefix), are accepted; other lengths log and return black.
            if (str.Length != 8 && str.Length != 10)
            {
                Debug.LogError("ColorEx.FromARGB(): Invalid Format: " + str);
                return Color.black;
            }

            if (str.Length == 10)
            {
                str = str.Substring(2);
            }

            uint val = uint.Parse(str, NumberStyles.HexNumber);
            // For "80FF0000": a=128 (about 0.502), r=1, g=0, b=0; uint.Parse throws on non-hex
            // characters.
            byte a = (byte)(val >> 24);
            byte r = (byte)((val & 0xFF0000) >> 16);
            byte g = (byte)((val & 0x00FF00) >> 8);
            byte b = (byte)(val & 0x0000FF);

            return new Color(r / 255f, g / 255f, b / 255f, a / 255f); ;
        }
    }
}
