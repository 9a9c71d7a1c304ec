// Stand-in for the engine's coroutine machinery: yield instructions, Coroutine handles and the scheduler that resumes them.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Runs coroutines by hand: Start puts the routine on a stack and advances it at once until it
    /// yields something to wait for, pushing nested enumerators and popping each one when it ends.
    /// What was yielded sets the kind of wait, and Resume, given the part of the frame (fixed step,
    /// end of frame or ordinary), advances each running coroutine whose wait is over; null or any
    /// other object waits for a later frame. When a coroutine ends or throws (the exception is
    /// logged), Finish removes it and at once advances every coroutine that yielded it, while Stop
    /// and StopAll only mark it finished and remove it.
    /// </summary>
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting { get { return !predicate(); } }
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting { get { return predicate(); } }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public override bool keepWaiting
        {
            get
            {
                if (until < 0f)
                    until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < until)
                    return true;
                until = -1f;
                return false;
            }
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { Frame, Seconds, EndOfFrame, FixedUpdate, Routine, Operation }

        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal string methodName;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool finished;
        internal Wait wait;
        internal int waitFrame;
        internal float resumeTime;
        internal object waitingFor;
    }

    internal static class Coroutines
    {
        static readonly List<Coroutine> running = new List<Coroutine>();

        public static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            if (routine == null)
                return null;
            if (!owner || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + (owner ? owner.name : "null") + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner, root = routine, methodName = methodName };
            co.stack.Push(routine);
            running.Add(co);
            Advance(co);
            return co;
        }

        // Runs the coroutine until it yields something to wait for, or ends.
        static void Advance(Coroutine co)
        {
            while (!co.finished)
            {
                IEnumerator top = co.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(co);
                    return;
                }
                if (co.finished)
                    return;
                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0)
                    {
                        Finish(co);
                        return;
                    }
                    continue;
                }

                object yielded = top.Current;
                co.waitFrame = Time.frameCount;
                co.waitingFor = yielded;
                switch (yielded)
                {
                    case WaitForSeconds w:
                        co.wait = Coroutine.Wait.Seconds;
                        co.resumeTime = Time.time + w.seconds;
                        return;
                    case WaitForEndOfFrame _:
                        co.wait = Coroutine.Wait.EndOfFrame;
                        return;
                    case WaitForFixedUpdate _:
                        co.wait = Coroutine.Wait.FixedUpdate;
                        return;
                    case Coroutine other:
                        if (other.finished)
                            continue;
                        co.wait = Coroutine.Wait.Routine;
                        return;
                    case AsyncOperation op:
                        if (op.isDone)
                            continue;
                        co.wait = Coroutine.Wait.Operation;
                        return;
                    case IEnumerator nested:
                        co.stack.Push(nested);
                        continue;
                    default:
                        co.wait = Coroutine.Wait.Frame;
                        return;
                }
            }
        }

        static void Finish(Coroutine co)
        {
            co.finished = true;
            running.Remove(co);
            foreach (Coroutine waiter in running.ToArray())
                if (!waiter.finished && waiter.wait == Coroutine.Wait.Routine && waiter.waitingFor == co)
                    Advance(waiter);
        }

        // Resumes the coroutines whose wait ends in this part of the frame.
        internal static void Resume(bool fixedStep, bool endOfFrame)
        {
            foreach (Coroutine co in running.ToArray())
            {
                if (co.finished)
                    continue;
                bool ready;
                switch (co.wait)
                {
                    case Coroutine.Wait.FixedUpdate: ready = fixedStep; break;
                    case Coroutine.Wait.EndOfFrame: ready = endOfFrame; break;
                    case Coroutine.Wait.Frame: ready = !fixedStep && !endOfFrame && Time.frameCount > co.waitFrame; break;
                    case Coroutine.Wait.Seconds: ready = !fixedStep && !endOfFrame && Time.frameCount > co.waitFrame && Time.time >= co.resumeTime; break;
                    case Coroutine.Wait.Operation: ready = !fixedStep && !endOfFrame && ((AsyncOperation)co.waitingFor).isDone; break;
                    default: ready = false; break;
                }
                if (ready)
                    Advance(co);
            }
        }

        public static void Stop(MonoBehaviour owner, Coroutine co)
        {
            if (co != null && co.owner == owner)
                Kill(co);
        }

        public static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in running.ToArray())
                if (co.owner == owner && co.root == routine)
                    Kill(co);
        }

        public static void Stop(MonoBehaviour owner, string methodName)
        {
            foreach (Coroutine co in running.ToArray())
                if (co.owner == owner && co.methodName == methodName)
                    Kill(co);
        }

        public static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine co in running.ToArray())
                if (co.owner == owner)
                    Kill(co);
        }

        static void Kill(Coroutine co)
        {
            co.finished = true;
            running.Remove(co);
        }

        internal static void Clear() { running.Clear(); }
    }
}
