using UnityEngine;

namespace Melvezo
{
    public static class Color32Ex
    {
        /// <summary>
        /// Components are cast to byte, so values outside 0..255 keep only their low eight bits:
        /// 256 becomes 0.
        /// </summary>
        public static Color32 FromInt(int r, int g, int b)
        {
            return new Color32((byte)r, (byte)g, (byte)b, 255);
        }

        public static Color32 FromInt(int r, int g, int b, int a)
        {
            return new Color32((byte)r, (byte)g, (byte)b, (byte)a);
        }

        public static bool Equals(Color32 lhs, Color32 rhs)
        {
            return lhs.r == rhs.r && lhs.g == rhs.g && lhs.b == rhs.b && lhs.a == rhs.a;
        }

        /// <summary>
        /// 주어진 정수값의 각 비트별로 (0xAARRGGBB) 순서대로 매핑하여 색상을 만듭니다.
        /// </summary>
        /// <param name="value">0xAARRGGBB</param>
        /// <returns></returns>
        public static Color32 FromUIntARGB(uint value)
        {
            byte a = (byte)(value >> 24);
            byte r = (byte)((value & 0xff0000) >> 16);
            byte g = (byte)((value & 0xff00) >> 8);
            byte b = (byte)(value & 0xff);
            return new Color32(r, g, b, a);
        }

        /// <summary>
        /// 주어진 정수값의 각 비트별로 (0xRRGGBBAA) 순서대로 매핑하여 색상을 만듭니다.
        /// </summary>
        /// <param name="value">0xRRGGBBAA</param>
        /// <returns></returns>
        public static Color32 FromUIntRGBA(uint value)
        {
            // The top byte is red here, so the locals named a, r, g, b hold red, green, blue and
            // alpha, and are passed in that order. For example, 0x11223344 gives r 0x11 and a
            // 0x44.
            byte a = (byte)(value >> 24);
            byte r = (byte)((value & 0xff0000) >> 16);
            byte g = (byte)((value & 0xff00) >> 8);
            byte b = (byte)(value & 0xff);
            return new Color32(a, r, g, b);
        }

        /// <summary>
        /// 실수 형식의 각 성분값을 char형식에 맞게 변환하여 생성합니다.
        /// </summary>
        /// <param name="r"></param>
        /// <param name="g"></param>
        /// <param name="b"></param>
        /// <param name="a"></param>
        /// <returns></returns>
        public static Color32 FromFloat(float r, float g, float b, float a)
        {
            // Multiplies and truncates: 0.5 gives 127 and 1 gives 255.
            return new Color32((byte)(255f * r), (byte)(255f * g), (byte)(255f * b), (byte)(255f * a));
        }
    }
}
