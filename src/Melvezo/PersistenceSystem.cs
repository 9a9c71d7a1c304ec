/*
 * Keeps one process-wide initialized flag and seeds the shared KeyGen once, through Initialize.
 * Terminate waits until Cleanup clears that flag.
 */
using System.Threading;
using UnityEngine;

namespace Melvezo
{
    public class PersistenceSystem
    {
        public class Setting
        {
            public long KeySeed;
        }

        public static bool IsInitialized
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns false without reseeding when already initialized, so a second call leaves
        /// KeyGen's seed unchanged.
        /// </summary>
        public static bool Initialize(Setting setting)
        {
            if (IsInitialized)
            {
                return false;
            }

            KeyGen.SetSeed(setting.KeySeed);

            IsInitialized = true;

            return true;
        }

        public static bool RequestTerminate()
        {
            if (!IsInitialized)
            {
                return false;
            }

            return true;
        }

        public static void Terminate()
        {
            // RequestTerminate fails only when not initialized, so Terminate does nothing before
            // Initialize.
            if (RequestTerminate() == false) return;

            float TimeStart = TimeEx.RealtimeSinceStartup;

            // Busy-waits, giving up the time slice with Sleep(0), until Cleanup sets IsInitialized
            // to false.
            while (IsInitialized)
            {
                float Now = TimeEx.RealtimeSinceStartup;

                if (Now - TimeStart > 3f)
                {
                }

                System.Threading.Thread.Sleep(0);
            }
        }

        public class TerminateCall : MessageBase
        {

        }

        static void Cleanup()
        {
            IsInitialized = false;
        }

        private static AutoResetEvent inputEvent;
        /// <summary>
        /// Shared by all callers and seeded with 0 until Initialize reseeds it.
        /// </summary>
        public static IdKeyGenerator KeyGen = new IdKeyGenerator(0);

        public PersistenceSystem()
        {
        }
    }
}
