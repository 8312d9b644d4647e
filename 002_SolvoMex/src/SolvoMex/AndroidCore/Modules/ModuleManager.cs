using System;
using System.Collections.Generic;
using Android.Content;

namespace SolvoMex.AndroidCore.Modules
{
    /// <summary>
    /// The running modules, one for each key below ModuleKeys.Max; the order of the map is the
    /// order in which the proxy offers them a request.
    /// </summary>
    internal static class ModuleManager
    {
        static readonly object ReloadLock = new object();
        static IDictionary<ModuleKeys, ModuleCoreBase> _ModuleMap = new Dictionary<ModuleKeys, ModuleCoreBase>();

        public static IDictionary<ModuleKeys, ModuleCoreBase> ModuleMap
        {
            get { return _ModuleMap; }
        }

        /// <summary>
        /// Creates Modules.&lt;Key&gt;.ModuleCore for each key by name, closes the old modules and
        /// starts the new. A module whose class is not in this build is left out.
        /// </summary>
        public static void ReloadModules(ContextWrapper conw)
        {
            lock (ReloadLock)
            {
                var modules = new Dictionary<ModuleKeys, ModuleCoreBase>();
                for (var key = (ModuleKeys)0; key < ModuleKeys.Max; key++)
                {
                    var type = typeof(ModuleManager).Assembly.GetType(typeof(ModuleManager).Namespace + "." + key + ".ModuleCore");
                    if (type != null)
                    {
                        modules[key] = (ModuleCoreBase)Activator.CreateInstance(type, key.ToString());
                    }
                }

                var old_modules = _ModuleMap;
                _ModuleMap = modules;
                foreach (var module in old_modules.Values)
                {
                    module.Close();
                }
                foreach (var module in modules.Values)
                {
                    module.Start();
                }
            }
        }
    }
}
