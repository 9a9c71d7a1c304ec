/*
 * Provides base classes for entities that are recycled through a single shared Pool. Spawn takes
 * an instance from the pool and runs Setup, which cleans, injects and calls the subclass's
 * OnSetup. On success Setup registers the entity and marks it initialized; on failure it undoes
 * the work with OnCleanup and Uninject. Despawn and DespawnThis raise the static IsDespawning flag
 * so the overridden Cleanup runs base cleanup, then hand the instance back to the pool. Cleanup
 * called without that flag logs an error and skips base cleanup.
 */
using UnityEngine;

namespace Melvezo
{
    public abstract class PoolableEntityBase : EntityBase
    {
        protected PoolableEntityBase()
        {
        }

        /// <summary>
        /// The flag is reset in both branches, so one despawn allows exactly one base cleanup.
        /// </summary>
        public override void Cleanup()
        {
            if (!IsDespawning)
            {
                Debug.LogError($"PoolableEntity.Cleanup(): Use Despawn() instead of Cleanup(). This is PoolableEntity: {GetType().FullName}");
                IsDespawning = false;
                return;
            }

            IsDespawning = false;
            base.Cleanup();
        }

        /// <summary>
        /// Static on the non-generic base, so every poolable type shares this one Pool instance.
        /// </summary>
        protected static Pool Pool = new Pool();

        /// <summary>
        /// Static rather than per instance. It is cleared before base.Cleanup runs, so a poolable
        /// Cleanup reached from inside that base cleanup sees it as false.
        /// </summary>
        protected static bool IsDespawning = false;

        /// <summary>
        /// Null input is ignored. Taking the argument by ref lets this null the caller's variable
        /// once the entity is back in the pool.
        /// </summary>
        public static void Despawn<T>(ref T e)
            where T : PoolableEntityBase
        {
            if (e == null)
            {
                return;
            }

            IsDespawning = true;
            e.Cleanup();
            Pool.Despawn(e);
            e = null;
        }

        /// <summary>
        /// Runs the same steps as Despawn, but the caller's reference stays set after the entity is
        /// pooled.
        /// </summary>
        public static void DespawnThis(PoolableEntityBase e)
        {
            if (e == null)
            {
                return;
            }

            IsDespawning = true;
            e.Cleanup();
            Pool.Despawn(e);
        }
    }

    public abstract class PoolableEntity<T> : PoolableEntityBase
        where T : EntityBase, new()
    {
        protected PoolableEntity()
        {
        }

        /// <summary>
        /// The cast assumes T is the deriving class itself, as in SamplePoolableEntity; otherwise
        /// pe is null.
        /// </summary>
        public static T Spawn()
        {
            T e = Pool.Spawn<T>();
            PoolableEntity<T> pe = e as PoolableEntity<T>;
            pe.Setup();
            return e;
        }

        private void Setup()
        {
            // Stopped yet. Cleanup immediately.
            Cleanup();

            //! Entity is just constructored.
            EntitySystem.Inject(this);

            // On failure the entity is neither registered nor marked initialized, yet Spawn still
            // returns it.
            if (OnSetup() == false)
            {
                //! Outer device may call Cleanup(). It should be inactivated again.
                OnCleanup();
                EntitySystem.Uninject(this);
                return;
            }

            // Registration comes only after injection and a successful OnSetup, and IsInitialized
            // is set last.
            EntitySystem.Register(this);

            IsInitialized = true;
        }

        protected abstract bool OnSetup();
    }

    public abstract class PoolableEntity<T, T1> : PoolableEntityBase
        where T : EntityBase, new()
    {
        protected PoolableEntity()
        {
        }

        /// <summary>
        /// Same flow as the other Spawn overloads, passing the argument to OnSetup.
        /// </summary>
        public static T Spawn(T1 arg1)
        {
            T e = Pool.Spawn<T>();
            PoolableEntity<T, T1> pe = e as PoolableEntity<T, T1>;
            pe.Setup(arg1);
            return e;
        }

        private void Setup(T1 arg1)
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

    public abstract class PoolableEntity<T, T1, T2> : PoolableEntityBase
        where T : EntityBase, new()
    {
        protected PoolableEntity()
        {
        }

        /// <summary>
        /// Same flow as the other Spawn overloads, passing both arguments to OnSetup.
        /// </summary>
        public static T Spawn(T1 arg1, T2 arg2)
        {
            T e = Pool.Spawn<T>();
            PoolableEntity<T, T1, T2> pe = e as PoolableEntity<T, T1, T2>;
            pe.Setup(arg1, arg2);
            return e;
        }

        private void Setup(T1 arg1, T2 arg2)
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

    public abstract class PoolableEntity<T, T1, T2, T3> : PoolableEntityBase
        where T : EntityBase, new()
    {
        protected PoolableEntity()
        {
        }

        /// <summary>
        /// Same flow as the other Spawn overloads, passing all three arguments to OnSetup.
        /// </summary>
        public static T Spawn(T1 arg1, T2 arg2, T3 arg3)
        {
            T e = Pool.Spawn<T>();
            PoolableEntity<T, T1, T2, T3> pe = e as PoolableEntity<T, T1, T2, T3>;
            pe.Setup(arg1, arg2, arg3);
            return e;
        }

        private void Setup(T1 arg1, T2 arg2, T3 arg3)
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
