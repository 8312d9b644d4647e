/*
 * Wraps the TCAgent analytics calls. Init must run first, after StaticData.MainContextWrapper is
 * set. After that, onLogin tags later reports with the user name, and onEvent sends events grouped
 * by module.
 */
using Com.Tendcloud.Tenddata;

namespace SolvoMex.AndroidCore
{
    class AppAnalyticsService
    {
        public static void Init()
        {
            TCAgent.LogOn = true;
            TCAgent.Init(StaticData.MainContextWrapper, "YOUR_TALKINGDATA_APP_ID", "DEFAULT");
            TCAgent.SetReportUncaughtExceptions(true);
        }
        public static void onLogin(string UserName)
        {
            TCAgent.OnLogin(UserName, TalkingDataProfileType.Registered, UserName);
            TCAgent.SetGlobalKV("USER_NAME", UserName);
        }
        public class Events
        {
            public const string MatchNativeRule = "MATCH_NATIVE_RULE";
            public const string MatchConnectRule = "MATCH_CONNECT_RULE";
            public const string MatchHttpRule = "MATCH_HTTP_RULE";
        }

        public static void onEvent(string ModuleKey, string EventKey)
        {
            // The module key is sent with a "Module" prefix, so the key "Http" goes out as
            // "ModuleHttp", paired with EventKey.
            TCAgent.OnEvent(StaticData.MainContextWrapper, "Module" + ModuleKey, EventKey);
        }
    }
}
