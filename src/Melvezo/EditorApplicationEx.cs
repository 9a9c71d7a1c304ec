using UnityEngine;

namespace Melvezo
{
    public static class EditorApplicationEx
    {
        /// <summary>
        /// Windows 유니티 에디터에서 실행 중인지 여부를 반환합니다.
        /// </summary>
        public static bool IsWindows
        {
            get
            {
                // True only inside the Windows editor, unlike ApplicationEx.IsWindows, which
                // checks the Windows player.
                return Application.platform == RuntimePlatform.WindowsEditor;
            }
        }

        /// <summary>
        /// 에디터에서 실행 중인지 여부를 반환합니다.
        /// </summary>
        public static bool IsPlaying
        {
            get
            {
                // Always false. Pause below does nothing, and State always reports
                // EditorState.None.
                return false;
            }
        }

        /// <summary>
        /// 에디터 플레이 상태를 일시 정지로 전환합니다.
        /// </summary>
        public static void Pause()
        {

        }

        public static EditorState State
        {
            get
            {
                return EditorState.None;
            }
        }

        public static EditorState LastState = EditorState.None;
    }
}
