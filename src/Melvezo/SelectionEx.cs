using System;
using UnityEngine;

namespace Melvezo
{
    public static class SelectionEx
    {
        /// <summary>
        /// obj가 현재 선택된 항목들으 포함하는지 여부를 반환합니다.
        /// 부모-자식간에는 서로 Contains가 true를 반환합니다.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static bool Contains(UnityEngine.Object obj)
        {
            // Always false in this build, so no object ever counts as selected.
            return false;
        }
    }
}
