/*
 * Minimal example entities for each lifecycle base: a disposable entity, a resettable one taking
 * two ints, a poolable one taking a bool, and a disposable one that owns a resettable child
 * through a [Part] field.
 */
using JetBrains.Annotations;

using UnityEngine;

namespace Melvezo
{
    [UsedImplicitly]
    public class SampleDisposableEntity : DisposableEntity
    {
        public SampleDisposableEntity()
        {
        }

        protected override bool OnInitialize()
        {
            Debug.Log("SampleDisposableEntity.OnInitialize(): Hello");
            return true;
        }

        protected override void OnCleanup()
        {
        }
    }

    [UsedImplicitly]
    public class SampleResettableEntity : ResettableEntity<int, int>
    {
        public SampleResettableEntity()
        {
        }

        protected override bool OnSetup(int arg1, int arg2)
        {
            // A negative first argument makes Setup undo injection and leave the entity
            // uninitialized.
            if (arg1 < 0)
            {
                return false;
            }

            // The ints are appended to the string one after the other, so (3, 4) logs 34, not 7.
            Debug.Log("SampleResettableEntity.OnSetup(): " + arg1 + arg2);
            return true;
        }

        protected override void OnCleanup()
        {
        }
    }

    [UsedImplicitly]
    public class SamplePoolableEntity : PoolableEntity<SamplePoolableEntity, bool>
    {
        public SamplePoolableEntity()
        {
        }

        protected override bool OnSetup(bool value)
        {
            return true;
        }

        protected override void OnCleanup()
        {
        }
    }

    [UsedImplicitly]
    public class SamplePartUsage : DisposableEntity<int>
    {
        public SamplePartUsage()
        {
        }

        protected override bool OnInitialize(int value)
        {
            // PartCatalog.Inject fills s when it is null, because SampleResettableEntity has a
            // public parameterless constructor.
            s.Setup(value, value);
            return true;
        }

        protected override void OnCleanup()
        {
        }

        [Part]
        private SampleResettableEntity s;
    }
}
