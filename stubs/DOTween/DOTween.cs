// Stand-in for the DOTween plug-in: tweens that run over frame time (driven by the hidden plug-in runner), with real easing, loops, delay and callbacks.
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

    public enum LoopType { Restart, Yoyo, Incremental }

    public enum Ease
    {
        Unset, Linear, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad, InCubic, OutCubic, InOutCubic,
        InQuart, OutQuart, InOutQuart, InQuint, OutQuint, InOutQuint, InExpo, OutExpo, InOutExpo,
        InCirc, OutCirc, InOutCirc, InElastic, OutElastic, InOutElastic, InBack, OutBack, InOutBack,
        InBounce, OutBounce, InOutBounce
    }

    public interface IDOTweenInit
    {
        IDOTweenInit SetCapacity(int capacity, int maxSimultaneousSequences);
    }

    public static class DOTween
    {
        public static Ease defaultEaseType = Ease.OutQuad;

        static readonly List<Tween> active = new List<Tween>();
        static bool hooked;

        sealed class Settings : IDOTweenInit
        {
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

        public static int Kill(object targetOrId, bool complete = false)
        {
            int n = 0;
            foreach (Tween t in active.ToArray())
                if (t.active && Equals(t.id, targetOrId)) { t.Kill(complete); n++; }
            return n;
        }

        public static int KillAll(bool complete = false)
        {
            int n = 0;
            foreach (Tween t in active.ToArray())
                if (t.active) { t.Kill(complete); n++; }
            return n;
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
                if (t.active)
                    t.Advance(t.isIndependentUpdate ? unscaledDeltaTime : deltaTime);
            active.RemoveAll(t => !t.active);
        }
    }

    public abstract class Tween
    {
        public object id;
        public float timeScale = 1f;
        public TweenCallback onStart, onUpdate, onComplete, onKill, onStepComplete;

        internal bool active = true, isPlaying = true, isComplete, isIndependentUpdate, started;
        internal float duration, delay, delayElapsed, position;
        internal int loops = 1, completedLoops;
        internal LoopType loopType = LoopType.Restart;
        internal Ease ease = DOTween.defaultEaseType;

        internal void Advance(float dt)
        {
            if (!isPlaying || isComplete) return;
            dt *= timeScale;
            if (delayElapsed < delay)
            {
                delayElapsed += dt;
                if (delayElapsed < delay) return;
                dt = delayElapsed - delay;
            }
            if (!started)
            {
                started = true;
                Startup();
                if (onStart != null) onStart();
            }
            position += dt;
            while (position >= duration && (loops < 0 || completedLoops < loops))
            {
                if (loops >= 0 && completedLoops + 1 >= loops) break;
                Apply(duration);
                position = duration > 0f ? position - duration : 0f;
                completedLoops++;
                if (loopType == LoopType.Incremental) Increment();
                if (onStepComplete != null) onStepComplete();
                if (duration <= 0f) break;
            }
            bool done = loops >= 0 && completedLoops + 1 >= loops && position >= duration;
            Apply(done ? duration : position);
            if (onUpdate != null) onUpdate();
            if (done) Finish();
        }

        void Apply(float pos)
        {
            bool backwards = loopType == LoopType.Yoyo && completedLoops % 2 == 1;
            float t = duration > 0f ? pos / duration : 1f;
            Evaluate(Easing.Evaluate(ease, backwards ? 1f - t : t));
        }

        void Finish()
        {
            completedLoops = loops;
            isComplete = true;
            isPlaying = false;
            if (onStepComplete != null) onStepComplete();
            if (onComplete != null) onComplete();
            Kill(false);
        }

        public void Kill(bool complete = false)
        {
            if (!active) return;
            if (complete && !isComplete) { Complete(); return; }
            active = false;
            isPlaying = false;
            if (onKill != null) onKill();
        }

        // Jumps to the end and completes (does nothing for infinite loops, as the plug-in).
        public void Complete()
        {
            if (!active || isComplete || loops < 0) return;
            if (!started) { started = true; Startup(); if (onStart != null) onStart(); }
            if (loopType == LoopType.Incremental)
                while (completedLoops + 1 < loops) { completedLoops++; Increment(); }
            else
                completedLoops = loops - 1;
            position = duration;
            Apply(duration);
            if (onUpdate != null) onUpdate();
            Finish();
        }

        public void Pause() { if (active) isPlaying = false; }
        public void Play() { if (active && !isComplete) isPlaying = true; }
        public bool IsActive() { return active; }
        public bool IsPlaying() { return active && isPlaying; }
        public bool IsComplete() { return isComplete; }

        internal abstract void Startup();
        internal abstract void Evaluate(float easedTime);
        internal abstract void Increment();
    }

    public abstract class Tweener : Tween { }

    sealed class FloatTweener : Tweener
    {
        readonly DOGetter<float> getter;
        readonly DOSetter<float> setter;
        float start, end, change;

        public FloatTweener(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
        {
            this.getter = getter;
            this.setter = setter;
            end = endValue;
            this.duration = Math.Max(0f, duration);
        }

        internal override void Startup() { start = getter(); change = end - start; }
        internal override void Evaluate(float easedTime) { setter(start + change * easedTime); }
        internal override void Increment() { start += change; }
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; return t; }
        public static T SetDelay<T>(this T t, float delay) where T : Tween { t.delay = delay; return t; }
        public static T SetLoops<T>(this T t, int loops, LoopType loopType = LoopType.Restart) where T : Tween
        {
            t.loops = loops == 0 ? 1 : loops;
            t.loopType = loopType;
            return t;
        }
        public static T SetId<T>(this T t, object id) where T : Tween { t.id = id; return t; }
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween { t.isIndependentUpdate = isIndependentUpdate; return t; }
        public static T OnStart<T>(this T t, TweenCallback action) where T : Tween { t.onStart = action; return t; }
        public static T OnUpdate<T>(this T t, TweenCallback action) where T : Tween { t.onUpdate = action; return t; }
        public static T OnStepComplete<T>(this T t, TweenCallback action) where T : Tween { t.onStepComplete = action; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }
        public static T OnKill<T>(this T t, TweenCallback action) where T : Tween { t.onKill = action; return t; }
    }

    // Robert Penner's easing curves, t in [0,1].
    static class Easing
    {
        const float Back = 1.70158f, BackInOut = Back * 1.525f;

        public static float Evaluate(Ease ease, float t)
        {
            switch (ease)
            {
                case Ease.InSine: return 1f - (float)Math.Cos(t * Math.PI / 2);
                case Ease.OutSine: return (float)Math.Sin(t * Math.PI / 2);
                case Ease.InOutSine: return -0.5f * ((float)Math.Cos(Math.PI * t) - 1f);
                case Ease.InQuad: return t * t;
                case Ease.OutQuad: return -t * (t - 2f);
                case Ease.InOutQuad: return t < 0.5f ? 2f * t * t : -1f + (4f - 2f * t) * t;
                case Ease.InCubic: return t * t * t;
                case Ease.OutCubic: return Pow(t - 1f, 3) + 1f;
                case Ease.InOutCubic: return t < 0.5f ? 4f * t * t * t : Pow(2f * t - 2f, 3) / 2f + 1f;
                case Ease.InQuart: return Pow(t, 4);
                case Ease.OutQuart: return 1f - Pow(t - 1f, 4);
                case Ease.InOutQuart: return t < 0.5f ? 8f * Pow(t, 4) : 1f - Pow(-2f * t + 2f, 4) / 2f;
                case Ease.InQuint: return Pow(t, 5);
                case Ease.OutQuint: return 1f + Pow(t - 1f, 5);
                case Ease.InOutQuint: return t < 0.5f ? 16f * Pow(t, 5) : 1f + Pow(2f * t - 2f, 5) / 2f;
                case Ease.InExpo: return t == 0f ? 0f : (float)Math.Pow(2, 10 * (t - 1));
                case Ease.OutExpo: return t == 1f ? 1f : 1f - (float)Math.Pow(2, -10 * t);
                case Ease.InOutExpo:
                    if (t == 0f || t == 1f) return t;
                    return t < 0.5f ? (float)Math.Pow(2, 20 * t - 10) / 2f : (2f - (float)Math.Pow(2, -20 * t + 10)) / 2f;
                case Ease.InCirc: return 1f - (float)Math.Sqrt(1f - t * t);
                case Ease.OutCirc: return (float)Math.Sqrt(1f - (t - 1f) * (t - 1f));
                case Ease.InOutCirc:
                    return t < 0.5f ? (1f - (float)Math.Sqrt(1f - 4f * t * t)) / 2f : ((float)Math.Sqrt(1f - Pow(-2f * t + 2f, 2)) + 1f) / 2f;
                case Ease.InElastic:
                    if (t == 0f || t == 1f) return t;
                    return -(float)(Math.Pow(2, 10 * t - 10) * Math.Sin((t * 10 - 10.75) * (2 * Math.PI / 3)));
                case Ease.OutElastic:
                    if (t == 0f || t == 1f) return t;
                    return (float)(Math.Pow(2, -10 * t) * Math.Sin((t * 10 - 0.75) * (2 * Math.PI / 3))) + 1f;
                case Ease.InOutElastic:
                    if (t == 0f || t == 1f) return t;
                    double c5 = 2 * Math.PI / 4.5;
                    return t < 0.5f
                        ? -(float)(Math.Pow(2, 20 * t - 10) * Math.Sin((20 * t - 11.125) * c5)) / 2f
                        : (float)(Math.Pow(2, -20 * t + 10) * Math.Sin((20 * t - 11.125) * c5)) / 2f + 1f;
                case Ease.InBack: return t * t * ((Back + 1f) * t - Back);
                case Ease.OutBack: { float u = t - 1f; return u * u * ((Back + 1f) * u + Back) + 1f; }
                case Ease.InOutBack:
                    return t < 0.5f
                        ? (Pow(2f * t, 2) * ((BackInOut + 1f) * 2f * t - BackInOut)) / 2f
                        : (Pow(2f * t - 2f, 2) * ((BackInOut + 1f) * (t * 2f - 2f) + BackInOut) + 2f) / 2f;
                case Ease.InBounce: return 1f - OutBounce(1f - t);
                case Ease.OutBounce: return OutBounce(t);
                case Ease.InOutBounce: return t < 0.5f ? (1f - OutBounce(1f - 2f * t)) / 2f : (1f + OutBounce(2f * t - 1f)) / 2f;
                default: return t;   // Linear, Unset
            }
        }

        static float Pow(float x, int n) { float r = 1f; for (int i = 0; i < n; i++) r *= x; return r; }

        static float OutBounce(float t)
        {
            const float n1 = 7.5625f, d1 = 2.75f;
            if (t < 1f / d1) return n1 * t * t;
            if (t < 2f / d1) { t -= 1.5f / d1; return n1 * t * t + 0.75f; }
            if (t < 2.5f / d1) { t -= 2.25f / d1; return n1 * t * t + 0.9375f; }
            t -= 2.625f / d1;
            return n1 * t * t + 0.984375f;
        }
    }
}
