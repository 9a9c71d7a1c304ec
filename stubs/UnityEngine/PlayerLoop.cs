// Stand-in for the engine's player loop (stand-in only): runs frames, the script lifecycle and end-of-frame destruction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Frames run only when Step is called, with a deltaTime the caller picks; in Unity the engine
    /// drives the player loop itself, and its UnityEngine.LowLevel.PlayerLoop only reads or
    /// replaces the list of loop systems.
    /// </summary>
    public static class PlayerLoop
    {
        // Behaviours that got Awake and are not destroyed, in the order they woke.
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<(Object target, float time)> pendingDestroys = new List<(Object, float)>();
        static readonly List<AsyncOperation> pendingOperations = new List<AsyncOperation>();
        static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();

        // Runs one frame of deltaTime (unscaled) seconds.
        public static void Step(float deltaTime)
        {
            Debug.mainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            Time.BeginFrame(deltaTime);
            Input.BeginFrame();
            // Every queued operation is handed to Complete at the start of the next Step, so a
            // load that may activate finishes within one frame, while Unity can spread an
            // asynchronous load over several frames.
            CompleteOperations();

            RunStarts();
            while (Time.BeginFixedStep())
            {
                Send("FixedUpdate");
                Coroutines.Resume(true, false);
            }
            Time.EndFixedSteps();

            RunStarts();
            Send("Update");
            Coroutines.Resume(false, false);
            Send("LateUpdate");
            Coroutines.Resume(false, true);
            RunDestroys();
        }

        // The application is quitting: OnApplicationQuit on every live behaviour.
        public static void Quit()
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (mb)
                    Call(mb, "OnApplicationQuit");
        }

        // The application lost or regained the foreground.
        public static void Pause(bool paused) { SendToAll("OnApplicationPause", paused); }
        public static void Focus(bool hasFocus) { SendToAll("OnApplicationFocus", hasFocus); }

        // Destroys every object and placeholder, resets Time and Input (for tests).
        public static void Reset()
        {
            foreach (GameObject go in GameObject.sceneObjects.ToArray())
                if (go && go.transform.parent == null)
                    go.DestroyNow();
            GameObject.sceneObjects.Clear();
            GameObject.ForgetPlaceholders();
            Resources.ForgetLoaded();
            behaviours.Clear();
            pendingDestroys.Clear();
            pendingOperations.Clear();
            Coroutines.Clear();
            Time.Reset();
            Input.Reset();
            Application.quitRequested = false;
        }

        static void SendToAll(string method, bool value)
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (mb && mb.gameObject.activeInHierarchy)
                    Call(mb, method, value);
        }

        static void RunStarts()
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (!mb || !mb.enableCalled || mb.startCalled)
                    continue;
                mb.startCalled = true;
                if (Call(mb, "Start") is IEnumerator routine)
                    mb.StartCoroutine(routine);
            }
        }

        static void Send(string method)
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (mb && mb.enableCalled && mb.startCalled)
                    Call(mb, method);
        }

        // ---- lifecycle of single behaviours ----

        internal static void RefreshTree(GameObject go)
        {
            foreach (Transform t in go.transform.SelfAndDescendants().ToList())
                foreach (Component c in t.gameObject.components.ToArray())
                    Refresh(c);
        }

        // Brings a behaviour's Awake/OnEnable/OnDisable state in line with its object's activity and enabled flag.
        internal static void Refresh(Component c)
        {
            if (!(c is MonoBehaviour mb) || !mb)
                return;
            GameObject go = mb.gameObject;
            if (go.isAsset || go.pendingClone)
                return;
            if (go.activeInHierarchy)
            {
                if (!mb.awakeCalled)
                {
                    mb.awakeCalled = true;
                    behaviours.Add(mb);
                    Call(mb, "Awake");
                    if (!mb || !go.activeInHierarchy)
                        return;
                }
                if (mb.enabledField && !mb.enableCalled)
                {
                    mb.enableCalled = true;
                    Call(mb, "OnEnable");
                }
                else if (!mb.enabledField)
                {
                    Disable(mb);
                }
            }
            else
            {
                Disable(mb);
                Coroutines.StopAll(mb);
            }
        }

        internal static void Disable(MonoBehaviour mb)
        {
            if (!mb.enableCalled)
                return;
            mb.enableCalled = false;
            Call(mb, "OnDisable");
        }

        internal static void Destroyed(MonoBehaviour mb)
        {
            Coroutines.StopAll(mb);
            if (mb.awakeCalled)
                Call(mb, "OnDestroy");
            behaviours.Remove(mb);
        }

        internal static void TransformParentChanged(GameObject go)
        {
            foreach (Transform t in go.transform.SelfAndDescendants().ToList())
                foreach (Component c in t.gameObject.components.ToArray())
                    if (c is MonoBehaviour mb && mb.awakeCalled)
                        Call(mb, "OnTransformParentChanged");
        }

        // ---- destruction at end of frame ----

        internal static void ScheduleDestroy(Object target, float delay)
        {
            pendingDestroys.Add((target, Time.time + delay));
        }

        static void RunDestroys()
        {
            foreach (var entry in pendingDestroys.ToArray())
            {
                if (entry.time > Time.time)
                    continue;
                pendingDestroys.Remove(entry);
                if (entry.target)
                    entry.target.DestroyNow();
            }
        }

        // ---- async operations ----

        internal static void AddOperation(AsyncOperation op) { pendingOperations.Add(op); }

        static void CompleteOperations()
        {
            foreach (AsyncOperation op in pendingOperations.ToArray())
            {
                pendingOperations.Remove(op);
                op.Complete();
            }
        }

        // ---- calling script methods by name ----

        static MethodInfo FindMethod(Type type, string name, int paramCount)
        {
            var key = (type, name, paramCount);
            if (methods.TryGetValue(key, out MethodInfo found))
                return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == paramCount && !m.IsGenericMethodDefinition);
                if (found != null)
                    break;
            }
            methods[key] = found;
            return found;
        }

        static object Invoke(MonoBehaviour target, MethodInfo method, object[] args)
        {
            try
            {
                return method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
            }
            catch (Exception e)
            {
                Debug.LogException(e, target);
                return null;
            }
        }

        // A lifecycle message; returns what the method returned (Start may be a coroutine).
        static object Call(MonoBehaviour target, string name)
        {
            MethodInfo m = FindMethod(target.GetType(), name, 0);
            return m == null ? null : Invoke(target, m, null);
        }

        static void Call(MonoBehaviour target, string name, bool value)
        {
            MethodInfo m = FindMethod(target.GetType(), name, 1);
            if (m != null)
                Invoke(target, m, new object[] { value });
        }

        internal static object CallMethod(MonoBehaviour target, string name, object value)
        {
            MethodInfo m = value != null ? FindMethod(target.GetType(), name, 1) : null;
            if (m != null)
                return Invoke(target, m, new[] { value });
            m = FindMethod(target.GetType(), name, 0);
            if (m != null)
                return Invoke(target, m, null);
            m = FindMethod(target.GetType(), name, 1);
            return m == null ? null : Invoke(target, m, new object[] { null });
        }

        // SendMessage: true when the behaviour has a method of that name.
        internal static bool CallMessage(MonoBehaviour target, string name, object value)
        {
            if (FindMethod(target.GetType(), name, 0) == null && FindMethod(target.GetType(), name, 1) == null)
                return false;
            CallMethod(target, name, value);
            return true;
        }
    }
}
