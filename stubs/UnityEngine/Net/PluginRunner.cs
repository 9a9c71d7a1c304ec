// Helper of the plug-in stand-ins (tweens, HTTP, sign-in, WWW): a hidden behaviour that runs their per-frame work and queued callbacks on the main thread.
using System;
using System.Collections.Concurrent;

namespace UnityEngine
{
    internal sealed class PluginRunner : MonoBehaviour
    {
        static PluginRunner instance;
        static readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();

        // Called every frame from Update with (deltaTime, unscaledDeltaTime).
        internal static event Action<float, float> Updating;

        // Makes sure the runner exists; call on the main thread (it creates a GameObject).
        internal static void Ensure()
        {
            if (instance != null)
                return;
            var go = new GameObject("[PluginRunner]");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            instance = go.AddComponent<PluginRunner>();
        }

        // Queues a callback for the next Update; safe from any thread.
        internal static void Post(Action action)
        {
            queue.Enqueue(action);
        }

        void Update()
        {
            Action action;
            int n = queue.Count;
            while (n-- > 0 && queue.TryDequeue(out action))
            {
                try { action(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            var updating = Updating;
            if (updating != null)
                updating(Time.deltaTime, Time.unscaledDeltaTime);
        }

        void OnDestroy()
        {
            if (instance == this)
                instance = null;
        }
    }
}
