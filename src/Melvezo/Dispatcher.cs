/*
 * Routes messages to handler groups kept per message type, and builds those handlers either from
 * delegates passed in or by scanning a class's methods that carry HandlerAttribute. A dispatch
 * looks up the group for the message's exact runtime type and hands it the message, a filter and a
 * direction. Request and Reply share one group: a reply handler is registered with the request (or
 * its ReplyAs object) as filter, and Reply dispatches with that same filter. Reflection results
 * are cached per class in classInfoes, and group factories in handlerCreators; Cleanup empties
 * every cache along with the live groups.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using Object = System.Object;

namespace Melvezo
{
    public class Dispatcher
    {
        /// <summary>
        /// One handler method found on a class: its reflected method, the message type taken from
        /// its single parameter, and the attribute that marked it.
        /// </summary>
        private class HandlerInfo
        {
            public MethodInfo MethodInfo;
            public Type MessageType;
            public HandlerAttribute Attribute;
        }

        /// <summary>
        /// Cached scan of one class: every handler method found from the class itself up through
        /// its base classes, derived ones first.
        /// </summary>
        private class ClassInfo
        {
            public Type Type;
            public List<HandlerInfo> Handlers = new List<HandlerInfo>();
        }

        #region Public Members

        public Dispatcher()
        {
        }

        public void Initialize()
        {
        }

        /// <summary>
        /// Also drops factories installed by Prepare, so Prepare must run again after Cleanup if
        /// the reflection-free group creation is wanted.
        /// </summary>
        public void Cleanup()
        {
            handlerCreators.Clear();
            typeToHandlers.Clear();
            classInfoes.Clear();
        }

        /// <summary>
        /// Returns false when no group exists for the message's exact runtime type; otherwise
        /// whatever the group's Handle reports.
        /// </summary>
        public bool Dispatch(MessageBase msg, Object filter = null)
        {
            return DoDispatch(msg, filter, DispatchDirection.Both);
        }

        /// <summary>
        /// Returns query.Success rather than the dispatch result, so the answer depends on a
        /// handler setting Success.
        /// </summary>
        public bool Query(QueryBase query, Object filter = null)
        {
            // Reset first so a value left over from an earlier use of the same query object cannot
            // read as success.
            query.Success = false;
            DoDispatch(query, filter, DispatchDirection.Both);
            return query.Success;
        }

        /// <summary>
        /// The reply handler is registered with the request object itself as its filter, in the
        /// Reply direction and marked once; Reply later dispatches with that same request as
        /// filter.
        /// </summary>
        public bool Request<T>(T req, Action<T> replyHandler, Object filter = null)
            where T : RequestBase
        {
            if (replyHandler != null)
            {
                // Registered before dispatching, so that a Reply raised while the request is still
                // being dispatched can already reach this handler.
                RegisterHandler<T>(replyHandler, req, HandlerPriority.Default, DispatchDirection.Reply, true);
            }

            bool ret = DoDispatch(req, filter, DispatchDirection.Request);
            // When no handler accepted the request, no reply is expected, so the reply handler
            // registered above is removed again.
            if (!ret && replyHandler != null)
            {
                UnregisterHandler<T>(replyHandler, req);
            }

            return ret;
        }

        /// <summary>
        /// Same flow as Request&lt;T&gt;, but the reply handler is an untyped delegate registered
        /// under the request's runtime type.
        /// </summary>
        public bool RequestWithHandler(RequestBase req, Object replyHandler, Object filter = null)
        {
            Type reqType = req.GetType();
            if (replyHandler != null)
            {
                //Request Message Type에 ReplyHandler를 직접 등록.
                Register(reqType, replyHandler, req, HandlerDesc.From(HandlerPriority.Default, ChoreScheme.MultipleManaged,
                    DispatchDirection.Reply, true));
            }

            //일단 Reply를 고려하지 않고 Request로 보냄
            bool ret = DoDispatch(req, filter, DispatchDirection.Request);
            if (!ret && replyHandler != null)
            {
                //실패한 경우 ReplyHandler를 제거
                Unregister(reqType, replyHandler, req, HandlerPriority.Default, ChoreScheme.MultipleManaged, DispatchDirection.Reply);
            }

            return ret;
        }

        /// <summary>
        /// Registers no reply handler; the reply is routed to whatever was registered with replyAs
        /// as its filter.
        /// </summary>
        public bool Request(RequestBase req, Object replyAs, Object filter = null)
        {
            req.ReplyAs = replyAs; //Filter로 등록된 Handler를 찾아와서 Replay를 처리하기 위함.
            return DoDispatch(req, filter, DispatchDirection.Request);
        }

        public bool Reply(RequestBase req)
        {
            //누가 Request한건지 ReplyAs가 없으면, req의 주인(?)에게,
            //ReplyAs가 있으면 해당 Asset에게 돌아감.
            Object filter = req.ReplyAs ?? req;
            // Uses the Reply direction so that only handlers registered for replies (or Both) on
            // the matching filter should react.
            return DoDispatch(req, filter, DispatchDirection.Reply);
        }

        /// <summary>
        /// Removes the given reply handler using the same filter choice as Reply, so it matches
        /// what was registered for this request.
        /// </summary>
        public bool CancelReplyHandler<T>(T req, Action<T> replyHandler)
            where T : RequestBase
        {
            Object filter = req.ReplyAs ?? req;
            return UnregisterHandler<T>(replyHandler, filter, direction: DispatchDirection.Both);
        }

        public bool CancelReplyHandler<T>(T req)
            where T : RequestBase
        {
            Object filter = req.ReplyAs ?? req;
            // Looks up the group by the static type T, not the request's runtime type; for a
            // subclass instance passed as a base T this finds the base type's group.
            IHandlerGroup group = typeToHandlers.GetOrDefault(typeof (T));
            if (group != null)
            {
                // Removes every handler in that group registered with this filter, whatever
                // delegate it is.
                return group.UnregisterAllByFilter(filter);
            }

            return false;
        }


        /// <summary>
        /// Typed overloads below all funnel into DoRegister, differing only in which delegate shape
        /// they accept and how the HandlerDesc is built.
        /// </summary>
        public bool Register(Type type, Object handler, Object filter, HandlerPriority priority = HandlerPriority.Default,
            ChoreScheme scheme = ChoreScheme.MultipleManaged, DispatchDirection direction = DispatchDirection.Both, bool once = false)
        {
            return DoRegister(type, handler, filter, HandlerDesc.From(priority, scheme, direction, once));
        }

        public bool Register(Type type, Object handler, Object filter, HandlerDesc desc)
        {
            return DoRegister(type, handler, filter, desc);
        }

        /// <summary>
        /// Action&lt;T&gt; handlers are plain handlers; Func&lt;T, bool&gt; below are chain
        /// handlers and Func&lt;T, IEnumerator&gt; are chore handlers, matching the return types
        /// CreateHandler recognises.
        /// </summary>
        public bool RegisterHandler<T>(Action<T> handler, Object filter = null, HandlerPriority priority = HandlerPriority.Default,
            DispatchDirection direction = DispatchDirection.Both, bool once = false)
        {
            return DoRegister(typeof (T), handler, filter, HandlerDesc.From(priority, ChoreScheme.MultipleManaged, direction, once));
        }

        public bool RegisterHandler<T>(Action<T> handler, Object filter, HandlerDesc desc)
        {
            return DoRegister(typeof (T), handler, filter, desc);
        }

        public bool RegisterChainHandler<T>(Func<T, bool> handler, Object filter = null,
            HandlerPriority priority = HandlerPriority.Default, DispatchDirection direction = DispatchDirection.Both,
            bool once = false)
        {
            return DoRegister(typeof (T), handler, filter,
                HandlerDesc.From(priority, ChoreScheme.MultipleManaged, direction, once));
        }

        public bool RegisterChainHandler<T>(Func<T, bool> handler, Object filter, HandlerDesc desc)
        {
            return DoRegister(typeof (T), handler, filter, desc);
        }

        public bool RegisterChoreHandler<T>(Func<T, IEnumerator> handler, Object filter = null,
            HandlerPriority priority = HandlerPriority.Default, ChoreScheme scheme = ChoreScheme.MultipleManaged, DispatchDirection direction = DispatchDirection.Both,
            bool once = false)
        {
            return DoRegister(typeof (T), handler, filter, HandlerDesc.From(priority, scheme, direction, once));
        }

        public bool RegisterChoreHandler<T>(Func<T, IEnumerator> handler, Object filter, HandlerDesc desc)
        {
            return DoRegister(typeof (T), handler, filter, desc);
        }

        /// <summary>
        /// Binds methodInfo to obj through CreateHandler; priority is a raw int here, with 3000 as
        /// the default.
        /// </summary>
        public bool Register(Object obj, MethodInfo methodInfo, Object filter,
            int priority = 3000, ChoreScheme scheme = ChoreScheme.MultipleManaged, DispatchDirection direction = DispatchDirection.Both,
            bool once = false)
        {
            return DoRegister(obj.GetType(), CreateHandler(obj, methodInfo), filter,
                HandlerDesc.From(priority, scheme, direction, once));
        }

        /// <summary>
        /// Instance form: only non-static handler methods of obj's type are registered, bound to
        /// obj.
        /// </summary>
        public void RegisterMethods(Object obj, Object overrideFilter = null)
        {
            RegisterMethods(obj, obj.GetType(), overrideFilter);
        }

        /// <summary>
        /// Static form: a null object makes the scan register only static handler methods of T.
        /// </summary>
        public void RegisterMethods<T>(Object overrideFilter = null)
        {
            RegisterMethods(null, typeof (T), overrideFilter);
        }

        public void RegisterMethods(Type type, Object overrideFilter = null)
        {
            RegisterMethods(null, type, overrideFilter);
        }

        //*********************Unregister용*************************
        public bool Unregister(Type type, Object handler, Object filter,
            HandlerPriority priority = HandlerPriority.Default,
            ChoreScheme scheme = ChoreScheme.MultipleManaged, DispatchDirection direction = DispatchDirection.Both)
        {
            return DoUnregister(type, handler, filter, HandlerDesc.From(priority, scheme, direction, false));
        }

        public bool Unregister(Type type, Object handler, Object filter, HandlerDesc desc)
        {
            return DoUnregister(type, handler, filter, desc);
        }

        public bool UnregisterHandler<T>(Action<T> handler, Object filter = null,
            HandlerPriority priority = HandlerPriority.Default,
            DispatchDirection direction = DispatchDirection.Both)
        {
            return DoUnregister(typeof (T), handler, filter, HandlerDesc.From(priority, ChoreScheme.MultipleManaged, direction, false));
        }

        public bool UnregisterHandler<T>(Action<T> handler, Object filter, HandlerDesc desc)
        {
            return DoUnregister(typeof (T), handler, filter, desc);
        }

        public bool UnregisterChainHandler<T>(Func<T, bool> handler, Object filter = null,
            HandlerPriority priority = HandlerPriority.Default,
            DispatchDirection direction = DispatchDirection.Both)
        {
            return DoUnregister(typeof (T), handler, filter,
                HandlerDesc.From(priority, ChoreScheme.MultipleManaged, direction, false));
        }

        public bool UnregisterChainHandler<T>(Func<T, bool> handler, Object filter, HandlerDesc desc)
        {
            return DoUnregister(typeof (T), handler, filter, desc);
        }

        public bool UnregisterChoreHandler<T>(Func<T, IEnumerator> handler, Object filter = null,
            HandlerPriority priority = HandlerPriority.Default, ChoreScheme scheme = ChoreScheme.MultipleManaged, DispatchDirection direction = DispatchDirection.Both)
        {
            return DoUnregister(typeof (T), handler, filter, HandlerDesc.From(priority, scheme, direction, false));
        }

        public bool UnregisterChoreHandler<T>(Func<T, IEnumerator> handler, Object filter, HandlerDesc desc)
        {
            return DoUnregister(typeof (T), handler, filter, desc);
        }

        public bool Unregister(Object obj, MethodInfo methodInfo, Object filter,
            int priority = 3000, ChoreScheme scheme = ChoreScheme.MultipleManaged,
            DispatchDirection direction = DispatchDirection.Both)
        {
            return DoUnregister(obj.GetType(), CreateHandler(obj, methodInfo), filter,
                HandlerDesc.From(priority, scheme, direction, false));
        }

        public void UnregisterMethods(Object obj, Object overrideFilter = null)
        {
            UnregisterMethods(obj, obj.GetType(), overrideFilter);
        }

        public void UnregisterMethods<T>(Object overrideFilter = null)
        {
            UnregisterMethods(null, typeof (T), overrideFilter);
        }

        public void UnregisterMethods(Type type, Object overrideFilter = null)
        {
            UnregisterMethods(null, type, overrideFilter);
        }

        #endregion

        #region Private Members

        /// <summary>
        /// Builds a delegate whose shape follows the method's return type, e.g. bool OnHit(HitMsg
        /// m) becomes Func&lt;HitMsg, bool&gt;, an IEnumerator return becomes Func&lt;HitMsg,
        /// IEnumerator&gt;, and void becomes Action&lt;HitMsg&gt;.
        /// </summary>
        public static Object CreateHandler(Object obj, MethodInfo methodInfo)
        {
            Type returnType = methodInfo.ReturnType;

            ParameterInfo[] parameters = methodInfo.GetParameters();
            // Only single-parameter methods can become handlers; anything else yields null.
            if (parameters.Length != 1)
            {
                return null;
            }

            Type msgType = parameters[0].ParameterType;

            if (returnType == typeof (bool))
            {
                //Chain 
                Type funcType = typeof (Func<,>).MakeGenericType(msgType, typeof (bool));
                // With throwOnBindFailure false, a failed bind returns null instead of throwing; a
                // null obj binds the method as static.
                return obj != null ? Delegate.CreateDelegate(funcType, obj, methodInfo, false) : Delegate.CreateDelegate(funcType, methodInfo, false);
            }

            if (methodInfo.ReturnType == typeof (IEnumerator))
            {
                Type funcType = typeof (Func<,>).MakeGenericType(msgType, typeof (IEnumerator));
                return obj != null ? Delegate.CreateDelegate(funcType, obj, methodInfo, false) : Delegate.CreateDelegate(funcType, methodInfo, false);
            }

            if (methodInfo.ReturnType == typeof (void))
            {
                //general handler
                Type actionType = typeof (Action<>).MakeGenericType(msgType);
                return obj != null ? Delegate.CreateDelegate(actionType, obj, methodInfo, false) : Delegate.CreateDelegate(actionType, methodInfo, false);
            }

            // Any other return type is rejected with null.
            return null;
        }

        /// <summary>
        /// Installs a factory that constructs HandlerGroup&lt;T&gt; directly, so CreateHandlerGroup
        /// can skip its reflection path for T.
        /// </summary>
        public void Prepare<T>()
            where T : MessageBase
        {
            Type type = typeof (T);
            // An existing factory is kept, which also keeps Dictionary.Add from throwing on a
            // repeated Prepare.
            Func<IHandlerGroup> creator = handlerCreators.GetOrDefault(type);
            if (creator == null)
            {
                creator = () => { return new HandlerGroup<T>(); };
                handlerCreators.Add(type, creator);
            }
            
            HandlerTypeStorage.Prepare<T>();
        }

        public void DumpDispatchStack()
        {
        }

        /// <summary>
        /// Writes to the Unity log the number of message types with a group, then lets each group
        /// dump its own handlers.
        /// </summary>
        public void DumpAllHandlers()
        {
            UnityEngine.Debug.Log("Dispatcher.DumpAllHandlers(): TypeCount: " + typeToHandlers.Count);
            foreach (var pair in typeToHandlers)
            {
                UnityEngine.Debug.Log("  Type: " + pair.Key.Name);
                pair.Value.Dump();
            }
        }

        public void DumpHandler(Type type, Object filter = null)
        {
            UnityEngine.Debug.Log("Dispatcher.DumpHandler(): " + type.Name);
            IHandlerGroup group = typeToHandlers.GetOrDefault(type);
            if (group != null)
            {
                group.Dump(filter);
            }
        }

        /// <summary>
        /// Shared by every send path; the direction tells the group whether this is a plain
        /// message, a request or a reply.
        /// </summary>
        private bool DoDispatch(MessageCore msg, Object filter, DispatchDirection direction)
        {
            // The filter is stored on the message itself, before the lookup, so it is set even
            // when no group exists.
            msg.Filter = filter;

            // Lookup is by exact runtime type; a group registered only for a base message type is
            // not found here.
            IHandlerGroup group = typeToHandlers.GetOrDefault(msg.GetType());
            if (group != null)
            {
                bool handled = group.Handle(msg, direction);
                return handled;
            }

            return false;
        }

        /// <summary>
        /// Groups are created lazily on the first registration for a type and kept until Cleanup.
        /// </summary>
        private bool DoRegister(Type type, Object handler, Object filter, HandlerDesc desc)
        {
            IHandlerGroup group = typeToHandlers.GetOrDefault(type);
            if (group == null)
            {
                group = CreateHandlerGroup(type);
                typeToHandlers.Add(type, group);
            }

            return group.Register(handler, filter, desc);
        }

        /// <summary>
        /// Reports false when no group exists yet for the type.
        /// </summary>
        private bool IsRegistered(Type type, Object handler, Object filter, HandlerDesc desc)
        {
            IHandlerGroup group = typeToHandlers.GetOrDefault(type);
            if (group == null)
            {
                return false;
            }

            return group.IsRegistered(handler, filter, desc);
        }


        /// <summary>
        /// Walks from the given class up its base chain, stopping before System.Object, and
        /// collects every method that is a valid handler.
        /// </summary>
        private ClassInfo CreateClassInfo(Type type)
        {
            ClassInfo classInfo = new ClassInfo();
            classInfo.Type = type;

            // Derived classes are scanned before their bases, so an override seen first makes
            // IsOverrided skip the base declaration later.
            while (type != typeof (object))
            {
                // Public and non-public, instance and static methods are all considered; static or
                // instance is sorted out later in RegisterMethods.
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    HandlerAttribute attr = RetrieveAttribute(method);
                    if (attr == null)
                    {
                        continue; //Not have HandlerAttribute
                    }

                    // A method also marked FSMAttribute is treated as a state method and never
                    // registered as a handler.
                    FSMAttribute fsmAttr = method.GetAttribute<FSMAttribute>(false);
                    if (fsmAttr != null)
                    {
                        continue; //This method is Fsm State
                    }

                    // Methods with an unusable signature are logged by ParseMessageType and left
                    // out.
                    Type messageType = ParseMessageType(method, attr);
                    if (messageType == null)
                    {
                        continue;
                    }

                    //같은 메쏘드이름, 파라미터 OverridedMethod인 경우 Parent에서 정의한 것은 무시.
                    if (IsOverrided(classInfo.Handlers, method.Name, messageType))
                    {
                        continue;
                    }

                    HandlerInfo handlerInfo = new HandlerInfo();
                    handlerInfo.MethodInfo = method;
                    handlerInfo.Attribute = attr;
                    handlerInfo.MessageType = messageType;
                    classInfo.Handlers.Add(handlerInfo);
                }

                type = type.BaseType;
            }

            // Cached under the class scanned first, so RegisterMethods and UnregisterMethods for
            // the same type reuse one scan.
            classInfoes.Add(classInfo.Type, classInfo);

            return classInfo;
        }

        /// <summary>
        /// True when a method with the same name and message type was already collected and is
        /// virtual, i.e. the base declaration of an override already taken from a subclass.
        /// </summary>
        private bool IsOverrided(List<HandlerInfo> handlerInfoes, string methodName, Type messageType)
        {
            for (int i = 0; i < handlerInfoes.Count; i++)
            {
                HandlerInfo info = handlerInfoes[i];
                if (info.MethodInfo.Name == methodName && info.MessageType == messageType &&
                    info.MethodInfo.IsVirtual)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The method's own attribute is preferred; the inherited lookup only serves overrides that
        /// do not repeat the attribute.
        /// </summary>
        private HandlerAttribute RetrieveAttribute(MethodInfo info)
        {
            //Overrided 된 경우 가장 자식인 것만 등록한다.
            HandlerAttribute attr = info.GetAttribute<HandlerAttribute>(false) ?? info.GetAttribute<HandlerAttribute>(true);
            return attr;
        }

        /// <summary>
        /// Returns the single parameter's type if it can carry messages, otherwise logs an error
        /// and returns null.
        /// </summary>
        private Type ParseMessageType(MethodInfo methodInfo, HandlerAttribute attr)
        {
            ParameterInfo[] parameters = methodInfo.GetParameters();
            if (parameters.Length != 1)
            {
                UnityEngine.Debug.LogError("Dispatcher.ParseMessageType(): Only 1 Parameter Required: " + methodInfo.DumpString());
                return null;
            }

            Type msgType = parameters[0].ParameterType;
            // IsSubclassOf is strict, so a parameter typed exactly MessageCore is rejected too.
            if (!msgType.IsSubclassOf(typeof (MessageCore)))
            {
                UnityEngine.Debug.LogError("Dispatcher.ParseMessageType(): All Messages should be inherited from MessageCore: " + methodInfo.DumpString());
                return null;
            }


            // Request and Reply handlers need a RequestBase-derived message, since the reply
            // routing works through RequestBase.
            if (attr.Desc.Direction == DispatchDirection.Request || attr.Desc.Direction == DispatchDirection.Reply)
            {
                if (!msgType.IsSubclassOf(typeof (RequestBase)))
                {
                    UnityEngine.Debug.LogError("Dispatcher.ParseMessageType(): Request/Reply requires RequestBase type: " + methodInfo.DumpString());
                    return null;
                }
            }

            return msgType;
        }

        /// <summary>
        /// Falls back to building HandlerGroup&lt;type&gt; through its parameterless constructor,
        /// caching the factory so the generic type is built only once per message type.
        /// </summary>
        private IHandlerGroup CreateHandlerGroup(Type type)
        {
            Func<IHandlerGroup> creator = handlerCreators.GetOrDefault(type);
            if (creator == null)
            {
                Type groupType = typeof (HandlerGroup<>).MakeGenericType(type);
                ConstructorInfo info = groupType.GetConstructor(TypeEx.ZERO_TYPE_ARRAY);
                // The cached ConstructorInfo is captured, so later groups for this type skip the
                // MakeGenericType step.
                creator = () => { return info.Invoke(null) as IHandlerGroup;};
                handlerCreators.Add(type, creator);
            }
            return creator();
        }
        
        /// <summary>
        /// Same delegate choice as the static CreateHandler, but the message type comes from the
        /// cached scan and any other return type falls through to Action.
        /// </summary>
        private Object CreateHandler(Object obj, HandlerInfo info)
        {
            Type retType = info.MethodInfo.ReturnType;
            if (retType == typeof (bool))
            {
                Type funcType = typeof (Func<,>).MakeGenericType(info.MessageType, typeof (bool));
                return obj != null ? Delegate.CreateDelegate(funcType, obj, info.MethodInfo, false) : Delegate.CreateDelegate(funcType, info.MethodInfo, false);
            }

            if (info.MethodInfo.ReturnType == typeof (IEnumerator))
            {
                Type funcType = typeof (Func<,>).MakeGenericType(info.MessageType, typeof (IEnumerator));
                return obj != null ? Delegate.CreateDelegate(funcType, obj, info.MethodInfo, false) : Delegate.CreateDelegate(funcType, info.MethodInfo, false);
            }

            // A non-void, non-bool, non-IEnumerator return makes the bind fail, which returns null
            // and is logged by RegisterMethods.
            Type actionType = typeof (Action<>).MakeGenericType(info.MessageType);
            return obj != null ? Delegate.CreateDelegate(actionType, obj, info.MethodInfo, false) : Delegate.CreateDelegate(actionType, info.MethodInfo, false);
        }

        /// <summary>
        /// Returns false when the type never had a group.
        /// </summary>
        private bool DoUnregister(Type type, Object handler, Object filter, HandlerDesc desc)
        {
            IHandlerGroup group = typeToHandlers.GetOrDefault(type);
            if (group == null)
            {
                return false;
            }

            bool ret = group.Unregister(handler, filter, desc);
            return ret;
        }

        /// <summary>
        /// A null obj means static methods only, a non-null obj means instance methods only, each
        /// bound accordingly.
        /// </summary>
        private void RegisterMethods(Object obj, Type type, Object overrideFilter)
        {
            bool isStatic = (obj == null);
            // Scans the class once; later calls for the same type reuse the cached ClassInfo.
            ClassInfo classInfo = classInfoes.GetOrDefault(type) ?? CreateClassInfo(type);

            for (int i = 0; i < classInfo.Handlers.Count; i++)
            {
                HandlerInfo info = classInfo.Handlers[i];
                if (isStatic != info.MethodInfo.IsStatic)
                {
                    continue;
                }

                Object handler = CreateHandler(obj, info);
                if (handler == null)
                {
                    UnityEngine.Debug.LogError("Dispatcher.RegisterMethods(): Signature Invalid: " + info.MethodInfo.DumpString());
                    continue;
                }

                // Filter resolution, where each later step wins: the attribute's filter; for Reply
                // handlers without one, the object or the class type; the This marker replaced by
                // the object or type; the Override marker replaced by overrideFilter.
                bool isReplyHandler = (info.Attribute.Desc.Direction == DispatchDirection.Reply);
                Object filter = info.Attribute.Filter;
                if (isReplyHandler && filter == null)
                {
                    //BaseReplyHandler는 Filter를 따로 지정하지 않고, 재사용됨.
                    filter = obj ?? classInfo.Type;
                }

                if (info.Attribute.HasThisFilter)
                {
                    filter = obj ?? classInfo.Type;
                }

                if (info.Attribute.HasOverrideFilter)
                {
                    filter = overrideFilter;
                }

                // Static handlers are checked first so that calling RegisterMethods again for the
                // same type does not register them twice.
                if (isStatic)
                {
                    //Reregister 인 경우..
                    if (IsRegistered(info.MessageType, handler, filter, info.Attribute.Desc))
                    {
                        //중복 Register() 하지 않음.
                        continue;
                    }
                }

                // A failed registration is logged and the loop continues with the remaining
                // methods.
                if (!DoRegister(info.MessageType, handler, filter, info.Attribute.Desc))
                {
                    UnityEngine.Debug.LogError("Dispatcher.RegisterMethods(): Register Failed: " + info.MethodInfo.DumpString());
                }

                // Per-method trace, printed only when the attribute's debug flag is set.
                if (info.Attribute.Desc.Debug)
                {
                    UnityEngine.Debug.Log("Dispatcher.RegisterMethods(): Registered: " + info.MethodInfo.DumpString() + " / " + info.Attribute.Desc.Priority);
                }
            }
        }

        /// <summary>
        /// Mirrors RegisterMethods: it rebuilds the same delegate and the same filter so the group
        /// can match the earlier registration; both filter rules have to change together.
        /// </summary>
        private void UnregisterMethods(Object obj, Type type, Object overrideFilter)
        {
            bool isStatic = (obj == null);
            // Relies on the cache made by RegisterMethods, so a type that was never registered, or
            // registered before Cleanup, is only logged.
            ClassInfo classInfo = classInfoes.GetOrDefault(type);
            if (classInfo == null)
            {
                UnityEngine.Debug.LogError("Dispatcher.UnregisterMethods(): This type have never registered: " + type);
                return;
            }

            for (int i = 0; i < classInfo.Handlers.Count; i++)
            {
                HandlerInfo info = classInfo.Handlers[i];
                if (isStatic != info.MethodInfo.IsStatic)
                {
                    continue;
                }

                Object handler = CreateHandler(obj, info);
                if (handler == null)
                {
                    continue;
                }

                bool isReplyHandler = (info.Attribute.Desc.Direction == DispatchDirection.Reply);
                Object filter = info.Attribute.Filter;
                if (isReplyHandler && filter == null)
                {
                    //BaseReplyHandler는 Filter를 따로 지정하지 않고, 재사용됨.
                    filter = obj ?? classInfo.Type;
                }

                if (info.Attribute.HasThisFilter)
                {
                    filter = obj ?? classInfo.Type;
                }

                if (info.Attribute.HasOverrideFilter)
                {
                    filter = overrideFilter;
                }

                // Uses the attribute's own HandlerDesc, the same one used when the handler was
                // registered.
                if (!DoUnregister(info.MessageType, handler, filter, info.Attribute.Desc))
                {
                    UnityEngine.Debug.LogError("Dispatcher.UnregisterMethods(): Unregister Failed: " + info.MethodInfo.DumpString());
                }
            }
        }

        #endregion

        #region Variables

        /// <summary>
        /// Per message type factory that makes a fresh handler group, filled by Prepare or lazily
        /// by CreateHandlerGroup.
        /// </summary>
        private Dictionary<Type, Func<IHandlerGroup>> handlerCreators = new Dictionary<Type, Func<IHandlerGroup>>();
        /// <summary>
        /// Live handler groups, one per message type, consulted by every dispatch.
        /// </summary>
        private Dictionary<Type, IHandlerGroup> typeToHandlers = new Dictionary<Type, IHandlerGroup>();
        /// <summary>
        /// Reflection cache of handler methods per scanned class.
        /// </summary>
        private Dictionary<Type, ClassInfo> classInfoes = new Dictionary<Type, ClassInfo>();

        #endregion
    }
}
