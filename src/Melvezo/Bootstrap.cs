/*
 * Supplies default startup hooks that a derived bootstrap overrides stage by stage. Most hooks do
 * nothing by default. Three stages do work: initializing the platform and game systems, parsing
 * the default serializer routine, and registering dev variable groups with the watcher.
 */
using JetBrains.Annotations;
using UnityEngine.Scripting;

namespace Melvezo
{
    [UsedImplicitly, Preserve]
    public abstract class Bootstrap : IBootstrap
    {
        protected Bootstrap()
        {
        }

        public virtual void BeginHook()
        {
        }

        public virtual void EndHook()
        {
        }

        public virtual void InitializeSystem()
        {
            // Platform is initialized before GameSystem, so overrides that call base keep this
            // order.
            Platform.Initialize();
            GameSystem.Initialize();
        }

        public virtual void InitializeEnvironment()
        {
        }

        public virtual void InitializeAssemblyCatalog(AssemblyCatalog catalog)
        {
        }

        public virtual void InitializeSerializer(MessageSerializer serializer)
        {
            serializer.Parse<DefaultSerializeRoutine>();
        }

        public virtual void InitializeWatcher()
        {
            GameSystem.Watcher.RegisterDevVariableGroups();
        }

        public virtual void InitializeModule()
        {
        }
    }
}
