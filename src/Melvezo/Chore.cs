/*
 * Runs a coroutine-style job as a stack of IEnumerators that a ChoreScheduler advances one step at
 * a time. Execute or CustomExecute sets the chore Executing and hands it to a scheduler, which
 * calls StepExecute. Each step pushes yielded IEnumerators, pops finished ones and returns a
 * YieldType naming what to wait for, with Signal or AwakeTime carrying the details.
 * FinishExecution empties the stack, sets Done or Canceled and fires OnFinished. A chore built
 * from a factory can then be reset and run again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;

namespace Melvezo
{
	public class Chore
	{
		/// <summary>
		/// Ready until Execute, Executing while scheduled, then Done or Canceled; Reset returns a
		/// resettable chore to Ready.
		/// </summary>
		public enum StateType
		{
			Ready,      // 실행되지 않음
			Executing,  // 실행중
			Done,       // 정상적 완료
			Canceled,   // 비정상 취소
		}

		public enum YieldType
		{
			Done,
			Update,
			FixedUpdate,
			OnDisplaying,
			Time,
			GameTime,
			Signal,
		}

		//-----------------------------------------------------------------------------
		// Public variables & Handlers

		public string InternalName;

		public Action<Chore> OnFinished;

		//-----------------------------------------------------------------------------
		// Factory-Enscapsulation

		private Func< IEnumerator > factoryFunc;

		//-----------------------------------------------------------------------------
		// Construct & Destruct

		protected Chore(Func<IEnumerator> func)
		{
			// A null factory leaves the chore with no routine and no factory; ChoreBase relies on
			// this so it can call SetFactory itself afterwards.
			if (func == null)
				return;

			SetFactory(func);
		}

		/// <summary>
		/// A chore built from a ready-made enumerator has no factory, so it cannot be reset and
		/// runs only once.
		/// </summary>
		protected Chore(IEnumerator routine)
		{
			State = StateType.Ready;
			AddContext(routine);
		}

		//-----------------------------------------------------------------------------
		// public methods

		public StateType State
		{
			get;
			private set;
		}

		public bool IsExecuting
		{
			get { return State == StateType.Executing; }
		}

		public bool IsDone
		{
			get { return State == StateType.Done; }
		}

		public bool IsCanceled
		{
			get { return State == StateType.Canceled; }
		}

		/// <summary>
		/// True only while DoStepExecute runs this chore; Cancel refuses in that window and
		/// ForceCancel throws instead.
		/// </summary>
		public bool IsOnStack
		{
			get;
			private set;
		}

		public bool IsResettable
		{
			get { return factoryFunc != null; }
		}

		public float AwakeTime
		{
			get;
			private set;
		}

		public ChoreSignal Signal
		{
			get;
			private set;
		}

		public ChoreScheduler Scheduler
		{
			get;
			private set;
		}

		public bool CustomHosting
		{
			get;
			private set;
		}

		public bool CustomUpdatable
		{
			get;
			internal set;     // visible by ChoreScheduler
		}

		public static Chore Create(Func< IEnumerator > func)
		{
			return new Chore(func);
		}

		/// <summary>
		/// The arguments are captured in the factory closure, so every reset calls func again with
		/// the same values and the routine starts over.
		/// </summary>
		public static Chore Create<T>(Func<T, IEnumerator> func, T arg1)
		{
			return new Chore(() => func(arg1));
		}

		public static Chore Create<T1, T2>(Func<T1, T2, IEnumerator> func, T1 arg1, T2 arg2)
		{
			return new Chore(() => func(arg1, arg2));
		}

		public static Chore Create<T1, T2, T3>(Func<T1, T2, T3, IEnumerator> func, T1 arg1, T2 arg2, T3 arg3)
		{
			return new Chore(() => func(arg1, arg2, arg3));
		}

		public static Chore Create<T1, T2, T3, T4>(Func<T1, T2, T3, T4, IEnumerator> func, T1 arg1, T2 arg2, T3 arg3, T4 arg4)
		{
			return new Chore(() => func(arg1, arg2, arg3, arg4));
		}

		public static Chore Create(IEnumerator routine)
		{
			return new Chore(routine);
		}

		public static Chore Execute(Func< IEnumerator > func)
		{
			Chore chore = Create(func);
			chore.Execute();
			return chore;
		}

		public static Chore Execute<T>(Func<T, IEnumerator> func, T arg1)
		{
			Chore chore = Create<T>(func, arg1);
			chore.Execute();
			return chore;
		}

		public static Chore Execute<T1, T2>(Func<T1, T2, IEnumerator> func, T1 arg1, T2 arg2)
		{
			Chore chore = Create<T1, T2>(func, arg1, arg2);
			chore.Execute();
			return chore;
		}

		public static Chore Execute<T1, T2, T3>(Func<T1, T2, T3, IEnumerator> func, T1 arg1, T2 arg2, T3 arg3)
		{
			Chore chore = Create<T1, T2, T3>(func, arg1, arg2, arg3);
			chore.Execute();
			return chore;
		}

		public static Chore Execute<T1, T2, T3, T4>(Func<T1, T2, T3, T4, IEnumerator> func, T1 arg1, T2 arg2, T3 arg3, T4 arg4)
		{
			Chore chore = Create<T1, T2, T3, T4>(func, arg1, arg2, arg3, arg4);
			chore.Execute();
			return chore;
		}

		public static Chore Execute(IEnumerator routine)
		{
			Chore chore = Create(routine);
			chore.Execute();
			return chore;
		}

		/// <summary>
		/// Schedules on the scheduler returned for Cord.Current; returns false when already
		/// executing or when a finished chore cannot be reset.
		/// </summary>
		public bool Execute()
		{
			// Cord Chore는 자신의 스케줄러를 따름
			ChoreScheduler scheduler = CordExtMethod.GetChoreScheduler(Cord.Current);
			return Execute(scheduler);
		}

		public bool Execute(ChoreScheduler scheduler)
		{
			if (IsExecuting)
				return false;

			// 처음 실행하는 것이 아니라면 리셋해준다.
			// 컨텍스트가 남아있는 상황도 가능하다. (외부에서 강제 실행했을 경우)
			if (State != StateType.Ready)
			{
				if (IsResettable == true)
				{
					Reset();
				}
				else
				{
					Debug.LogError("Chore.Execute(): Unresettable Chore: " + InternalName);
					return false;
				}
			}

			State = StateType.Executing;
			// Naming happens after any Reset, so routines[0] is the bottom routine of the fresh
			// stack; its runtime type name is used when no name was given.
			SetDefaultInternalName();
			Signal = null;
			Scheduler = scheduler;

			Scheduler.Schedule(this);
			return true;
		}

		public bool Cancel()
		{
			// 스스로의 Trace 상에서 Cancel을 부를 때는 ForceCancel을 이용하도록...
			if (IsOnStack == true)
			{
				Debug.LogError("Chore.Cancel(): Self-Canceled: " + InternalName);
				return false;
			}

			if (IsExecuting == false)
				return false;

			Scheduler.CancelSchedule(this);
			Scheduler = null;
			FinishExecution(StateType.Canceled);
			return true;
		}

		/// <summary>
		/// From inside the chore's own step the exception unwinds through the routines' MoveNext
		/// calls to StepExecute, which marks the chore Canceled; from outside it behaves like
		/// Cancel.
		/// </summary>
		public bool ForceCancel()
		{
			if (IsOnStack == false)
				return Cancel();

			// 의도적으로 던져서 상위까지 정리될 수 있도록...
			throw new ChoreCancelException();
		}

		/// <summary>
		/// Cancels a running chore, then sets Ready and pushes a fresh enumerator from the factory;
		/// without a factory it logs an error and changes nothing.
		/// </summary>
		public void Reset()
		{
			// 처음 상태면 리셋도 필요 없음
			if (State == StateType.Ready)
				return;

			if (IsResettable == false)
			{
				Debug.LogError("Chore.Reset(): Unresettable Chore: " + InternalName);
				return;
			}

			Cancel();
			State = StateType.Ready;
			AddContext(factoryFunc());
		}

		/// <summary>
		/// Same reset rules as Execute, but the chore goes to the current scheduler's CustomExecute
		/// with CustomHosting set, and later steps are driven by CustomUpdate.
		/// </summary>
		public bool CustomExecute()
		{
			if (IsExecuting)
				return false;

			// 처음 실행하는 것이 아니라면 리셋해준다.
			if (State != StateType.Ready)
			{
				if (IsResettable == true)
				{
					Reset();
				}
				else
				{
					Debug.LogError("Chore.CustomExecute(): Unresettable Chore: " + InternalName);
					return false;
				}
			}

			State = StateType.Executing;
			SetDefaultInternalName();
			CustomHosting = true;
			CustomUpdatable = false;
			Signal = null;
			Scheduler = CordExtMethod.GetChoreScheduler(Cord.Current);

			Scheduler.CustomExecute(this);
			return true;
		}

		public void CustomUpdate()
		{
			if (IsExecuting == false)
				return;

			if (CustomHosting == false)
			{
				Debug.LogError("Chore.CustomUpdate(): Only can be called for the chore executed by CustomExecute().");
				return;
			}

			if (CustomUpdatable == false)
				return;

			Scheduler.CustomExecute(this);
		}

		//-----------------------------------------------------------------------------
		// internal methods

		internal YieldType StepExecute()
		{
			YieldType yielded = YieldType.Done;

			try
			{
				yielded = DoStepExecute();
			}
			catch (ChoreCancelException)
			{
				// 상위 레벨까지 가면서 적절히 정리
				IsOnStack = false;
				Scheduler = null;
				FinishExecution(StateType.Canceled);
			}
			catch (Exception ex)
			{
				// The exception is logged and not rethrown, so the step reports the initial Done;
				// IsOnStack is reset by hand because FinishStepExecution was skipped.
				Debug.LogException(ex);

				// 상위 Chore들이 문제가 되지 않도록 스택 처리만 하고 계속 전달
				IsOnStack = false;
				Scheduler = null;
				FinishExecution(StateType.Canceled);
			}

			return yielded;
		}

		//-----------------------------------------------------------------------------
		// protected methods

		protected void SetFactory(Func<IEnumerator> func)
		{
			State = StateType.Ready;
			factoryFunc = func;
			AddContext(factoryFunc());
		}

		//-----------------------------------------------------------------------------
		// private methods

		private void SetDefaultInternalName()
		{
			if (InternalName.IsNullOrEmpty() == true)
			{
				InternalName = routines[0].GetType().FullName;
			}
		}

		/// <summary>
		/// Runs the top routine until something makes the chore wait. For example, if A yields
		/// enumerator B and B yields null, the stack becomes A,B and Update is returned; on the
		/// next step B resumes, and when B ends it is popped and A continues in the same step.
		/// </summary>
		private YieldType DoStepExecute()
		{
			IsOnStack = true;

			while (routines.Count > 0)
			{
				// 외부 실행에 의해 아직 Signal을 받지 못했다면 거기서 실행이 시작하게 됨
				if (Signal != null)
				{
					// A pending signal that is still untriggered means the chore was stepped
					// early; the step returns Signal again without advancing any routine.
					if (Signal.IsTriggered == false)
					{
						Debug.LogError("Chore.StepExecute(): Executed while Signal is not triggered: " + Signal.GetType().Name);
						return FinishStepExecution(YieldType.Signal);
					}

					Signal = null;
				}

				//----------------------------------------------------------
				// 루틴 실행

				IEnumerator current = routines.LastElement();

				// 루틴 종료 처리
				if (current.MoveNext() == false)
				{
					RemoveCurrentContext();
				}
				else
				{
					object obj = current.Current;

					// 새로운 컨텍스트 삽입
					IEnumerator newRoutine = GetEnumerator(obj);
					if (newRoutine != null)
					{
						AddContext(newRoutine);
					}
					// Signal 등록
					else
					{
						Signal = obj as ChoreSignal;
						if (Signal != null)
						{
							if (Signal.IsTriggered == false)
							{
								return FinishStepExecution(YieldType.Signal);
							}
							else
							{
								Signal = null;
							}
						}
						else
						{
							ChoreInstruction instruction = obj as ChoreInstruction;
							if (instruction != null)
							{
								switch (instruction.Type)
								{
									case ChoreInstructionType.WaitForUpdate:
										return FinishStepExecution(YieldType.Update);

									case ChoreInstructionType.WaitForFixedUpdate:
										return FinishStepExecution(YieldType.FixedUpdate);

									case ChoreInstructionType.WaitForOnDisplaying:
										return FinishStepExecution(YieldType.OnDisplaying);

									case ChoreInstructionType.WaitForSeconds:
										// For example, TimeEx.Time at 10 and instruction.Time 2
										// give AwakeTime 12 and a Time yield.
										AwakeTime = TimeEx.Time + instruction.Time;
										return FinishStepExecution(YieldType.Time);

									case ChoreInstructionType.WaitForGameSeconds:
										// 계산 시점에서는 시간이 멈춰도 넘어가야 함
										AwakeTime = Time.time + instruction.Time;
										// GameSeconds is measured against Unity's Time.time
										// instead of TimeEx.Time.
										return FinishStepExecution(YieldType.GameTime);

									case ChoreInstructionType.BreakAllChain:
										// 일부러 망가뜨리기
										FinishExecution(StateType.Done);
										// BreakAllChain finishes the chore as Done at once,
										// discarding every routine on the stack, including callers
										// waiting on their nested routines.
										return FinishStepExecution(YieldType.Done);
								}
							}

							// Chore 실행 중첩 처리
							Chore chore = obj as Chore;
							// A nested chore is started if idle; if it is Done after that, the
							// loop goes on, otherwise this chore waits on a signal for that chore
							// finishing.
							if (chore != null)
							{
								if (chore.IsExecuting == false)
								{
									chore.Execute();
								}

								if (chore.IsDone == true)
									continue;

								Signal = WaitFor.Chore(chore);
								return FinishStepExecution(YieldType.Signal);
							}

							// Unity YieldInstructions are not understood here; like null or any
							// other unrecognised value, they only delay the chore by one Update.
							YieldInstruction yield = obj as YieldInstruction;
							if (yield != null)
							{
								Debug.LogError("Chore.StepExecute(): DO NOT Use Chore with UnityEngine.Coroutine/YieldInstruction together");
							}

							return FinishStepExecution(YieldType.Update);
						}
					}
				}
			}
			FinishExecution(StateType.Done);
			return FinishStepExecution(YieldType.Done);
		}

		private void ClearContext()
		{
			routines.Clear();
		}

		private void AddContext(IEnumerator routine)
		{
			routines.Add(routine);
		}

		private void RemoveCurrentContext()
		{
			routines.RemoveLast();
		}

		/// <summary>
		/// Each return from DoStepExecute goes through here, so IsOnStack is false before the
		/// scheduler sees the result.
		/// </summary>
		private YieldType FinishStepExecution(YieldType yield)
		{
			IsOnStack = false;
			return yield;
		}

		private void FinishExecution(StateType state)
		{
			ClearContext();
			CustomHosting = false;
			CustomUpdatable = false;
			Signal = null;
			State = state;
			if (OnFinished != null) OnFinished(this);
		}

		private IEnumerator GetEnumerator(object obj)
		{
			return obj as IEnumerator;
		}

		/// <summary>
		/// The context stack: index 0 is the bottom routine and the last element is the one being
		/// advanced.
		/// </summary>
		List< IEnumerator > routines = new List<IEnumerator>();
	}
}
