// Stand-in for the engine's Input: key state fed by the host or tests (SetKey), read per frame; mouse position; no touches.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TouchPhase
    {
        Began = 0,
        Moved = 1,
        Stationary = 2,
        Ended = 3,
        Canceled = 4,
    }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> downThisFrame = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> upThisFrame = new HashSet<KeyCode>();
        static List<(KeyCode key, bool down)> pending = new List<(KeyCode, bool)>();
        static readonly object gate = new object();
        static Touch[] touchList = new Touch[0];

        // Fed by the host or a test: the key went down or up. Seen by GetKey* from the next frame on;
        // a press and release between two frames still gives one frame of GetKeyDown.
        public static void SetKey(KeyCode key, bool down)
        {
            lock (gate)
                pending.Add((key, down));
        }

        internal static void BeginFrame()
        {
            List<(KeyCode key, bool down)> events;
            lock (gate)
            {
                events = pending;
                pending = new List<(KeyCode, bool)>();
            }
            downThisFrame.Clear();
            upThisFrame.Clear();
            // A key released in the frame it went down is released in the next frame; later events of it wait too.
            var deferred = new List<(KeyCode, bool)>();
            var deferredKeys = new HashSet<KeyCode>();
            foreach (var ev in events)
            {
                if (deferredKeys.Contains(ev.key) || !ev.down && downThisFrame.Contains(ev.key))
                {
                    deferred.Add(ev);
                    deferredKeys.Add(ev.key);
                }
                else if (ev.down)
                {
                    if (held.Add(ev.key))
                        downThisFrame.Add(ev.key);
                }
                else if (held.Remove(ev.key))
                {
                    upThisFrame.Add(ev.key);
                }
            }
            if (deferred.Count > 0)
                lock (gate)
                    pending.InsertRange(0, deferred);
        }

        internal static void Reset()
        {
            lock (gate)
                pending.Clear();
            held.Clear();
            downThisFrame.Clear();
            upThisFrame.Clear();
            touchList = new Touch[0];
            mousePosition = Vector3.zero;
        }

        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return downThisFrame.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return upThisFrame.Contains(key); }

        // Pointer position in screen pixels (set by the host or a test).
        public static Vector3 mousePosition { get; set; }

        // A desktop player has no touch screen: no touches.
        public static Touch[] touches { get { return (Touch[])touchList.Clone(); } }
        public static int touchCount { get { return touchList.Length; } }
        public static Touch GetTouch(int index) { return touchList[index]; }
    }
}
