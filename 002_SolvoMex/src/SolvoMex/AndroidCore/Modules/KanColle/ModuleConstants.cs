/*
 * Fixed names, paths and lists for the module; the cache paths are computed once from
 * Predefine.GameCacheBaseDirectory when the type initializes.
 */
namespace SolvoMex.AndroidCore.Modules.KanColle
{
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;

    [Obfuscation(Exclude = true, Feature = "renaming", ApplyToMembers = false)]
    internal class ModuleConstants
    {
        [Obfuscation(Exclude = true, Feature = "renaming")]
        public const string ModuleKey = "KanColle";

        public static List<string> AppPackNames = new List<string>() { "com.dmm.dmmlabo.kancolle" };

        public static string LocalResCacheDirectory = Path.Combine(Predefine.GameCacheBaseDirectory);
        /// <summary>
        /// Resolves to base/kcs/cache_check.json, inside the same kcs subfolder that GetResLocalDir
        /// uses for paths not starting with kcs.
        /// </summary>
        public static string GameCacheCheckSavePath = Path.Combine(LocalResCacheDirectory, "kcs", "cache_check.json");

        public const string GAME_SERVER_LIST_FILE_NAME = "game_servers.json";
        public const string PICTURE_BOOK_FILE_NAME = "picture_book.json";
        public const string WEBAPP_INFO_FILE_NAME = "webapp_info.json";

        public static string GadgetServerAddr = "203.104.209.7";

        public static List<string> NeedCacheApiPathList = new List<string>() 
        {
            "/kcsapi/api_start2",
            "/kcsapi/api_start2/getData"
        };

        /// <summary>
        /// Files only the list's own download server serves.
        /// </summary>
        public static List<string> InNewServerStaticPathList = new List<string>();

        public static List<string> NoCacheStaticPathList = new List<string>() 
        {
            "/kca/version.json",
            "/gadget/js/kcs_const.js",
            "/gadget_html5/js/kcs_const.js"
        };
    }
}
