/*
 * Groups modules registered through GameSystem at default priority so they can be unregistered
 * together. Instances are kept in Modules, and names of dynamically registered modules are kept in
 * ModuleNames, recorded only when registration returns a module.
 */
using System.Collections.Generic;

namespace Melvezo
{
    public class ModuleSet
    {
        public List<IModule> Modules = new List<IModule>();
        public List<string> ModuleNames = new List<string>();

        public void Register(IModule module)
        {
            Modules.Add(module);
            GameSystem.RegisterModule(module, ModulePriority.Default);
        }

        public IModule Register(string moduleName)
        {
            var module = GameSystem.DynamicRegisterModule(moduleName, ModulePriority.Default);
            if (module != null)
                ModuleNames.Add(moduleName);

            return module;
        }

        /// <summary>
        /// Unregisters in reverse registration order, instances first and then dynamic names, and
        /// empties both lists.
        /// </summary>
        public void UnregisterAll()
        {
            for (int i = Modules.Count - 1; 0 <= i; --i)
                GameSystem.UnregisterModule(Modules[i]);
            Modules.Clear();

            for (int i = ModuleNames.Count - 1; 0 <= i; --i)
                GameSystem.DynamicUnregisterModule(ModuleNames[i]);
            ModuleNames.Clear();
        }
    }
}
