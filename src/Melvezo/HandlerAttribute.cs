/*
 * Marks a method as a message handler for the Dispatcher scan, carrying its filter and a
 * HandlerDesc with direction, priority, scheme and a debug flag. All public constructors funnel
 * into the protected one, supplying default priority 3000, MultipleManaged scheme, Both direction
 * and debug off for whatever is not given.
 */
using System;
using JetBrains.Annotations;

namespace Melvezo
{
    /// <summary>
    /// MeansImplicitUse tells JetBrains tooling that marked methods are used, since they are only
    /// called through reflection.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    [MeansImplicitUse(ImplicitUseKindFlags.Access)]
    public class HandlerAttribute : Attribute
    {
        /// <summary>
        /// Filter.This and Filter.Override are compared with Equals here; RegisterMethods later
        /// replaces them with the object or class type and with the caller's override filter.
        /// </summary>
        protected HandlerAttribute(object filter, DispatchDirection direction, int priority, ChoreScheme scheme, bool debug)
        {
            Filter = filter;
            HasThisFilter = (filter != null && filter.Equals(Melvezo.Filter.This));
            HasOverrideFilter = (filter != null && filter.Equals(Melvezo.Filter.Override));
            Desc.Direction = direction;
            Desc.Priority = priority;
            Desc.Scheme = scheme;
            Desc.Debug = debug;
        }
        
        /// <summary>
        /// Every public constructor passes DispatchDirection.Both, so a Request or Reply handler
        /// can only come through the protected constructor, e.g. from a derived attribute.
        /// </summary>
        public HandlerAttribute() : this(null, DispatchDirection.Both, 3000, ChoreScheme.MultipleManaged, false)
        {
        }

        public HandlerAttribute(object filter) : this(filter, DispatchDirection.Both, 3000, ChoreScheme.MultipleManaged, false)
        {
        }

        public HandlerAttribute(HandlerPriority priority) : this(null, DispatchDirection.Both, (int)priority, ChoreScheme.MultipleManaged, false)
        {
        }

        public HandlerAttribute(int priority) : this(null, DispatchDirection.Both, priority, ChoreScheme.MultipleManaged, false)
        {
        }

        public HandlerAttribute(ChoreScheme scheme) : this(null, DispatchDirection.Both, 3000, scheme, false)
        {
        }

        public HandlerAttribute(object filter, HandlerPriority priority) : this(filter, DispatchDirection.Both, (int) priority, ChoreScheme.MultipleManaged, false)
        {
        }

        public HandlerAttribute(object filter, int priority) : this(filter, DispatchDirection.Both, priority, ChoreScheme.MultipleManaged, false)
        {
        }

        public HandlerAttribute(object filter, ChoreScheme scheme) : this(filter, DispatchDirection.Both, 3000, scheme, false)
        {
        }


        public HandlerAttribute(HandlerPriority priority, ChoreScheme scheme) : this(null, DispatchDirection.Both, (int)priority, scheme, false)
        {
        }

        public HandlerAttribute(int priority, ChoreScheme scheme) : this(null, DispatchDirection.Both, priority, scheme, false)
        {
        }

        public HandlerAttribute(object filter, HandlerPriority priority, ChoreScheme scheme) : this(filter, DispatchDirection.Both, (int) priority, scheme, false)
        {
        }

        public HandlerAttribute(object filter, int priority, ChoreScheme scheme) : this(filter, DispatchDirection.Both, priority, scheme, false)
        {
        }

        public HandlerAttribute(object filter, int priority, ChoreScheme scheme, bool debug)
            : this(filter, DispatchDirection.Both, priority, scheme, debug)
        {
        }


        public bool HasThisFilter;
        public bool HasOverrideFilter;
        public object Filter { get; private set; }
        public HandlerDesc Desc;
    }
}
