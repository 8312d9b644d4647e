/*
 * Fixed hosts, package name, platform keys, a manifest-path pattern and a file name that
 * ModuleCore uses for routing, page info and the translation data.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;



namespace SolvoMex.AndroidCore.Modules.PrincessConnectReDive
{
    // 这个类用于存储通用模块的一些常量
    [Obfuscation(Exclude = true, Feature = "renaming", ApplyToMembers = false)]
    class ModuleConstants
    {
        [Obfuscation(Exclude = true, Feature = "renaming")]
        public const string ModuleKey = "PrincessConnectReDive";

        // 缓存服务器
        public const string GameCacheServerHost = "priconne-redive.akamaized.net";

        // 游戏服务器
        public const string GameApiServerHost = "app.priconne-redive.jp";

        // 游戏节点服务器
        public const string GameNodeServerHost = "prdnode.priconne-redive.jp";

        // AppPackName 应用包名
        public static List<String> AppPackNames = new List<string>(new string[] { "jp.co.cygames.princessconnectredive" });

        /// <summary>
        /// Keys read from the translation file map, in this order. ModuleCore maps the URL platform
        /// names Windows or PC to pc and Android to android, while ios gets no such mapping there.
        /// </summary>
        public static List<String> GamePlatformList = new List<string>(new string[] { "pc", "android", "ios" });

        // 例：/dl/Resources/10006002/Jpn/AssetBundles/Android/manifest/manifest_assetmanifest
        // 例：/dl/Resources/10264000/Jpn/AssetBundles/Android/manifest/bdl_assetmanifest_0_of_1
        public static Regex Regex_GameFilePath_manifest = new Regex(@"\/dl\/Resources\/([\d]+)\/Jpn\/AssetBundles\/([^\/]+)\/manifest\/([^\/]+)");

        /// <summary>
        /// Name of the file in the module data folder that keeps the last TW_INFO received, along
        /// with its tag.
        /// </summary>
        public const string TW_INFO_FILE_NAME = "tw_info.json";
    }
}
