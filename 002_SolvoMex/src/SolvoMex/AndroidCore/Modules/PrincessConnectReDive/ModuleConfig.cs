/*
 * Holds the module's three on/off options, all on by default; the static constructor has Config
 * overwrite them from the saved settings for this namespace before first use.
 */
using System.Reflection;


namespace SolvoMex.AndroidCore.Modules.PrincessConnectReDive
{
    // 这个类用于存储通用模块的配置数据
    [Obfuscation(Exclude = true, Feature = "renaming")]
    class ModuleConfig
    {
        public static bool NetAccel = true;
        public static bool DataDownloadAccel = true;
        public static bool TranslateCN = true;

        static ModuleConfig()
        {
            Config.LoadModuleConfig(typeof(ModuleConfig).Namespace);
        }
    }
}
