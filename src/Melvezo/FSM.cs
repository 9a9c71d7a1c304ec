/*
 * Runs an enum-keyed state machine whose per-state behaviour lives in handler methods found on a
 * context object and on its part fields. Setup parses the enum and those methods into tables keyed
 * by the state's int value, wires the parts, enters the start state and routes Initializing and
 * then BeginState. Input and Update route an event to the current state's handler and then call
 * CheckNextState, which applies any SwitchTo recorded during routing. Each transition routes
 * EndState in the old state, swaps GameSystem.Dispatcher registrations and routes BeginState in
 * the new one. A SwitchTo made from those two handlers is reserved and cascaded into afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Melvezo {
    /// <summary>
    /// Finite State Machine
    /// </summary>
    public class FSM<TState> : FSM where TState : struct
    {
        /// <summary>
        /// Pairs a dispatcher method's metadata with the handler object built once for it in
        /// ParseDispatcherHandlers, so Register and Unregister give GameSystem.Dispatcher the same
        /// instance on state entry and exit.
        /// </summary>
        private struct DispatcherHandler
        {
            public ClassInfo.Method Method;
            public object Handler;
        }

        //==============================================================
        //  Static
        //==============================================================

        /// <summary>
        /// TState기반의 타입정보(FSMEventHandler, Part) 캐시.
        /// without Context instance.
        /// </summary>
        private static ClassInfo contextInfo;

        /// <summary>
        /// StateType: string => TState
        /// </summary>
        private static Dictionary<string, TState> stringToState;

        /// <summary>
        /// StateType: int => string
        /// </summary>
        private static Dictionary<int, string> stateIntToString;

        //==============================================================
        //  Member
        //==============================================================

        /// <summary>
        /// 이전 상태
        /// </summary>
        public TState PrevState { get; protected set; }

        /// <summary>
        /// 현재 상태
        /// </summary>
        public TState CurrentState { get; protected set; }

        /// <summary>
        /// 다음 상태
        /// </summary>
        private TState nextState;

        /// <summary>
        /// 현재 상태를 Int로. for optimization.
        /// </summary>
        private int currentStateInt;

        /// <summary>
        /// 다음 상태를 Int로. for optimization.
        /// </summary>
        private int nextStateInt;

        /// <summary>
        /// 예약된 다음 다음 상태. 
        /// Cascade 전환 시 이전의 다음 상태가 변경됨. (SwitchTo() 가 호출될 때마다 예약된 상태 재설정됨)
        /// </summary>
        private TState reservedState;

        /// <summary>
        /// 예약된 다음 다음 상태를 Int로. for optimization.
        /// </summary>
        private int reservedStateInt;

        /// <summary>
        /// 현재 상태 이름.
        /// </summary>
        public override string CurrentStateName
        {
            get { return stateIntToString.GetOrDefault(currentStateInt); }
        }

        /// <summary>
        /// 상태머신이 Entity인 경우의 Context entity
        /// + 상태머신 이벤트핸들러가 있는 객체 (Front, Formal 상관없음)
        /// </summary>
        private object context;

        /// <summary>
        /// 이벤트를 처리 중인지
        /// </summary>
        private bool routing;

        /// <summary>
        /// 상태를 변경 중인지 (복수의 상태를 단번에 Cascade 전환하는 행위 중)
        /// </summary>
        private bool isSwitching;

        /// <summary>
        /// TEvent handlers
        /// </summary>
        private Dictionary<Type, StateHandler> eventToStateHandler = new Dictionary<Type, StateHandler>();

        /// <summary>
        /// for Updating event. customized executable
        /// </summary>
        private Dictionary<int, Func<Updating, IEnumerator>> stateIntToFactory = new Dictionary<int, Func<Updating, IEnumerator>>();
        /// <summary>
        /// The current state's IEnumerator Updating handler, wrapped as a Chore. Route(Updating)
        /// creates it on the first Update in such a state and advances it on later ones.
        /// DoSwitching and Cleanup dispose it, so a new state starts without it.
        /// </summary>
        private Chore updatingChore = null;

        /// <summary>
        /// Dispatcher handlers
        /// </summary>
        private Dictionary<int, List<DispatcherHandler>> stateIntToHandlers = new Dictionary<int, List<DispatcherHandler>>();

        /// <summary>
        /// 초기화
        /// </summary>
        public void Setup(object obj, TState startState)
        {
            // Parse fills contextInfo and the handler tables that Assemble and Register read, so
            // it must come first. A repeated Setup with the same object skips parsing and does not
            // collect handlers twice.
            Parse(obj);
            Assemble();

            PrevState = startState;
            CurrentState = startState;

            nextState = reservedState = startState;

            currentStateInt = BitConvert.Enum32ToInt(startState);
            nextStateInt = reservedStateInt = currentStateInt;

            Register();

            // No CheckNextState follows these routes. A SwitchTo from an Initializing or
            // BeginState handler here is only recorded, because routing is set, and it takes
            // effect on the next Input or Update.
            Route(Singleton<Initializing>.Single);
            ResetStateBeginTime();
            Route(Singleton<BeginState>.Single);
        }

        /// <summary>
        /// 정리
        /// </summary>
        /// <param name="finishEndState"> EndState 이벤트를 발생시킬지 </param>
        public void Cleanup(bool finishEndState = false)
        {
            // A machine that was never set up has no context, so Cleanup does nothing. Otherwise
            // the chore is disposed, EndState optionally fires in the current state, and
            // Unregister runs while currentStateInt still names that state.
            if (context == null)
                return;

            Smart.Cleanup(ref updatingChore);

            if (finishEndState)
                Route(Singleton<EndState>.Single);

            Unregister();
            CleanupParts();
        }

        /// <summary>
        /// 이벤트를 FSM에게 입력.
        /// </summary>
        public void Input(object e)
        {
            // Handlers run with routing set, so a SwitchTo they make returns false and only
            // records the target; CheckNextState then performs it. Example: in Stop, a WalkCommand
            // handler calls SwitchTo(Walk), and the Stop→Walk transition happens here once routing
            // ends.
            Route(e);
            CheckNextState();
        }

        /// <summary>
        /// 이벤트를 FSM에게 입력.
        /// </summary>
        public void Input<TEvent>() where TEvent : Singleton<TEvent>, new()
        {
            Input(Singleton<TEvent>.Single);
        }

        /// <summary>
        /// 갱신 로직. Dispatcher.UpdateRigister()로 등록해서 사용함.
        /// </summary>
        public void Update()
        {
            Route(Singleton<Updating>.Single);
            CheckNextState();
        }

        /// <summary>
        /// 이벤트를 상태 전이한다.
        /// 이벤트 핸들러 처리 도중에 턴 처리가 완료 안된 상태에서는 처리되지 않는다.
        /// SwitchTo() 를 호출한 이벤트로 되돌아가 턴처리가 완료된 후에 상태 전이된다.
        /// </summary>
        public bool SwitchTo(TState nextState_, bool recurrentable = false)
        {
            // isSwitching is set only inside DoSwitching, while EndState or BeginState handlers
            // run. A SwitchTo made there cannot start another transition, so its target is kept as
            // reservedState, and CheckNextState cascades into it after the current transition
            // finishes. Later calls during the same transition overwrite it, so the last one wins.
            if (isSwitching)
            {
                //  이 블럭 내에서의 모든 LogWarning/Error는 전부 버그다.

                if (recurrentable)
                {
                    // A forced self-transition cannot be reserved, because the cascade loop only
                    // follows a reserved state that differs from the one being entered.
                    Debug.LogError("FSM.SwitchTo(): Can't switch recurrently while switching. Current: "
                        + CurrentState + " / Next: " + nextState + " / SwitchTo: " + nextState_);
                    return false;
                }

                // 현재 전이중이며 예약 상태를 넘겼다. 예약 상태만 재설정해준다.
                reservedState = nextState_;
                reservedStateInt = BitConvert.Enum32ToInt(nextState_);

                // Reserving the state being entered leaves reserved equal to next, so no cascade
                // follows.
                if (reservedStateInt == nextStateInt)
                {
                    Debug.LogWarning("FSM.SwitchTo(): Already switching. Current: "
                        + CurrentState + " / Next: " + nextState + " / SwitchTo: " + nextState_);
                    return false;
                }

                return true;
            }

            // Outside a transition this sets the pending target and makes reservedStateInt equal
            // to it, so the cascade loop stays idle for this switch.
            nextState = nextState_;
            reservedStateInt = nextStateInt = BitConvert.Enum32ToInt(nextState);

            if (routing)
            {
                // 현재 이벤트 디스패칭 처리중이므로 지연
                return false;
            }

            return CheckNextState(recurrentable);
        }

        public override bool SwitchTo(string stateName, bool recurrentable = false)
        {
            TState stateType;

            // Names are the enum member names stored by ParseStateType and are matched
            // case-sensitively. An unknown name is logged and returns false.
            if (stringToState.TryGetValue(stateName, out stateType) == false)
            {
                Debug.LogError("FSM.SwitchTo(): No such state: " + stateName);
                return false;
            }

            return SwitchTo(stateType, recurrentable);
        }

        private void Parse(object obj)
        {
            if (context == obj)
                return;

            context = obj;

            ParseStateType();
            ParseHandlers();
        }

        /// <summary>
        /// 이벤트 라우팅. for FSMEventHandler
        /// </summary>
        private void Route(object evt)
        {
            // Input(object) can pass an Updating. It is redirected to the Updating overload so
            // that the state's chore logic runs instead of plain dispatch.
            if (evt.GetType() == typeof(Updating))
            {
                Route(Singleton<Updating>.Single);
                return;
            }

            routing = true;

            try
            {
                var eventType = evt.GetType();
                var handler = eventToStateHandler.GetOrDefault(eventType);

                if (handler != null)
                    handler.Dispatch(currentStateInt, evt);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }

            routing = false;
        }

        /// <summary>
        /// 이벤트 라우팅. for Updating
        /// </summary>
        private void Route(Updating evt)
        {
            routing = true;

            if (updatingChore != null)
            {
                // working..
                updatingChore.CustomUpdate();
            }
            else
            {
                // A state that has an IEnumerator Updating handler runs only that chore; plain
                // Updating handlers for that state are not dispatched.
                var factory = stateIntToFactory.GetOrDefault(currentStateInt);

                // customized execution mode
                if (factory != null)
                {
                    // The factory is invoked once per stay in a state. Later Updates take the
                    // CustomUpdate branch while the chore is held.
                    updatingChore = Chore.Create(factory(Singleton<Updating>.Single));
                    updatingChore.CustomExecute();
                }
                // routing mode
                else
                {
                    try
                    {
                        var handler = eventToStateHandler.GetOrDefault(typeof(Updating));

                        if (handler != null)
                            handler.Dispatch(currentStateInt, Singleton<Updating>.Single);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }

            routing = false;
        }

        private bool CheckNextState(bool recurrentable = false)
        {
            // When nothing is pending, nothing happens unless recurrentable forces a
            // self-transition. For example, SwitchTo(Stop, true) while in Stop re-fires EndState
            // and BeginState but keeps the dispatcher registrations.
            if (nextStateInt == currentStateInt && recurrentable == false)
                return false;

            DoSwitching();

            // 루프 도는지 체크
            int dbgCnt = 0;
            const int LOOP_CNT = 100;

            // Cascade example: on entering Walk, a Walk BeginState handler calls SwitchTo(Run), so
            // reserved is Run while next is Walk. The loop makes Run the next state and switches
            // Walk→Run. It stops once no handler reserves a different state.
            while (reservedStateInt != nextStateInt)
            {
                // Beyond 100 cascades the loop logs and returns true, leaving the machine in the
                // state entered last.
                if (++dbgCnt > LOOP_CNT)
                {
                    Debug.LogError("FSM.CheckNextState(): Infinite switching detected.");
                    return true;
                }

                nextState = reservedState;      // Cascade를 위해 값 설정
                nextStateInt = reservedStateInt;// Cascade를 위해 값 설정

                DoSwitching();
            }

            return true;
        }

        /// <summary>
        /// 실제 상태 전환 처리
        /// </summary>
        private void DoSwitching()
        {
            if (TraceStateChange)
                Debug.Log(typeof(TState).FullName + ": " + CurrentState + " => " + nextState);

            // This is reachable only through recurrentable, because CheckNextState otherwise
            // returns early and a cascaded target always differs from the state just entered.
            var isSelfTransition = (nextStateInt == currentStateInt);

            Smart.Cleanup(ref updatingChore);

            isSwitching = true;

            // EndState is routed while currentStateInt still names the old state, so the old
            // state's handlers receive it. Unregister likewise removes the old state's
            // registrations before currentStateInt changes, and Register and BeginState follow the
            // change.
            Route(Singleton<EndState>.Single);

            // IsSelfTransition 인 경우 핸들러 복구하지 않고 그대로 재사용
            if (isSelfTransition == false)
                Unregister();

            PrevState = CurrentState;
            CurrentState = nextState;
            currentStateInt = nextStateInt;

            // IsSelfTransition 인 경우 핸들러 복구하지 않고 그대로 재사용
            if (isSelfTransition == false)
                Register();

            ResetStateBeginTime();
            Route(Singleton<BeginState>.Single);

            isSwitching = false;
        }


        private void ParseStateType()
        {
            // These tables are static per closed FSM<TState> type, so the enum is parsed once and
            // shared by every machine over the same TState.
            if (stringToState != null)
                return;

            stringToState = new Dictionary<string, TState>();
            stateIntToString = new Dictionary<int, string>();

            var typeOfTState = typeof(TState);
            var values = Enum.GetValues(typeOfTState);

            for (int i = 0; i < values.Length; ++i)
            {
                var stateAsObj = values.GetValue(i);
                var name = stateAsObj.ToString();

                if (stringToState.TryAdd(name, (TState)stateAsObj) == false)
                    Debug.LogError("FSM.ParseStateType(): StateType invalid: " + typeOfTState.FullName);

                // The unboxing cast to int requires an enum whose underlying type is int. Two
                // members that share a value collide here, and the collision is logged.
                if (stateIntToString.TryAdd((int)stateAsObj, name) == false)
                    Debug.LogError("FSM.ParseStateType(): StateType has same ordinal value: " + typeOfTState.FullName);
            }
        }

        /// <summary>
        /// FSMEventHandler를 수집, 파싱
        /// </summary>
        private void ParseHandlers()
        {
            // Handlers are collected from the context first and then from each part's field value,
            // all into the same per-state tables; a null part is logged and skipped.
            contextInfo = GetClassInfo(context.GetType(), typeof(TState));
            ParseFSMEventHandler(contextInfo, context);
            ParseDispatcherHandlers(contextInfo, context);

            for (int i = 0; i < contextInfo.Parts.Count; ++i)
            {
                var part = contextInfo.Parts[i];
                var partObj = part.Field.GetValue(context);

                if (partObj == null)
                {
                    Debug.LogError("FSM.ParseFSMEventHandlers(): FSMPart is NULL: " + part.Field.DumpString());
                }
                else
                {
                    ParseFSMEventHandler(part.Class, partObj);
                    ParseDispatcherHandlers(part.Class, partObj);
                }
            }
        }

        private void ParseFSMEventHandler(ClassInfo classInfo, object obj)
        {
            for (int i = 0; i < classInfo.Methods.Count; ++i)
            {
                var method = classInfo.Methods[i];

                if (method.IsDispatcherMessage)
                    continue;

                // With throwOnBindFailure set to false, CreateDelegate returns null instead of
                // throwing when the method does not match HandlerType.
                var del = Delegate.CreateDelegate(method.HandlerType, obj, method.Info, false);

                if (del == null)
                {
                    Debug.LogError("FSM.ParseFSMEventHandlers(): CreateDelegate() Failed: " + method.Info.DumpString());
                    continue;
                }

                var tstateInts = method.StateTypeToStateInts.GetOrDefault(typeof(TState));

                if (tstateInts == null)
                    continue;

                if (method.IsChoreHandler)
                {
                    for (int j = 0; j < tstateInts.Count; ++j)
                    {
                        // Each state keeps at most one chore factory. A second factory for the
                        // same state is logged and ignored.
                        if (stateIntToFactory.TryAdd(tstateInts[j], (Func<Updating, IEnumerator>)del) == false)
                            Debug.LogError("FSM.ParseFSMEventHandlers(): Handler Duplicated: " + method.Info.DumpString());
                    }
                }
                else
                {
                    // There is one StateHandler per event type, created on first use. When Add
                    // returns false, that state already has a delegate for this event, and the
                    // duplicate is logged.
                    var handler = eventToStateHandler.GetOrDefault(method.EventType) ?? CreateStateHandler(method.EventType);

                    for (int j = 0; j < tstateInts.Count; ++j)
                    {
                        if (handler.Add(tstateInts[j], del) == false)
                            Debug.LogError("FSM.ParseFSMEventHandlers(): Handler Duplicated: " + method.Info.DumpString());
                    }
                }
            }
        }

        private StateHandler CreateStateHandler(Type eventType)
        {
            var cr = GetStateHandlerCreator(eventType);
            var handler = cr() as StateHandler;

            eventToStateHandler.Add(eventType, handler);

            return handler;
        }

        private void ParseDispatcherHandlers(ClassInfo classInfo, object obj)
        {
            var stateIntToMethods = classInfo.StateIntToDispatcherMethods.GetOrDefault(typeof(TState));

            if (stateIntToMethods == null)
                return;

            foreach (var item in stateIntToMethods)
            {
                var handlers = stateIntToHandlers.GetOrDefault(item.Key);

                if (handlers == null)
                {
                    handlers = new List<DispatcherHandler>();
                    stateIntToHandlers.Add(item.Key, handlers);
                }

                for (int i = 0; i < item.Value.Count; ++i)
                {
                    var dispatchHandler = new DispatcherHandler();
                    dispatchHandler.Method = item.Value[i];
                    // The handler object is created once and stored, so Unregister passes exactly
                    // the instance that Register used.
                    dispatchHandler.Handler = Dispatcher.CreateHandler(obj, dispatchHandler.Method.Info);

                    handlers.Add(dispatchHandler);
                }
            }
        }

        /// <summary>
        /// 부품 조립
        /// </summary>
        private void Assemble()
        {
            for (int i = 0; i < contextInfo.Parts.Count; ++i)
            {
                var part = contextInfo.Parts[i];
                var mc = part.Field.GetValue(context) as FSMPartBase;

                mc.Fsm = this;

                if (part.Class.IsFormalFSMPart)
                {
                    var fmc = mc as FormalFSMPartBase;

                    // The context is set before Setup so that OnSetup can already read Context.
                    // Parts that are not Formal only receive Fsm here and must be set up by their
                    // owner.
                    fmc.SetContext(context);
                    fmc.Setup();
                }
            }
        }

        /// <summary>
        /// 부품 정리
        /// </summary>
        private void CleanupParts()
        {
            for (int i = 0; i < contextInfo.Parts.Count; ++i)
            {
                var part = contextInfo.Parts[i];
                var mc = part.Field.GetValue(context) as FSMPartBase;

                mc.Cleanup();
            }
        }

        private void Register()
        {
            var handlers = stateIntToHandlers.GetOrDefault(currentStateInt);

            if (handlers == null)
                return;

            for (int i = 0; i < handlers.Count; ++i)
            {
                var myHandler = handlers[i];
                var method = myHandler.Method;

                GameSystem.Dispatcher.Register(method.EventType, myHandler.Handler, method.HandlerAttr.Filter, method.HandlerAttr.Desc);
            }
        }

        private void Unregister()
        {
            var handlers = stateIntToHandlers.GetOrDefault(currentStateInt);

            if (handlers == null)
                return;

            for (int i = 0; i < handlers.Count; ++i)
            {
                var myHandler = handlers[i];
                var method = myHandler.Method;

                GameSystem.Dispatcher.Unregister(method.EventType, myHandler.Handler, method.HandlerAttr.Filter, method.HandlerAttr.Desc);
            }
        }
    }

}
