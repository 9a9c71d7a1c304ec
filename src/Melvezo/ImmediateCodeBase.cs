/*
 * Empty overridable Run and Cleanup hooks, called in order by
 * RuntimeAssembly.ExecuteImmediateCode.
 */
using UnityEngine;

namespace Melvezo
{
    public abstract class ImmediateCodeBase
    {
        protected ImmediateCodeBase() { }

        public virtual void Run() { }

        public virtual void Cleanup() { }
    }
}
