/*
 * Checks what the launched activity leaves on the shared app: the bridge's first answers, the
 * folders made at start, and how a module's event is named for the analytics SDK.
 */
using System.IO;
using SolvoMex.AndroidCore;
using Xunit;

namespace SolvoMex.Tests
{
    [Collection("app")]
    public class AppStartTests
    {
        readonly AppHostFixture app;

        public AppStartTests(AppHostFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void StartedActivityAnswersTheBridgeAndMadeItsFolders()
        {
            Assert.Same(app.Activity, MainActivity.Self);
            Assert.Equal("1.0.0.7", app.Call("Core.GetVersionString()"));
            // Nobody has signed in yet, so the user info is only the NoLogin flag.
            Assert.Equal("{\"NoLogin\":true}", app.Call("Core.GetUserInfo()"));
            Assert.True(File.Exists(Path.Combine(app.DataDirectory, "external", "files", "GameCache", ".nomedia")));
            Assert.True(File.Exists(Path.Combine(app.DataDirectory, "external", "files", "error.log")));
        }

        [Fact]
        public void ModuleEventReachesTheAnalyticsSdkUnderTheModulesId()
        {
            // The module key "Global" reaches the SDK as the id ModuleGlobal, followed by the
            // event's name.
            AppAnalyticsService.onEvent("Global", AppAnalyticsService.Events.MatchHttpRule);
            Assert.Contains("event ModuleGlobal MATCH_HTTP_RULE", TalkingDataSdk.Recorded.Calls);
        }
    }
}
