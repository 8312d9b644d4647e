/*
 * Holds the module switches as static fields. The static constructor sets defaults, then lets
 * Config.LoadModuleConfig override them by namespace.
 */
namespace SolvoMex.AndroidCore.Modules.KanColle
{
    using System.Reflection;

    [Obfuscation(Exclude = true, Feature = "renaming")]
    internal class ModuleConfig
    {
        static ModuleConfig()
        {
            UseRemoteCache = true;
            UseNetAccelAndAvoidError = true;
            LocalHack_UseFullBook = false;
            AutoDownloadCache = true;
            Config.LoadModuleConfig(typeof(ModuleConfig).Namespace);
            // Assigned after loading, so a configured value for this switch never takes effect.
            UseNetAccelAndAvoidError = true;
        }


        public static bool UseRemoteCache;
        public static bool UseNetAccelAndAvoidError;
        public static bool LocalHack_UseFullBook;
        public static bool AutoDownloadCache;
    }
}
