namespace Melvezo
{
    /// <summary>
    /// Reusable in place: each Setup cleans up the previous state before setting up again.
    /// </summary>
    public abstract class ResettableEntity : EntityBase, IResettableEntity
    {
        protected ResettableEntity()
        {
        }

        public void Setup()
        {
            // Stopped yet. Cleanup immediately.
            Cleanup();

            //! Entity is just constructored.
            EntitySystem.Inject(this);

            // A false return leaves the entity injected but not registered; it is uninjected again
            // and stays uninitialized.
            if (OnSetup() == false)
            {
                //! Outer device may call Cleanup(). It should be inactivated again.
                OnCleanup();
                EntitySystem.Uninject(this);
                return;
            }

            EntitySystem.Register(this);

            IsInitialized = true;
        }

        protected abstract bool OnSetup();
    }

    public abstract class ResettableEntity<T1> : EntityBase, IResettableEntity<T1>
    {
        protected ResettableEntity()
        {
        }

        public void Setup(T1 arg1)
        {
            // Stopped yet. Cleanup immediately.
            Cleanup();

            //! Entity is just constructored.
            EntitySystem.Inject(this);

            if (OnSetup(arg1) == false)
            {
                //! Outer device may call Cleanup(). It should be inactivated again.
                OnCleanup();
                EntitySystem.Uninject(this);
                return;
            }

            EntitySystem.Register(this);

            IsInitialized = true;
        }

        protected abstract bool OnSetup(T1 arg1);
    }

    public abstract class ResettableEntity<T1, T2> : EntityBase, IResettableEntity<T1, T2>
    {
        protected ResettableEntity()
        {
        }

        public void Setup(T1 arg1, T2 arg2)
        {
            // Stopped yet. Cleanup immediately.
            Cleanup();

            //! Entity is just constructored.
            EntitySystem.Inject(this);

            if (OnSetup(arg1, arg2) == false)
            {
                //! Outer device may call Cleanup(). It should be inactivated again.
                OnCleanup();

                EntitySystem.Uninject(this);
                return;
            }

            EntitySystem.Register(this);

            IsInitialized = true;
        }

        protected abstract bool OnSetup(T1 arg1, T2 arg2);
    }

    public abstract class ResettableEntity<T1, T2, T3> : EntityBase, IResettableEntity<T1, T2, T3>
    {
        protected ResettableEntity()
        {
        }

        public void Setup(T1 arg1, T2 arg2, T3 arg3)
        {
            // Stopped yet. Cleanup immediately.
            Cleanup();

            //! Entity is just constructored.
            EntitySystem.Inject(this);

            if (OnSetup(arg1, arg2, arg3) == false)
            {
                //! Outer device may call Cleanup(). It should be inactivated again.
                OnCleanup();

                EntitySystem.Uninject(this);
                return;
            }

            EntitySystem.Register(this);

            IsInitialized = true;
        }

        protected abstract bool OnSetup(T1 arg1, T2 arg2, T3 arg3);
    }
}
