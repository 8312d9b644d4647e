/*
 * Gathers the fixed values the module shares: its key, the names of two local data files under the
 * module data folder, a one-day browser cache lifetime, the app packages probed for the info page
 * icon, some API paths and a pattern for timestamped asset paths.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;

namespace SolvoMex.AndroidCore.Modules.GranblueFantasy
{
	[Obfuscation(Exclude = true, ApplyToMembers = false, Feature = "renaming")]
	class ModuleConstants
	{
		// 给混淆器使用 设置此字段不被混淆
		[Obfuscation(Exclude = true, Feature = "renaming")]
		public const string ModuleKey = "GranblueFantasy";

		public const string CN_INFO_FILE_NAME = "cn_info.data";

		public const string API_NO_REDIRECT_RULE_FILE_NAME = "api_no_redirect_rule.json";

		/// <summary>
		/// 浏览器请求的资源缓存过期时间 1天
		/// </summary>
		public const uint BrowserResCacheTime = 60 * 60 * 24 * 1;

		/// <summary>
		/// Order matters: GetModulePageInfo starts from the first entry, and a later installed
		/// package replaces an earlier one.
		/// </summary>
		public static List<string> AppPackNames = new List<string>()
		{
			"jp.mbga.a12016007.lite",
			"com.dena.skyleap"
		};

		/// <summary>
		/// 不需要并发发送的API请求路径
		/// </summary>
		public static List<string> NoNeedMultiThreadSendPathStarts = new List<string>{
			"/quest/check_quest_start/",
			"/quest/decks_info/"
		};

		/// <summary>
		/// 判断路径是否为带时间戳的游戏文件
		/// 包括图片和CSS/JS等等
		/// 样例：/assets/1479982800/img/sp/cards/nanoblast.jpg
		/// 样例：/assets/1478486400/css/style_common.css
		/// </summary>
		public static Regex Regex_PathIsHaveTimeGameCacheFile = new Regex(@"^\/assets\/\d+\/.*");
	}
}
