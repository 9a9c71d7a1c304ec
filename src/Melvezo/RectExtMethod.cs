using UnityEngine;

namespace Melvezo
{
    /// <summary>
    /// Rect에 대한 확장 static 메서드 컨테이너.
    /// </summary>
    public static class RectExtMethod
    {
        /// <summary>
        /// 사각형을 주어진 크기만큼 확장시킵니다.
        /// </summary>
        /// <param name="rect"></param>
        /// <param name="amount"></param>
        /// <returns></returns>
        public static Rect Inflate(this Rect rect, float amount)
        {
            // A positive amount moves xMin and yMin out by amount and grows width and height by
            // twice it: width 10 with amount 2 gives 14.
            int side = amount > 0f ? 2 : 1;
            return new Rect(rect.xMin - amount, rect.yMin - amount,
                            rect.width + amount * side, rect.height + amount * side);
        }
    }
}
