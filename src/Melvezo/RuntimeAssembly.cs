/*
 * Keeps a compiled script assembly and an AssemblyCatalog in step. Initialize registers the
 * module, entity and immediate-code base types, then builds, loads and catalogs the assembly. A
 * SourceChanged message records its path and, after waiting on WaitFor.Seconds(0.3f), calls
 * Reload. Reload rebuilds in memory and, only when a different assembly comes back, recatalogs it,
 * swaps each running module whose type the catalog lists for a new instance, and re-injects
 * modules. It then runs immediate code and dispatches Reloaded with the collected paths. Outside
 * the editor the catalog forwards to GameSystem's shared catalog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Melvezo
{
    public class RuntimeAssembly
    {
        public class Reloaded : MessageBase
        {
            public List<string> ChangedSources;
        }

        public class SourceChanged : MessageBase
        {
            public string Path;
        }

        public DateTime MinSourceModTime;
        public DllBuilderSetting Setting = new DllBuilderSetting();
        public AssemblyCatalog Catalog = new AssemblyCatalog();

        List<string> changedSources = new List<string>();

        public bool IsInitialized { get; private set; }

        public Assembly Dll { get; private set; }

        /// <summary>
        /// An initialized instance returns true at once; otherwise IsInitialized is set only after
        /// build, load and catalog all succeed, so a failed call can be made again.
        /// </summary>
        public bool Initialize(DllBuilderSetting setting)
        {
            if (IsInitialized) return true;
            PrepareCatalog();

            PrepareBuilder(setting);
            if (!Build(false)) return false;

            var newAssembly = Load();
            // Cataloging runs only when Load yields an assembly different from the current Dll.
            if (Dll != newAssembly) { Dll = newAssembly; Catalog.Build(newAssembly); }

            InitializeSourceWatch();

            IsInitialized = true; return true;
        }

        public void Cleanup()
        {
            if (!IsInitialized) return;

            CleanupSourceWatch();
            // Clear also drops Head, which PrepareCatalog sets again on the next Initialize.
            Catalog.Clear();

            IsInitialized = false;
        }

        public bool Reload()
        {
            if (!IsInitialized) return false;

            if (!Build(true)) return false;

            var newAssembly = Load();
            // An unchanged assembly returns true here without dispatching Reloaded or clearing
            // changedSources, so those paths carry over into the next reload, as they do when
            // Build fails.
            if (Dll == newAssembly) return true;
            Dll = newAssembly; Catalog.Build(newAssembly);

            ReplaceModules();
            Reinjection();

            ExecuteImmediateCode();

            new Reloaded() { ChangedSources = changedSources }.Dispatch(null);
            // The message holds this same list instance, so anyone who keeps it sees it emptied
            // here.
            changedSources.Clear();

            return true;
        }

        [Handler(ChoreScheme.SingleReboot)]
        IEnumerator Handler(RuntimeAssembly.SourceChanged msg)
        {
            // The path is recorded before the wait, so every change seen since the last successful
            // reload counts toward the immediate-code check.
            changedSources.Add(msg.Path);

            yield return WaitFor.Seconds(0.3f);

            Reload();
        }

        private void PrepareCatalog()
        {
            Catalog.Add<IModule>();
            Catalog.Add<EntityBase>();
            Catalog.Add<ImmediateCodeBase>();
            // With Head set, Catalog.Build returns at once, and all catalog reads come from
            // GameSystem.AssemblyCatalog instead of the loaded Dll.
            if (!Application.isEditor) Catalog.Head = GameSystem.AssemblyCatalog;
        }

        private void ReplaceModules()
        {
            // PrepareCatalog registered IModule; the indexer would throw KeyNotFoundException
            // without that entry.
            var catalog = Catalog.ImplementedTypes[typeof(IModule)];
            foreach (var pair in catalog)
            {
                var moduleType = pair.Value;
                var module = GameSystem.ModuleManager.Find(moduleType.Name);
                if (module == null) continue;

                // Whatever priority the old module had, the new instance from the new assembly is
                // registered with ModulePriority.Default.
                GameSystem.UnregisterModule(module);
                module = Catalog.Create<IModule>(moduleType.Name);
                GameSystem.RegisterModule(module, ModulePriority.Default);
            }
        }

        private void Reinjection()
        {
            var modules = GameSystem.ModuleManager.Modules;
            // Every registered module is re-injected, not only the replaced ones.
            for (int i = 0; i < modules.Count; ++i)
            {
                var moduleInfo = modules[i];
                GameSystem.TypeCatalog.Inject(moduleInfo.Module);
            }
        }

        private void PrepareBuilder(DllBuilderSetting setting)
        {
            Setting = setting;
        }

        private bool Build(bool inMemory)
        {
            return false;
        }

        private Assembly Load()
        {
            return null;
        }

        private Assembly LoadAssemblyByBinary(string path)
        {
            var binary = File.ReadAllBytes(path);
            return Assembly.Load(binary);
        }

        private void InitializeSourceWatch() { }

        private void CleanupSourceWatch() { }

        private void ExecuteImmediateCode()
        {
            if (!CheckImmediateCodeModified()) return;

            var catalog = Catalog.InhertedTypes[typeof(ImmediateCodeBase)];
            foreach (var pair in catalog)
            {
                var moduleType = pair.Value;
                // Each subclass is created by simple name from the same inherited table, then
                // injected, run, cleaned up and uninjected in mirrored order.
                var immCode = Catalog.Create<ImmediateCodeBase>(moduleType.Name);

                GameSystem.TypeCatalog.Inject(immCode);
                AssetInjector.Inject(immCode);

                immCode.Run();
                immCode.Cleanup();

                AssetInjector.Uninject(immCode);
                GameSystem.TypeCatalog.Uninject(immCode);
            }
        }

        private bool CheckImmediateCodeModified()
        {
            for (int i = 0; i < changedSources.Count; ++i)
            {
                var path = changedSources[i];
                // A path such as "Scripts/MyImmediateCode.cs" matches in any letter case.
                if (path.EndsWith("ImmediateCode.cs", StringComparison.OrdinalIgnoreCase)) return true;
            }

            return false;
        }

        private void TransferField(System.Object from, System.Object to)
        {
            var fromType = from.GetType();
            var toType = to.GetType();
            // On the source type, GetFields with these flags returns its own private fields and
            // public inherited ones, but not private fields declared on its base classes.
            var fromFields = fromType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (var field in fromFields)
            {
                var value = field.GetValue(from);
                var toField = toType.GetField(field.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (toField == null) continue;
                if (field.FieldType != toField.FieldType) continue;
                toField.SetValue(to, value);
            }
        }
    }
}
