/*
 * Declares the attributes that mark handler methods and message fields for request and reply
 * dispatch. ReplyHandlerAttribute and RequestHandlerAttribute differ only in the DispatchDirection
 * they pass to HandlerAttribute. Their overloads fill any omitted argument with a null filter,
 * priority 3000, ChoreScheme.MultipleManaged and debug off. Each field attribute stores a single
 * RequestDirection, and the subclass chosen fixes which one.
 */
namespace Melvezo
{
    //==============================================================================
    // Reply Handler
    //==============================================================================
    [System.AttributeUsage(System.AttributeTargets.Method)]
    public class ReplyHandlerAttribute : HandlerAttribute 
    {
        /// <summary>
        /// The default priority 3000 equals the one HandlerDesc.Default uses, so an attributed
        /// handler with no priority ranks the same as a default descriptor.
        /// </summary>
        public ReplyHandlerAttribute() :
            base(null, DispatchDirection.Reply, 3000, ChoreScheme.MultipleManaged, false) { }

        public ReplyHandlerAttribute(System.Object filter) :
            base(filter, DispatchDirection.Reply, 3000, ChoreScheme.MultipleManaged, false) { }

        /// <summary>
        /// The HandlerPriority overloads cast the enum to its integer value. The int overloads pass
        /// the number through unchanged.
        /// </summary>
        public ReplyHandlerAttribute(HandlerPriority priority) :
            base(null, DispatchDirection.Reply, (int)priority, ChoreScheme.MultipleManaged, false) { }

        public ReplyHandlerAttribute(int priority) :
            base(null, DispatchDirection.Reply, priority, ChoreScheme.MultipleManaged, false) { }

        public ReplyHandlerAttribute(ChoreScheme scheme) :
            base(null, DispatchDirection.Reply, 3000, scheme, false) { }

        public ReplyHandlerAttribute(System.Object filter, HandlerPriority priority) :
            base(filter, DispatchDirection.Reply, (int)priority, ChoreScheme.MultipleManaged, false) { }

        public ReplyHandlerAttribute(System.Object filter, int priority) :
            base(filter, DispatchDirection.Reply, priority, ChoreScheme.MultipleManaged, false) { }

        public ReplyHandlerAttribute(System.Object filter, ChoreScheme scheme) :
            base(filter, DispatchDirection.Reply, 3000, scheme, false) { }

        public ReplyHandlerAttribute(HandlerPriority priority, ChoreScheme scheme) :
            base(null, DispatchDirection.Reply, (int)priority, scheme, false) { }

        public ReplyHandlerAttribute(int priority, ChoreScheme scheme) :
            base(null, DispatchDirection.Reply, (int)priority, scheme, false) { }

        public ReplyHandlerAttribute(System.Object filter, HandlerPriority priority, ChoreScheme scheme) :
            base(filter, DispatchDirection.Reply, (int)priority, scheme, false) { }

        public ReplyHandlerAttribute(System.Object filter, int priority, ChoreScheme scheme) :
            base(filter, DispatchDirection.Reply, (int)priority, scheme, false) { }

        /// <summary>
        /// This is the only Reply overload that can turn debug on, and it needs every other
        /// argument given explicitly.
        /// </summary>
        public ReplyHandlerAttribute(System.Object filter, int priority, ChoreScheme scheme, bool debug) :
            base(filter, DispatchDirection.Reply, (int)priority, scheme, debug) { }
    }

    /// <summary>
    /// Marks a field with the direction it belongs to. For example, SuccessRequestBase.Success
    /// carries [Reply] and ChannelRequestBase.Flag carries [RequestReply].
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Field)]
    public class RequestDirectionAttribute : System.Attribute
    {
        public RequestDirection Direction;
        public RequestDirectionAttribute(RequestDirection direction)
        {
            Direction = direction;
        }
    }

    [System.AttributeUsage(System.AttributeTargets.Field)]
    public class RequestAttribute : RequestDirectionAttribute
    {
        public RequestAttribute() : base(RequestDirection.Request) { }
    }

    [System.AttributeUsage(System.AttributeTargets.Field)]
    public class ReplyAttribute : RequestDirectionAttribute
    {
        public ReplyAttribute() : base(RequestDirection.Reply) { }
    }

    [System.AttributeUsage(System.AttributeTargets.Field)]
    public class RequestReplyAttribute : RequestDirectionAttribute
    {
        /// <summary>
        /// Stores RequestDirection.Both. It is the attribute placed on ChannelRequestBase.Flag.
        /// </summary>
        public RequestReplyAttribute() : base(RequestDirection.Both) { }
    }

    [System.AttributeUsage(System.AttributeTargets.Field)]
    public class QueryReplyAttribute : RequestDirectionAttribute
    {
        /// <summary>
        /// Stores the same Reply direction as ReplyAttribute; only the attribute type differs.
        /// </summary>
        public QueryReplyAttribute() : base(RequestDirection.Reply) { }
    }

    //==============================================================================
    // Request Handler
    //==============================================================================
    [System.AttributeUsage(System.AttributeTargets.Method)]
    public class RequestHandlerAttribute : HandlerAttribute
    {
        /// <summary>
        /// Takes the same defaults as ReplyHandlerAttribute, with DispatchDirection.Request in
        /// place of Reply.
        /// </summary>
        public RequestHandlerAttribute() :
                base(null, DispatchDirection.Request, 3000, ChoreScheme.MultipleManaged, false) { }

        public RequestHandlerAttribute(System.Object filter) :
            base(filter, DispatchDirection.Request, 3000, ChoreScheme.MultipleManaged, false) { }

        public RequestHandlerAttribute(HandlerPriority priority) :
            base(null, DispatchDirection.Request, (int)priority, ChoreScheme.MultipleManaged, false) { }

        public RequestHandlerAttribute(System.Object filter, HandlerPriority priority) :
            base(filter, DispatchDirection.Request, (int)priority, ChoreScheme.MultipleManaged, false) { }

        public RequestHandlerAttribute(int priority) :
            base(null, DispatchDirection.Request, priority, ChoreScheme.MultipleManaged, false) { }

        public RequestHandlerAttribute(System.Object filter, int priority) :
            base(filter, DispatchDirection.Request, priority, ChoreScheme.MultipleManaged, false) { }

        public RequestHandlerAttribute(ChoreScheme scheme) :
            base(null, DispatchDirection.Request, 3000, scheme, false) { }

        public RequestHandlerAttribute(System.Object filter, ChoreScheme scheme) :
            base(filter, DispatchDirection.Request, 3000, scheme, false) { }

        public RequestHandlerAttribute(HandlerPriority priority, ChoreScheme scheme) :
            base(null, DispatchDirection.Request, (int)priority, scheme, false) { }

        public RequestHandlerAttribute(System.Object filter, HandlerPriority priority, ChoreScheme scheme) :
            base(filter, DispatchDirection.Request, (int)priority, scheme, false) { }

        public RequestHandlerAttribute(int priority, ChoreScheme scheme) :
            base(null, DispatchDirection.Request, priority, scheme, false) { }

        public RequestHandlerAttribute(System.Object filter, int priority, ChoreScheme scheme) :
            base(filter, DispatchDirection.Request, priority, scheme, false) { }

        /// <summary>
        /// Like its Reply counterpart, this is the only overload that accepts debug.
        /// </summary>
        public RequestHandlerAttribute(System.Object filter, int priority, ChoreScheme scheme, bool debug) :
            base(filter, DispatchDirection.Request, priority, scheme, debug) { }

    }

}
