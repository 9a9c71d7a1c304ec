using UnityEngine;
using System.Collections.Generic;

namespace Melvezo
{
    /// <summary>
    /// Calls must pair: each PushActive is matched by one PopActive in reverse order, because one
    /// static stack is shared by all callers.
    /// </summary>
    public class RenderTextureEx
    {
        /// <summary>
        /// 기존 RenderTexture.active을 스택에 저장하고 newActiveRt을 설정합니다.
        /// </summary>
        /// <param name="newActiveRt"></param>
        /// <returns></returns>
        public static RenderTexture PushActive(RenderTexture newActiveRt)
        {
            RenderTexture orgActiveRt = RenderTexture.active;

            // A null active texture is stored too, so popping it returns rendering to the screen.
            rts.Add(orgActiveRt);
            RenderTexture.active = newActiveRt;

            return orgActiveRt;
        }

        /// <summary>
        /// 스택으로부터 RenderTexture.active의 이전 상태를 복구합니다.
        /// 복구물은 반환됩니다.
        /// </summary>
        /// <returns></returns>
        public static RenderTexture PopActive()
        {
            return RenderTexture.active = rts.RemoveLast();
        }

        private static List<RenderTexture> rts = new List<RenderTexture>();
    }
}
