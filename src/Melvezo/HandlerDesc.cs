/*
 * Describes how a message handler is dispatched and keeps per-message-type groups of such
 * handlers. HandlerDesc packs priority, chore scheme, dispatch direction and the once and debug
 * switches into one 32-bit flag word. HandlerGroup<T> keeps one priority-sorted list for handlers
 * registered without a filter and one list per filter object. On Handle it walks the matching
 * filter list and the general list together in priority order until a handler consumes the
 * message. While any Handle call is in progress, Register and Unregister queue their changes, and
 * the outermost Handle applies them once DoHandle returns. HandlerTypeStorage records, for each
 * message type, the delegate types a handler for it may have.
 */
namespace Melvezo
{
    public struct HandlerDesc
    {
        /// <summary>
        /// Bit layout of Flags: bit 31 is Once, bits 28-30 the chore scheme, bit 27 Debug, bits
        /// 24-26 the dispatch direction and bits 0-15 the priority. Bits 16-23 are not assigned.
        /// The scheme and direction fields can each hold values from 0 to 7.
        /// </summary>
        [System.Flags]
        public enum Flag : uint
        {
            Once = 0x80000000,
            ChoreSchemeMask = 0x70000000,
            Debug = 0x08000000,
            DispatchDirectionMask = 0x07000000,
            PriorityMask = 0x0000ffff,
        }

        /// <summary>
        /// Shift counts that move a field down to bit 0. Each must match the lowest set bit of its
        /// mask in Flag.
        /// </summary>
        private const int CHORE_SCHEME_SHIFT = 28;
        private const int DISPATCH_DIRECTION_SHIFT = 24;
        private const int PRIORITY_SHIFT = 0;

        /// <summary>
        /// The whole descriptor. Equality, hashing, ToString and the uint conversion all work on
        /// this single value.
        /// </summary>
        public Flag Flags;

        public int Priority
        {
            get { return GetInt(Flag.PriorityMask, PRIORITY_SHIFT); }
            set
            {
                // Priority goes through Number.Clamp with bounds 0 and 10000 before packing, which
                // keeps it well inside the 16-bit field, whose maximum is 65535.
                value = Number.Clamp(0, value, 10000);
                SetInt(Flag.PriorityMask, value, PRIORITY_SHIFT);
            }
        }

        public ChoreScheme Scheme
        {
            get { return (ChoreScheme)GetInt(Flag.ChoreSchemeMask, CHORE_SCHEME_SHIFT); }
            set { SetInt(Flag.ChoreSchemeMask, (int)value, CHORE_SCHEME_SHIFT); }
        }

        public DispatchDirection Direction
        {
            get { return (DispatchDirection)GetInt(Flag.DispatchDirectionMask, DISPATCH_DIRECTION_SHIFT); }
            set { SetInt(Flag.DispatchDirectionMask, (int)value, DISPATCH_DIRECTION_SHIFT); }
        }

        public bool Once
        {
            get { return GetFlag(Flag.Once); }
            set { SetFlag(Flag.Once, value); }
        }


        public bool Debug
        {
            get { return GetFlag(Flag.Debug); }
            set { SetFlag(Flag.Debug, value); }
        }

        /// <summary>
        /// Both From overloads build the descriptor through the property setters, so the priority
        /// is clamped and every field is masked. Debug stays off. The HandlerPriority overload only
        /// casts the enum to its integer value.
        /// </summary>
        public static HandlerDesc From(HandlerPriority priority,
            ChoreScheme scheme = ChoreScheme.MultipleManaged,
            DispatchDirection dir = DispatchDirection.Both,
            bool once = false)
        {
            var desc = new HandlerDesc
            {
                Priority = (int)priority,
                Scheme = scheme,
                Direction = dir,
                Once = once,
            };

            return desc;
        }

        public static HandlerDesc From(int priority,
            ChoreScheme scheme = ChoreScheme.MultipleManaged,
            DispatchDirection dir = DispatchDirection.Both,
            bool once = false)
        {
            var desc = new HandlerDesc
            {
                Priority = priority,
                Scheme = scheme,
                Direction = dir,
                Once = once,
            };

            return desc;
        }

        /// <summary>
        /// Equivalent to From with priority 3000 and the default scheme and direction. Once and
        /// Debug stay off because the struct starts with Flags at zero.
        /// </summary>
        public static HandlerDesc Default()
        {
            var desc = new HandlerDesc
            {
                Priority = 3000,
                Scheme = ChoreScheme.MultipleManaged,
                Direction = DispatchDirection.Both,
            };

            return desc;
        }

        public bool TraitEquals(HandlerDesc rhs)
        {
            // Masking out Once and Debug gives 0x77FFFFFF. Two descriptors therefore match when
            // priority, scheme, direction and the unassigned bits agree, even if only one of them
            // is a one-shot or debug handler.
            var maskForTrait = (uint)~(Flag.Once | Flag.Debug);
            var result = ((uint)(Flags) ^ (uint)(rhs.Flags)) & maskForTrait;
            return result == 0;
        }

        public override string ToString()
        {
            // Uses the [Flags] enum formatting of the packed word. When a packed field leaves bits
            // that no whole named flag covers, such as priority 3000, the result falls back to the
            // plain number.
            return Flags.ToString();
        }

        public override bool Equals(System.Object rhs)
        {
            if (rhs == null) return false;
            // The exact type check rejects boxed values of any other type before the unboxing
            // cast. Equality then compares the full flag word, including Once and Debug, unlike
            // TraitEquals.
            if (typeof(HandlerDesc) != rhs.GetType()) return false;
            return this == (HandlerDesc)rhs;
        }

        public bool Equals(HandlerDesc rhs)
        {
            return this.Flags == rhs.Flags;
        }

        public override int GetHashCode()
        {
            // Reinterprets the flag word as an int, so descriptors with Once set hash to negative
            // numbers. Equal descriptors always hash alike because both equality and hashing use
            // Flags alone.
            return (int)Flags;
        }

        public static bool operator ==(HandlerDesc lhs, HandlerDesc rhs)
        {
            return lhs.Flags == rhs.Flags;
        }

        public static bool operator !=(HandlerDesc lhs, HandlerDesc rhs)
        {
            return lhs.Flags != rhs.Flags;
        }

        public static explicit operator uint(HandlerDesc lhs)
        {
            return (uint)lhs.Flags;
        }

        private bool GetFlag(Flag flag)
        {
            return (Flags & flag) != 0;
        }

        private void SetFlag(Flag flag, bool on)
        {
            // Sets or clears only the given bits and leaves every other field untouched.
            Flags = (Flag)((uint)(on ? Flags | flag : Flags & ~flag));
        }

        private int GetInt(Flag flag, int shift)
        {
            // Masks the field first, then shifts it down. None of the masks used here includes bit
            // 31, so the masked int stays non-negative. For example, Flags 0x21000BB8 with the
            // scheme mask gives 0x20000000 >> 28 = 2.
            return (int)(Flags & flag) >> shift;
        }

        private void SetInt(Flag flag, int value, int shift)
        {
            // Clears the field, then ORs in the shifted value masked to that field; & binds
            // tighter than |, which gives this order. Oversize values are truncated instead of
            // spilling into neighbouring fields: direction 9 becomes 0x09000000 & 0x07000000 =
            // 0x01000000 and reads back as 1.
            Flags = Flags & ~flag | (Flag)((uint)value << shift) & flag;
        }
    }

    //============================================================================================
    // HandlerGroup
    //============================================================================================
    public class HandlerGroupBase
    {
        // Common Static

        protected static Pool<System.Collections.Generic.List<DispatchHandlerBase>> HandlerListPool
            = new Pool<System.Collections.Generic.List<DispatchHandlerBase>>();

        // inner class
        protected struct Args
        {
            /// <summary>
            /// One deferred list change. Register true means add DHandler under Filter and false
            /// means remove it; a null Filter means the general list.
            /// </summary>
            public bool Register;
            public DispatchHandlerBase DHandler;
            public System.Object Filter;
        }
    }

    /// <summary>
    /// Holds every handler for message type T. generalHandlers and each list in filterToHandlers
    /// stay sorted by ascending Priority, so lower numbers run first, and handlers with equal
    /// priorities keep their registration order.
    /// </summary>
    public class HandlerGroup<T> : HandlerGroupBase, IHandlerGroup
        where T : MessageCore
    {
        // handlers
        private System.Collections.Generic.List<DispatchHandlerBase> generalHandlers
            = new System.Collections.Generic.List<DispatchHandlerBase>();

        /// <summary>
        /// Holds one list per filter object. A list is taken from the shared pool on its first
        /// registration and returned when it empties. Keys are compared with the filter's own
        /// Equals and GetHashCode.
        /// </summary>
        private System.Collections.Generic.Dictionary<System.Object, System.Collections.Generic.List<DispatchHandlerBase>> filterToHandlers
            = new System.Collections.Generic.Dictionary<System.Object, System.Collections.Generic.List<DispatchHandlerBase>>();

        /// <summary>
        /// Counts the Handle calls currently on the stack, including a handler that dispatches to
        /// this group again. While the count is above zero, Register and Unregister defer their
        /// list changes into pendingArgs, so DoHandle's indices do not shift beneath it.
        /// </summary>
        private int handlingCount = 0;
        private System.Collections.Generic.List<HandlerGroupBase.Args> pendingArgs
            = new System.Collections.Generic.List<HandlerGroupBase.Args>();

        // IHandlerGroup Implementation
        public System.Type Type
        {
            get { return typeof(T); }
        }

        public int Count
        {
            // Sums all filter lists plus the general list. Changes still waiting in pendingArgs
            // are not reflected until they are applied.
            get
            {
                var count = 0;
                foreach (var kv in filterToHandlers)
                {
                    count += kv.Value.Count;
                }
                return count + generalHandlers.Count;
            }
        }

        //Common
        public bool Handle(MessageCore msg, DispatchDirection direction)
        {
            // DoHandle catches every exception itself, so the decrement always runs and the depth
            // stays balanced.
            handlingCount++;
            var result = DoHandle(msg, direction);
            handlingCount--;

            // Only the outermost call applies queued changes, and it applies them in the order
            // they were queued.
            if (handlingCount == 0 && pendingArgs.Count > 0)
                ProcessPendingHandler();

            return result;
        }

        public bool Register(object handler, object filter, HandlerDesc desc)
        {
            // DispatchHandlerBase.Create<T> wraps the handler with its descriptor. A null result
            // is treated as a handler whose signature does not fit T.
            var dHandler = DispatchHandlerBase.Create<T>(handler, desc);
            if (dHandler == null)
            {
                UnityEngine.Debug.LogError("HandlerGroup.Register(): Handler Signature Invalid: " + handler);
                return false;
            }

            // During dispatch the new handler is queued and joins its list only after the
            // outermost Handle returns. True is returned in both cases.
            if (handlingCount > 0)
            {
                var args = new HandlerGroupBase.Args()
                {
                    Register = true,
                    DHandler = dHandler,
                    Filter = filter
                };
                pendingArgs.Add(args);
            }
            else
                DoRegister(dHandler, filter);

            return true;
        }

        public bool IsRegistered(object handler, object filter, HandlerDesc desc)
        {
            var handlerInfo = FindHandler(handler, filter, desc);
            return handlerInfo != null;
        }


        public bool IsChoreHandler(object handler, object filter, HandlerDesc desc)
        {
            var dHandler = FindHandler(handler, filter, desc);
            if (dHandler == null)
                return false;

            return dHandler.IsChore;
        }

        public bool Unregister(object handler, object filter, HandlerDesc desc)
        {
            // A null filter searches the general list. A filter with no list means there is
            // nothing to remove.
            var handlerInfoList = generalHandlers;
            if (filter != null)
            {
                handlerInfoList = filterToHandlers.GetOrDefault(filter);
                if (handlerInfoList == null) return false;
            }

            DispatchHandlerBase dHandler = null;
            int matchIndex = -1;
            for (int i = 0; i < handlerInfoList.Count; ++i)
            {
                // Only the first entry matching both handler and descriptor is taken, so a handler
                // registered twice needs two calls to remove.
                if (handlerInfoList[i].Equals(handler, desc))
                {
                    dHandler = handlerInfoList[i];
                    matchIndex = i;
                    break;
                }
            }

            if (dHandler == null)
                return false;

            // During dispatch the handler stays in its list until the outermost Handle applies the
            // queued removal, so it can still receive the message being handled.
            if (handlingCount > 0)
            {
                var args = new HandlerGroupBase.Args()
                {
                    Register = false,
                    DHandler = dHandler,
                    Filter = filter
                };
                pendingArgs.Add(args);
            }
            else
            {
                dHandler.Destroy();
                handlerInfoList.RemoveAt(matchIndex);
                // An emptied filter list is dropped from the map and returned to the pool. The
                // general list is never pooled.
                if (handlerInfoList.Count == 0 && filter != null)
                {
                    filterToHandlers.Remove(filter);
                    Despawn_HandlerInfoList(handlerInfoList);
                }
            }

            return true;
        }

        /// <summary>
        /// Removes the filter's whole list at once and destroys each handler in it. Unlike
        /// Unregister, this is not deferred while handlingCount is above zero.
        /// </summary>
        public bool UnregisterAllByFilter(System.Object filter)
        {
            var handlerInfoList = filterToHandlers.GetOrDefault(filter);
            if (handlerInfoList == null) return false;

            filterToHandlers.Remove(filter);
            for (int i = 0; i < handlerInfoList.Count; ++i)
            {
                handlerInfoList[i].Destroy();
            }
            Despawn_HandlerInfoList(handlerInfoList);

            return true;
        }

        public void Dump()
        {
            // Logs the counts first, then every general handler, then every filtered handler with
            // its filter key, using each handler's own Dump text.
            UnityEngine.Debug.Log("  HandlerGroup.Dump(): GeneralHandler:" + generalHandlers.Count
                + " FilterCount: " + filterToHandlers.Count);

            foreach (var dHandler in generalHandlers)
            {
                UnityEngine.Debug.Log("    General:  " + dHandler.Dump());
            }

            foreach (var kv in filterToHandlers)
            {
                for (int i = 0; i < kv.Value.Count; ++i)
                {
                    var dHandler = kv.Value[i];
                    UnityEngine.Debug.Log("    " + kv.Key + ": " + dHandler.Dump());
                }
            }
        }

        public void Dump(object filter)
        {
            // With a filter, logs only that filter's list, or a not-found line. With null, logs
            // all filter lists. The general list is logged in both cases.
            if (filter != null)
            {
                var handlerInfoList = filterToHandlers.GetOrDefault(filter);
                if (handlerInfoList != null)
                {
                    UnityEngine.Debug.Log("HandlerGroup.Dump(): Filter: " + filter + " FilterHandler: " + handlerInfoList.Count);
                    for (int i = 0; i < handlerInfoList.Count; ++i)
                    {
                        UnityEngine.Debug.Log("  " + handlerInfoList[i].Dump());
                    }
                }
                else
                {
                    UnityEngine.Debug.Log("HandlerGroup.Dump(): No such Filter: " + filter);
                }
            }
            else
            {
                UnityEngine.Debug.Log("HandlerGroup.Dump(): FilterCount: " + filterToHandlers.Count);
                foreach (var kv in filterToHandlers)
                {
                    for (int i = 0; i < kv.Value.Count; ++i)
                    {
                        var dHandler = kv.Value[i];
                        UnityEngine.Debug.Log("  " + kv.Key + ": " + dHandler.Dump());
                    }
                }
            }

            UnityEngine.Debug.Log("HandlerGroup.Dump(): GeneralHandler:" + generalHandlers.Count);
            for (int i = 0; i < generalHandlers.Count; ++i)
            {
                var dHandler = generalHandlers[i];
                UnityEngine.Debug.Log("  General:  " + dHandler.Dump());
            }
        }

        private System.Collections.Generic.List<DispatchHandlerBase> Spawn_HandlerInfoList()
        {
            return HandlerGroupBase.HandlerListPool.Spawn();
        }

        /// <summary>
        /// The list is cleared before it goes back to the static pool. That pool is shared by every
        /// HandlerGroup&lt;T&gt;, so a list taken later holds no handlers from another group.
        /// </summary>
        private void Despawn_HandlerInfoList(System.Collections.Generic.List<DispatchHandlerBase> handlerInfoList)
        {
            handlerInfoList.Clear();
            HandlerGroupBase.HandlerListPool.Desapwn(handlerInfoList);
        }

        private DispatchHandlerBase FindHandler(object handler, object filter, HandlerDesc desc)
        {
            // Looks in the same list that Unregister would use. Returns the first entry whose
            // Equals(handler, desc) is true, or null when the filter has no list or nothing
            // matches.
            var handlerInfoList = generalHandlers;
            if (filter != null)
            {
                handlerInfoList = filterToHandlers.GetOrDefault(filter);
                if (handlerInfoList == null)
                    return null;
            }

            for (int i = 0; i < handlerInfoList.Count; ++i)
            {
                if (handlerInfoList[i].Equals(handler, desc))
                    return handlerInfoList[i];
            }

            return null;
        }


        private void ProcessPendingHandler()
        {
            // Replays the queued changes in the order they arrived, then empties the queue.
            for (int i = 0; i < pendingArgs.Count; ++i)
            {
                var args = pendingArgs[i];
                if (args.Register)
                {
                    DoRegister(args.DHandler, args.Filter);
                }
                else
                {
                    DoUnregister(args.DHandler, args.Filter);
                }
            }
            pendingArgs.Clear();
        }

        private bool DoHandle(MessageCore msg, DispatchDirection direction)
        {
            // Set when any handler's direction matches, even if none of them consumes the message.
            bool isHandled = false;
            try
            {
                // Filter handlers are looked up only when the message carries a filter; otherwise
                // only the general list runs.
                var filterHandlers = (msg.Filter != null) ?
                    filterToHandlers.GetOrDefault(msg.Filter) : null;
                var generalHandlers = this.generalHandlers;

                int fi = 0;
                int gi = 0;
                if (filterHandlers != null)
                {
                    // Works like a merge step over the two sorted lists, and on equal priority the
                    // filter handler runs first. With filter priorities [1000, 3000] and general
                    // priorities [2000, 3000], the order is f1000, g2000, f3000, g3000.
                    while (fi < filterHandlers.Count && gi < generalHandlers.Count)
                    {
                        var useFilterHandler = filterHandlers[fi].Desc.Priority <= generalHandlers[gi].Desc.Priority;
                        if (useFilterHandler)
                        {
                            // A handler runs only if its Direction shares at least one bit with
                            // the requested direction.
                            if ((filterHandlers[fi].Desc.Direction & direction) != 0)
                            {
                                isHandled = true;
                                var dHandler = filterHandlers[fi];
                                if (dHandler.Desc.Once)
                                {
                                    // A one-shot handler is removed before it is called, and this
                                    // removal is immediate even during dispatch. Stepping the
                                    // index back makes the following increment land on the entry
                                    // that slid into its place.
                                    filterHandlers.RemoveAt(fi--);
                                }

                                // A true return consumes the message and stops every remaining
                                // handler.
                                if (dHandler.Handle(msg)) return true;
                            }
                            fi++;
                        }
                        else
                        {
                            if ((generalHandlers[gi].Desc.Direction & direction) != 0)
                            {
                                isHandled = true;
                                var dHandler = generalHandlers[gi];
                                if (dHandler.Desc.Once)
                                {
                                    generalHandlers.RemoveAt(gi--);
                                }

                                if (dHandler.Handle(msg)) return true;
                            }
                            gi++;
                        }
                    }
                }

                // After the merge, at most one list still has entries. It is the filter list if fi
                // has not reached its end; otherwise it is the general list from gi, which is 0
                // when there were no filter handlers.
                var lastHandlerList = (filterHandlers != null && fi < filterHandlers.Count) ? filterHandlers : generalHandlers;
                var start = (lastHandlerList == filterHandlers) ? fi : gi;
                for (int i = start; i < lastHandlerList.Count; ++i)
                {
                    if ((lastHandlerList[i].Desc.Direction & direction) != 0)
                    {
                        isHandled = true;
                        var dHandler = lastHandlerList[i];
                        if (dHandler.Desc.Once)
                        {
                            lastHandlerList.RemoveAt(i--);
                        }

                        if (dHandler.Handle(msg)) return true;
                    }
                }
            }
            catch (System.Exception e)
            {
                // An exception from any handler is logged and reported as handled, and the
                // handlers after it do not run for this message.
                UnityEngine.Debug.LogException(e);
                return true;
            }

            return isHandled;
        }

        private void DoRegister(DispatchHandlerBase dHandler, object filter)
        {
            var handlerInfoList = generalHandlers;
            if (filter != null)
            {
                handlerInfoList = filterToHandlers.GetOrDefault(filter);
                if (handlerInfoList == null)
                {
                    // For the first handler under a filter, a list is taken from the shared pool
                    // and added to the map.
                    handlerInfoList = Spawn_HandlerInfoList();
                    filterToHandlers.Add(filter, handlerInfoList);
                }
            }

            bool inserted = false;
            // Scans from the end for the last entry whose priority is not above the new one, then
            // inserts after it. Inserting 3000 into [1000, 3000, 5000] stops at index 1 and places
            // the new handler at index 2, after the existing 3000.
            for (int i = handlerInfoList.Count - 1; 0 <= i; --i)
            {
                var item = handlerInfoList[i];
                if (item.Desc.Priority <= dHandler.Desc.Priority)
                {
                    handlerInfoList.Insert(i + 1, dHandler);
                    inserted = true;
                    break;
                }
            }
            // No entry has a lower or equal priority, so the handler goes to the front.
            if (!inserted)
                handlerInfoList.Insert(0, dHandler);
        }

        private void DoUnregister(DispatchHandlerBase dHandler, object filter)
        {
            var handlerInfoList = generalHandlers;
            if (filter != null)
            {
                handlerInfoList = filterToHandlers.GetOrDefault(filter);
                // If the filter's list is already gone, nothing is destroyed or removed.
                if (handlerInfoList == null) return;
            }
            dHandler.Destroy();
            // Removes by reference, the same instance that Unregister queued.
            handlerInfoList.Remove(dHandler);
            if (handlerInfoList.Count == 0 && filter != null)
            {
                filterToHandlers.Remove(filter);
                Despawn_HandlerInfoList(handlerInfoList);
            }
        }
    }

    //============================================================================================
    // TypeStorage
    //============================================================================================
    public class HandlerTypeStorage
    {
        public static void Prepare<T>()
        {
            // Records the three delegate shapes a handler for T may take: an Action, a Func
            // returning bool, and a Func returning an IEnumerator. Calling Prepare again for the
            // same T overwrites the earlier entries.
            handlerMap[typeof(T)] = typeof(System.Action<T>);
            chainHandlerMap[typeof(T)] = typeof(System.Func<T, bool>);
            choreHandlerMap[typeof(T)] = typeof(System.Func<T, System.Collections.IEnumerator>);
        }

        public static System.Type GetHandlerType(System.Type messageType)
        {
            return handlerMap.GetOrDefault(messageType);
        }

        public static System.Type GetChainHandlerType(System.Type messageType)
        {
            return chainHandlerMap.GetOrDefault(messageType);
        }

        public static System.Type GetChoreHandlerType(System.Type messageType)
        {
            return choreHandlerMap.GetOrDefault(messageType);
        }

        /// <summary>
        /// Static maps shared by every caller and keyed by message type. Only Prepare fills them.
        /// </summary>
        private static System.Collections.Generic.Dictionary<System.Type, System.Type> handlerMap
            = new System.Collections.Generic.Dictionary<System.Type, System.Type>();

        private static System.Collections.Generic.Dictionary<System.Type, System.Type> chainHandlerMap
            = new System.Collections.Generic.Dictionary<System.Type, System.Type>();

        private static System.Collections.Generic.Dictionary<System.Type, System.Type> choreHandlerMap
            = new System.Collections.Generic.Dictionary<System.Type, System.Type>();
    }
}
