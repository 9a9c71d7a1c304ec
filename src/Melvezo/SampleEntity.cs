/*
 * Example entity that brackets its Initialize and Setup with explicit begin and end calls. A
 * negative first Setup argument revokes the setup instead of ending it.
 */
using JetBrains.Annotations;

namespace Melvezo
{
    [UsedImplicitly]
    public class SampleEntity : EntityBase
    {
        public SampleEntity()
        {
        }

        public void Initialize(int arg1, bool arg2)
        {
            BeginInitialize();

            EndInitialize();
        }

        public void Setup(int arg1, bool arg2)
        {
            BeginSetup();

            if (arg1 < 0)
            {
                RevokeSetup();
                return;
            }

            EndSetup();
        }

        protected override void OnCleanup()
        {
        }
    }
}
