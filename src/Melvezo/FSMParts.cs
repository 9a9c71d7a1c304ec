/*
 * Base classes for objects an FSM context holds in part fields. Each part receives its Fsm
 * back-reference from FSM.Assemble; Formal parts also receive the context and are set up by the
 * FSM, while the parameterised FSMPart variants are set up by their owner with their arguments.
 * Every Setup variant follows one sequence: Cleanup, Inject, OnSetup, and on success Register and
 * IsInitialized.
 */
namespace Melvezo
{
    /// <summary>
    /// FSM 부품의 기반 클래스
    /// </summary>
    public abstract class FSMPartBase : EntityBase
    {
        public FSM Fsm { get; set; }
    }

    public abstract class FSMPart : FSMPartBase, IResettableEntity
    {
        public void Setup()
        {
            Cleanup();
            EntitySystem.Inject(this);

            // When OnSetup returns false, the injection is undone with OnCleanup and Uninject. The
            // part is neither registered nor marked initialized.
            if (OnSetup() == false)
            {
                OnCleanup();
                EntitySystem.Uninject(this);
            }
            else
            {
                EntitySystem.Register(this);
                IsInitialized = true;
            }
        }

        protected abstract bool OnSetup();
    }

    /// <summary>
    /// 매개변수 하나로 초기화되는 FSM 부품.
    /// </summary>
    /// <typeparam name="T1"></typeparam>
    public abstract class FSMPart<T1> : FSMPartBase, IResettableEntity<T1>
    {
        public void Setup(T1 arg1)
        {
            Cleanup();
            EntitySystem.Inject(this);

            if (OnSetup(arg1) == false)
            {
                OnCleanup();
                EntitySystem.Uninject(this);
            }
            else
            {
                EntitySystem.Register(this);
                IsInitialized = true;
            }
        }

        protected abstract bool OnSetup(T1 arg1);
    }

    public abstract class FSMPart<T1, T2> : FSMPartBase, IResettableEntity<T1, T2>
    {
        public void Setup(T1 arg1, T2 arg2)
        {
            Cleanup();
            EntitySystem.Inject(this);

            if (OnSetup(arg1, arg2) == false)
            {
                OnCleanup();
                EntitySystem.Uninject(this);
            }
            else
            {
                EntitySystem.Register(this);
                IsInitialized = true;
            }
        }

        protected abstract bool OnSetup(T1 arg1, T2 arg2);
    }

    public abstract class FSMPart<T1, T2, T3> : FSMPartBase, IResettableEntity<T1, T2, T3>
    {
        public void Setup(T1 arg1, T2 arg2, T3 arg3)
        {
            Cleanup();
            EntitySystem.Inject(this);

            if (OnSetup(arg1, arg2, arg3) == false)
            {
                OnCleanup();
                EntitySystem.Uninject(this);
            }
            else
            {
                EntitySystem.Register(this);
                IsInitialized = true;
            }
        }

        protected abstract bool OnSetup(T1 arg1, T2 arg2, T3 arg3);
    }

    /// <summary>
    /// Context 객체를 참조하는 FSM 부품의 기반 클래스
    /// </summary>
    public abstract class FormalFSMPartBase : FSMPartBase, IResettableEntity
    {
        public abstract void SetContext(object context);

        public void Setup()
        {
            // FSM.Assemble calls SetContext before this Setup, so OnSetup can already use Context.
            Cleanup();
            EntitySystem.Inject(this);

            if (OnSetup() == false)
            {
                OnCleanup();
                EntitySystem.Uninject(this);
            }
            else
            {
                EntitySystem.Register(this);
                IsInitialized = true;
            }
        }

        protected abstract bool OnSetup();
    }

    public abstract class FormalFSMPart<TContext> : FormalFSMPartBase where TContext : class
    {
        public TContext Context { get; protected set; }

        public override void SetContext(object context)
        {
            // The as cast yields null when the context is not a TContext, so Context becomes null
            // and no exception is thrown.
            Context = context as TContext;
        }
    }

}
