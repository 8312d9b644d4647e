/*
 * Holds fixed names for the Global module: its key, the file names it reads, the data directory
 * derived from the key, and a list of rule tags that AppGenericRuleManager.Load skips. The list
 * starts empty, and nothing here adds to it.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Webkit;
using Android.Content.PM;
using SolvoMex.AndroidCore.Modules;
using System.Reflection;

namespace SolvoMex.AndroidCore.Modules.Global
{
    // 全局模块常量
    #pragma warning disable 1591
    [Obfuscation(Exclude = true, Feature = "renaming", ApplyToMembers = false)]
    class ModuleConstants
    {
        // 注意要和模块目录名匹配
        [Obfuscation(Exclude = true, Feature = "renaming")]
        public const string ModuleKey = "Global";

        /// <summary>
        /// Built once from the document base directory, "data", the module data version string and
        /// "Global", giving &lt;base&gt;/data/&lt;version&gt;/Global. AppGenericRuleManager reads
        /// and writes its disable file here.
        /// </summary>
        public static string ModuleDataPath = System.IO.Path.Combine(Predefine.DocumentBaseDirectory, "data", ModuleCoreBase.ModuleDataVersionString, ModuleConstants.ModuleKey);

        // 服务器列表文件名
        public const string SERVER_LIST_FILE_NAME = "servers.json";

        // 主机规则文件名
        public const string HOST_RULE_FILE_NAME = "host_rule.json";

        // 应用通用规则文件名
        public const string APP_GENERIC_RULE_FILE_NAME = "app_generic_rule.json";

        // 应用黑名单
        public const string BLACK_APP_LIST_FILE_NAME = "black_app_list.json";

        // 应用规则禁用配置
        public const string APP_GENERIC_DISABLE_CONFIG_FILE_NAME = "app_generic_disable_config";

        // 已经退役不再需要的规则标签key
        public static List<string> ExcludedOldRuleTags = new List<string>();
    }
}
