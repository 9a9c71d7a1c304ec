using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Melvezo {
	//--------------------------------------------------------------------------------------------
	/// <summary>
	/// 상태 타입과 무관한 FSM 기반. [FSM] 핸들러와 [FSMPart] 필드의 타입 정보 파싱과 캐시를 맡습니다.
	/// </summary>
	public abstract class FSM {
		/// <summary>
		/// StateTypeToStateInts에서 ForAllState 핸들러를 나타내는 상태 값.
		/// </summary>
		public const int ALL_STATES = int.MinValue;

		//==============================================================
		//  Member
		//==============================================================

		/// <summary>
		/// 상태 전환마다 로그를 남길지.
		/// </summary>
		public bool TraceStateChange;

		/// <summary>
		/// 현재 상태에 들어간 시각 (Time.time).
		/// </summary>
		public float StateBeginTime { get; private set; }

		/// <summary>
		/// 현재 상태에 머문 게임 시간 (Time.time 기준, so it stops while the game time is paused).
		/// </summary>
		public float StateElapsedTime {
			get { return Time.time - StateBeginTime; }
		}

		public abstract string CurrentStateName { get; }

		public abstract bool SwitchTo(string stateName, bool recurrentable = false);

		public void ResetStateBeginTime() {
			StateBeginTime = Time.time;
		}

		//==============================================================
		//  Static
		//==============================================================

		/// <summary>
		/// AOT용: 이벤트 타입 T의 StateHandler 생성기를 미리 등록합니다.
		/// </summary>
		public static void Prepare<T>() where T : class {
			stateHandlerCreators[typeof(T)] = () => new StateHandler<T>();
		}

		/// <summary>
		/// 이벤트 타입의 StateHandler 생성기. Without Prepare it is built once through reflection.
		/// </summary>
		public static Func<object> GetStateHandlerCreator(Type evt) {
			var creator = stateHandlerCreators.GetOrDefault(evt);
			if(creator == null) {
				var handlerType = typeof(StateHandler<>).MakeGenericType(evt);
				creator = () => Activator.CreateInstance(handlerType);
				stateHandlerCreators.Add(evt, creator);
			}
			return creator;
		}

		/// <summary>
		/// context 타입의 [FSM] 메서드와 [FSMPart] 필드를 stateType 기준으로 파싱한 정보. Cached per
		/// (context, stateType).
		/// </summary>
		public static ClassInfo GetClassInfo(Type context, Type stateType) {
			var key = new KeyValuePair<Type, Type>(context, stateType);
			var classInfo = classInfoes.GetOrDefault(key);
			if(classInfo == null) {
				classInfo = CreateClassInfo(context, stateType);
				classInfoes.Add(key, classInfo);
			}
			return classInfo;
		}

		//--------------------------------------------------------------------------------------
		public class ClassInfo {
			public Type Type;
			public bool IsFormalFSMPart;
			public List<Method> Methods = new List<Method>();
			public List<Part> Parts = new List<Part>();

			/// <summary>
			/// state type => state int => dispatcher methods registered while in that state.
			/// ForAllState methods are listed under every state.
			/// </summary>
			public Dictionary<Type, Dictionary<int, List<Method>>> StateIntToDispatcherMethods = new Dictionary<Type, Dictionary<int, List<Method>>>();

			public class Method {
				public MethodInfo Info;
				/// <summary>
				/// Action&lt;EventType&gt;, or Func&lt;Updating, IEnumerator&gt; for a chore handler.
				/// </summary>
				public Type HandlerType;
				public Type EventType;
				/// <summary>
				/// 매개변수가 MessageCore이면 상태에 있는 동안 Dispatcher에 등록되는 핸들러.
				/// </summary>
				public bool IsDispatcherMessage;
				public bool IsChoreHandler;
				/// <summary>
				/// state type => state ints (ALL_STATES for ForAllState).
				/// </summary>
				public Dictionary<Type, List<int>> StateTypeToStateInts = new Dictionary<Type, List<int>>();
				/// <summary>
				/// The method's [Handler], or a default one when it has only [FSM].
				/// </summary>
				public HandlerAttribute HandlerAttr;
			}

			public class Part {
				public FieldInfo Field;
				public ClassInfo Class;
			}
		}

		//--------------------------------------------------------------------------------------
		private static ClassInfo CreateClassInfo(Type context, Type stateType) {
			var classInfo = new ClassInfo();
			classInfo.Type = context;
			classInfo.IsFormalFSMPart = typeof(FormalFSMPartBase).IsAssignableFrom(context);

			const BindingFlags FLAGS = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;

			// Derived classes come first. An override that carries [FSM] itself replaces the base
			// declaration, since a delegate bound to either calls the override.
			var seenBaseDefinitions = new HashSet<MethodInfo>();
			for(var type = context; type != null && type != typeof(object); type = type.BaseType) {
				foreach(var methodInfo in type.GetMethods(FLAGS)) {
					var fsmAttrs = methodInfo.GetCustomAttributes(typeof(FSMAttribute), false);
					if(fsmAttrs.Length == 0) {
						continue;
					}
					if(!seenBaseDefinitions.Add(methodInfo.GetBaseDefinition())) {
						continue;
					}
					var method = CreateMethod(methodInfo, fsmAttrs, stateType);
					if(method == null) {
						continue;
					}
					classInfo.Methods.Add(method);
					if(method.IsDispatcherMessage) {
						AddDispatcherMethod(classInfo, method);
					}
				}

				foreach(var field in type.GetFields(FLAGS)) {
					if(field.GetAttribute<FSMPartAttribute>(false) == null) {
						continue;
					}
					if(!typeof(FSMPartBase).IsAssignableFrom(field.FieldType)) {
						Debug.LogError("FSM.GetClassInfo(): [FSMPart] field should be FSMPartBase: " + field.DumpString());
						continue;
					}
					var part = new ClassInfo.Part();
					part.Field = field;
					part.Class = GetClassInfo(field.FieldType, stateType);
					classInfo.Parts.Add(part);
				}
			}

			return classInfo;
		}

		private static ClassInfo.Method CreateMethod(MethodInfo methodInfo, object[] fsmAttrs, Type stateType) {
			var parameters = methodInfo.GetParameters();
			if(parameters.Length != 1) {
				Debug.LogError("FSM.GetClassInfo(): Only 1 Parameter Required: " + methodInfo.DumpString());
				return null;
			}

			var method = new ClassInfo.Method();
			method.Info = methodInfo;
			method.EventType = parameters[0].ParameterType;
			method.IsDispatcherMessage = typeof(MessageCore).IsAssignableFrom(method.EventType);

			if(method.IsDispatcherMessage) {
				// Dispatcher.CreateHandler builds the delegate from the method itself.
				method.HandlerType = null;
			}
			else if(methodInfo.ReturnType == typeof(IEnumerator)) {
				if(method.EventType != typeof(Updating)) {
					Debug.LogError("FSM.GetClassInfo(): Only Updating handler can be a coroutine: " + methodInfo.DumpString());
					return null;
				}
				method.IsChoreHandler = true;
				method.HandlerType = typeof(Func<Updating, IEnumerator>);
			}
			else if(methodInfo.ReturnType == typeof(void)) {
				method.HandlerType = typeof(Action<>).MakeGenericType(method.EventType);
			}
			else {
				Debug.LogError("FSM.GetClassInfo(): Invalid return type: " + methodInfo.DumpString());
				return null;
			}

			method.HandlerAttr = methodInfo.GetAttribute<HandlerAttribute>(true) ?? new HandlerAttribute();

			for(int i = 0; i < fsmAttrs.Length; ++i) {
				var attr = fsmAttrs[i] as FSMAttribute;
				if(attr.ForAllState) {
					AddStateInt(method, stateType, ALL_STATES);
				}
				else if(attr.State != null) {
					AddStateInt(method, attr.State.GetType(), Convert.ToInt32(attr.State));
				}
				else {
					// With no state given, the method name is the state name, or "State" + name.
					int stateInt;
					if(TryParseStateName(stateType, methodInfo.Name, out stateInt)) {
						AddStateInt(method, stateType, stateInt);
					}
					else {
						Debug.LogError("FSM.GetClassInfo(): No such state for the method name: " + stateType.FullName + " / " + methodInfo.DumpString());
					}
				}
			}

			return method;
		}

		private static bool TryParseStateName(Type stateType, string name, out int stateInt) {
			stateInt = 0;
			if(stateType == null || !stateType.IsEnum) {
				return false;
			}
			const string PREFIX = "State";
			string stateName = null;
			if(Enum.IsDefined(stateType, name)) {
				stateName = name;
			}
			else if(name.StartsWith(PREFIX, StringComparison.Ordinal) && Enum.IsDefined(stateType, name.Substring(PREFIX.Length))) {
				stateName = name.Substring(PREFIX.Length);
			}
			if(stateName == null) {
				return false;
			}
			stateInt = Convert.ToInt32(Enum.Parse(stateType, stateName));
			return true;
		}

		private static void AddStateInt(ClassInfo.Method method, Type stateType, int stateInt) {
			var stateInts = method.StateTypeToStateInts.GetOrDefault(stateType);
			if(stateInts == null) {
				stateInts = new List<int>();
				method.StateTypeToStateInts.Add(stateType, stateInts);
			}
			if(!stateInts.Contains(stateInt)) {
				stateInts.Add(stateInt);
			}
		}

		private static void AddDispatcherMethod(ClassInfo classInfo, ClassInfo.Method method) {
			foreach(var kv in method.StateTypeToStateInts) {
				var stateIntToMethods = classInfo.StateIntToDispatcherMethods.GetOrDefault(kv.Key);
				if(stateIntToMethods == null) {
					stateIntToMethods = new Dictionary<int, List<ClassInfo.Method>>();
					classInfo.StateIntToDispatcherMethods.Add(kv.Key, stateIntToMethods);
				}
				for(int i = 0; i < kv.Value.Count; ++i) {
					if(kv.Value[i] == ALL_STATES) {
						// Registered in every state: listed under each value of the state enum.
						foreach(var value in Enum.GetValues(kv.Key)) {
							AddMethodToState(stateIntToMethods, Convert.ToInt32(value), method);
						}
					}
					else {
						AddMethodToState(stateIntToMethods, kv.Value[i], method);
					}
				}
			}
		}

		private static void AddMethodToState(Dictionary<int, List<ClassInfo.Method>> stateIntToMethods, int stateInt, ClassInfo.Method method) {
			var methods = stateIntToMethods.GetOrDefault(stateInt);
			if(methods == null) {
				methods = new List<ClassInfo.Method>();
				stateIntToMethods.Add(stateInt, methods);
			}
			if(!methods.Contains(method)) {
				methods.Add(method);
			}
		}

		private static Dictionary<KeyValuePair<Type, Type>, ClassInfo> classInfoes = new Dictionary<KeyValuePair<Type, Type>, ClassInfo>();
		private static Dictionary<Type, Func<object>> stateHandlerCreators = new Dictionary<Type, Func<object>>();
	}

	//--------------------------------------------------------------------------------------------
	/// <summary>
	/// 이벤트 타입 하나에 대해 상태별 핸들러를 보관합니다.
	/// </summary>
	public abstract class StateHandler {
		/// <summary>
		/// Returns false when the state already has a handler for this event.
		/// </summary>
		public abstract bool Add(int state, Delegate handler);

		/// <summary>
		/// The state's own handler runs first, then the ForAllState handler.
		/// </summary>
		public abstract void Dispatch(int state, object evt);
	}

	public class StateHandler<T> : StateHandler where T : class {
		public override bool Add(int state, Delegate handler) {
			var action = handler as Action<T>;
			if(action == null) {
				return false;
			}
			if(state == FSM.ALL_STATES) {
				if(allStateHandler != null) {
					return false;
				}
				allStateHandler = action;
				return true;
			}
			return stateToHandler.TryAdd(state, action);
		}

		public override void Dispatch(int state, object evt) {
			var e = evt as T;
			var handler = stateToHandler.GetOrDefault(state);
			if(handler != null) {
				handler(e);
			}
			if(allStateHandler != null) {
				allStateHandler(e);
			}
		}

		private Dictionary<int, Action<T>> stateToHandler = new Dictionary<int, Action<T>>();
		private Action<T> allStateHandler;
	}
}
