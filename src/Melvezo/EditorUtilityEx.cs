using UnityEngine;

namespace Melvezo
{
    /// <summary>
    /// 유니티 에디터 전용인 EditorUtility 클래스에 대한 static 확장 메서드 컨테이너.
    /// </summary>
    public static class EditorUtilityEx
    {
        /// <summary>
        /// Does nothing in this build, so callers get no dirty marking.
        /// </summary>
        public static void SetDirty(UnityEngine.Object target)
        {

        }

        public static string GetProjectWindowPath()
        {
            return string.Empty;
        }
    }
}
