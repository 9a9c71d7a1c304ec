using System;
using UnityEngine;

namespace Melvezo
{
    /// <summary>
    /// Unity의 Time 클래스에 대한 확장 static 메서드 컨테이너.
    /// </summary>
    public static class TimeEx
    {
        /// <summary>
        /// The real time in seconds since the game started.
        /// </summary>
        public static float RealtimeSinceStartup
        {
            get
            {
                return UnityEngine.Time.realtimeSinceStartup;
            }
        }

        /// <summary>
        /// Unity의 Time과 동일한 의미이나 측정 기준을 DateTime.Now로 하였습니다.
        /// 유니티 초기화 전에 호출하는 경우, 기준 시각을 상당히 이전으로 잡는 문제가 있습니다.
        /// (DLL 로딩에 많은 시간이 필요하기도 합니다.)
        /// 그럴 경우 TimeEx.baseDateTime을 해당 초기화 시점으로 강제로 설정할 필요가 있습니다.
        /// </summary>
        public static float Time
        {
            get
            {
                // The first read fixes the base time, so that read returns about 0 and later reads
                // count from it.
                if (!baseDateTimeInitialized)
                {
                    baseDateTime = DateTime.Now;
                    baseDateTimeInitialized = true;
                }
                // Measured against the wall clock, so changing the system clock or time zone
                // shifts the result.
                return (float)(DateTime.Now - baseDateTime).TotalSeconds;
            }
        }

        private static bool baseDateTimeInitialized;
        private static DateTime baseDateTime;
    }
}
