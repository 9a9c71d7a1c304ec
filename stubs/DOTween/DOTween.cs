// Stand-in for the DOTween plug-in: float tweens that run over frame time (driven by the hidden plug-in runner) with the default OutQuad ease, and their completion callback.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);
}

namespace DG.Tweening
{
    using DG.Tweening.Core;

    public delegate void TweenCallback();

    public interface IDOTweenInit
    {
        IDOTweenInit SetCapacity(int capacity, int maxSimultaneousSequences);
    }

    public static class DOTween
    {
        static readonly List<Tween> active = new List<Tween>();
        static bool hooked;

        sealed class Settings : IDOTweenInit
        {
            /// <summary>
            /// The stub only grows its tween list to capacity and ignores maxSimultaneousSequences,
            /// while DOTween reserves room for both tweeners and sequences.
            /// </summary>
            public IDOTweenInit SetCapacity(int capacity, int maxSimultaneousSequences)
            {
                if (active.Capacity < capacity) active.Capacity = capacity;
                return this;
            }
        }

        public static IDOTweenInit Init()
        {
            Hook();
            return new Settings();
        }

        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
        {
            var t = new FloatTweener(getter, setter, endValue, duration);
            Hook();
            PluginRunner.Ensure();
            active.Add(t);
            return t;
        }

        static void Hook()
        {
            if (hooked) return;
            hooked = true;
            PluginRunner.Updating += Update;
        }

        static void Update(float deltaTime, float unscaledDeltaTime)
        {
            foreach (Tween t in active.ToArray())
                t.Advance(deltaTime);
            active.RemoveAll(t => t.isComplete);
        }
    }

    public abstract class Tween
    {
        public TweenCallback onComplete;

        internal bool isComplete, started;
        internal float duration, position;

        internal void Advance(float dt)
        {
            if (isComplete) return;
            if (!started)
            {
                started = true;
                Startup();
            }
            position = Math.Min(position + dt, duration);
            float t = duration > 0f ? position / duration : 1f;
            Evaluate(-t * (t - 2f));   // OutQuad, the plug-in's default ease
            if (position >= duration)
            {
                isComplete = true;
                // An exception thrown by onComplete here escapes the update loop, so the rest of
                // that frame's tweens are not advanced; DOTween catches callback errors and logs
                // them instead.
                if (onComplete != null) onComplete();
            }
        }

        internal abstract void Startup();
        internal abstract void Evaluate(float easedTime);
    }

    public abstract class Tweener : Tween { }

    sealed class FloatTweener : Tweener
    {
        readonly DOGetter<float> getter;
        readonly DOSetter<float> setter;
        float start, end;

        public FloatTweener(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
        {
            this.getter = getter;
            this.setter = setter;
            end = endValue;
            this.duration = Math.Max(0f, duration);
        }

        internal override void Startup() { start = getter(); }
        internal override void Evaluate(float easedTime) { setter(start + (end - start) * easedTime); }
    }

    public static class TweenSettingsExtensions
    {
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }
    }
}
