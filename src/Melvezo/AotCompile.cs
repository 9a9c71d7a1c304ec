/*
 * Makes code reference specific closed generic types and generic method instantiations over
 * message types, using placeholder arguments and discarding every result. UsingMessage<T> names
 * the delegate and handler-group types built on one message type. UsingFsmMessage<T> passes a type
 * to FSM.Prepare. PrepareFsmMessages repeats one fixed set of dictionary helper calls for four FSM
 * message types, then prepares each of them through FSM.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using DG.Tweening;
using DG.Tweening.Core;
using UnityEngine;


// https://support.unity.com/hc/en-us/articles/204837926-Error-Detected-AOT-code-generation-error-MakeInflatedMethod

namespace Melvezo
{
    public class AotCompile
    {
        /// <summary>
        /// Reify only returns typeof(T), so each line just names a closed type over T: the Action,
        /// the bool-returning Func, the IEnumerator-returning Func and the HandlerGroup for this
        /// message type.
        /// </summary>
        public static void UsingMessage<T>() where T : MessageCore
        {
            Reify<Action<T>>();
            Reify<Func<T, bool> >();
            Reify<Func<T, IEnumerator> >();
            Reify<HandlerGroup<T> >();
        }

        public static void UsingFsmMessage<T>() where T : class
        {
            FSM.Prepare<T>();
        }

        // FSM messages
        public static void PrepareFsmMessages()
        {
            // Logged on every call, so the log shows whether this method actually ran.
            Debug.LogWarning("AotCompile.PrepareFsmMessages(): calling verified.");

            {
                // BeginState
                Dictionary<int, Action<BeginState>> callbacks = new Dictionary<int, Action<BeginState>>();
                // Each helper is called once on a fresh empty dictionary with key 0 and null or
                // default values; results are ignored and the dictionary is dropped when the block
                // ends.
                callbacks.GetOrDefault(0);
                callbacks.GetOrDefault(0, default(Action<BeginState>));
                callbacks.TryAdd(0, null);
                callbacks.AddOrUpdate(0, null);
                callbacks.Rename(1, 2);
                callbacks.Dump();
                callbacks.DumpString();
            }
            {
                // Updating
                Dictionary<int, Action<Updating>> callbacks = new Dictionary<int, Action<Updating>>();
                callbacks.GetOrDefault(0);
                callbacks.GetOrDefault(0, default(Action<Updating>));
                callbacks.TryAdd(0, null);
                callbacks.AddOrUpdate(0, null);
                callbacks.Rename(1, 2);
                callbacks.Dump();
                callbacks.DumpString();
            }
            {
                // EndState
                Dictionary<int, Action<EndState>> callbacks = new Dictionary<int, Action<EndState>>();
                callbacks.GetOrDefault(0);
                callbacks.GetOrDefault(0, default(Action<EndState>));
                callbacks.TryAdd(0, null);
                callbacks.AddOrUpdate(0, null);
                callbacks.Rename(1, 2);
                callbacks.Dump();
                callbacks.DumpString();
            }
            {
                // Initializing
                Dictionary<int, Action<Initializing>> callbacks = new Dictionary<int, Action<Initializing>>();
                callbacks.GetOrDefault(0);
                callbacks.GetOrDefault(0, default(Action<Initializing>));
                callbacks.TryAdd(0, null);
                callbacks.AddOrUpdate(0, null);
                callbacks.Rename(1, 2);
                callbacks.Dump();
                callbacks.DumpString();
            }

            FSM.Prepare<BeginState>();
            FSM.Prepare<Updating>();
            FSM.Prepare<EndState>();
            FSM.Prepare<Initializing>();
        }

        /// <summary>
        /// Has no side effect; callers use it only to mention T in a closed generic type.
        /// </summary>
        public static Type Reify<T>()
        {
            return typeof(T);
        }

        private static void ReifyFSMMessage<T>()
        {
            // Same call sequence as the blocks in PrepareFsmMessages, but over any T, followed by
            // Clear.
            Dictionary<int, Action<T>> callbacks = new Dictionary<int, Action<T>>();
            callbacks.GetOrDefault(0);
            callbacks.GetOrDefault(0, default(Action<T>));
            callbacks.TryAdd(0, null);
            callbacks.AddOrUpdate(0, null);
            callbacks.Rename(1, 2);
            callbacks.Dump();
            callbacks.DumpString();
            callbacks.Clear();
        }
    }

}
