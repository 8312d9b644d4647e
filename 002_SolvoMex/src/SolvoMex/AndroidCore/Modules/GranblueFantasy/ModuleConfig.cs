/*
 * Static module switches with defaults. The first use of the class runs Config.LoadModuleConfig
 * with this class's namespace name.
 */
namespace SolvoMex.AndroidCore.Modules.GranblueFantasy
{
	[System.Reflection.Obfuscation(Exclude = true, Feature = "renaming")] //对单个类型禁用
	public static class ModuleConfig
    {

        public static bool UseRemoteCache = true;
        public static bool UseNetAccel = true;
        public static bool TranslateCN = false;

		static ModuleConfig()
        {
            Config.LoadModuleConfig(typeof(ModuleConfig).Namespace);
        }

    }
}
