using UnityEngine;

namespace Melvezo
{
    /// <summary>
    /// Color에 대한 확장 static 메서드 컨테이너.
    /// </summary>
    public static class ColorExtMethod
    {
        /// <summary>
        /// 색상의 알파 성분을 대체합니다.
        /// </summary>
        /// <param name="color"></param>
        /// <param name="alpha"></param>
        /// <returns></returns>
        public static Color OverrideAlpha(this Color color, float alpha)
        {
            // color is a copy of the caller's struct, so only the returned value carries the new
            // alpha.
            color.a = alpha;
            return color;
        }
    }
}
