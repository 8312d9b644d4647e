using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using LitJson;
using SolvoMex.AndroidCore;
using SolvoMex.AndroidCore.Modules;
using Xunit;

namespace SolvoMex.Tests
{
    /// <summary>
    /// Sign-in, start-up initialisation, the Global module and the version check, against the
    /// server stand-in.
    /// </summary>
    [Collection("app")]
    public class ServerJobsTests
    {
        readonly AppHostFixture app;

        public ServerJobsTests(AppHostFixture app)
        {
            this.app = app;
            app.WaitInitialized(DateTime.MinValue);
        }

        [Fact]
        public void LoginShowsTheAccountExpiredAndRefusalsGiveTheirMessages()
        {
            // A blank password is refused before any server call, and the refusal message comes
            // back in the bridge's answer.
            Assert.Contains("Please enter your email and password.", app.Call("Core.UserLogin(\"user@example.com\", \" \")"));

            // The bridge answers "undefined" at once; the server's refusal arrives later as a
            // web-view script call and a toast.
            Assert.Equal("undefined", app.Call("Core.UserLogin(\"user@example.com\", \"wrong\")"));
            app.WaitPrinted("web view: javascript:ShowLoginError(\"The email or the password is wrong.\");");
            app.WaitPrinted("toast: The email or the password is wrong.");

            // With the app in the background the page is gone; the answer still shows its toast.
            var activity = (MainActivity)app.Activity;
            // The window is closed through HostPlatform.Invoke, so it runs the way the platform
            // runs UI work.
            Android.App.HostPlatform.Invoke(activity.CloseMainWebWindow);
            try
            {
                activity.MainWebWindowJSInterface.UserLogin("user@example.com", "wrong");
                // The count is two because the earlier refusal already printed one toast, so the
                // second proves the toast still appears without the page.
                Assert.True(System.Threading.SpinWait.SpinUntil(() => app.Printed.Split('\n').Count(l => l.StartsWith("toast: The email or the password is wrong.")) == 2, 20000));
            }
            finally
            {
                Android.App.HostPlatform.Invoke(activity.ShowMainWebWindow);
            }

            // The correct password ends with the login window closing; the account reported is
            // registered but expired.
            Assert.Equal("undefined", app.Call("Core.UserLogin(\"user@example.com\", \"secret\")"));
            app.WaitPrinted("web view: javascript:CloseLoginWindow();");
            var info = JsonMapper.ToObject(app.Call("Core.GetUserInfo()"));
            Assert.False((bool)info["NoLogin"]);
            Assert.Equal("user@example.com", info["LoginAccount"].ToString());
            Assert.True((bool)info["Expired"]);
            // The token received at login is also written to the token file, which is what a
            // restarted app reads.
            Assert.Equal(StaticData.ApiServerToken, File.ReadAllText(Predefine.ServerLoginTokenFilePath));
            Assert.Contains("login user@example.com REGISTERED user@example.com", TalkingDataSdk.Recorded.Calls);
        }

        /// <summary>
        /// The host program run twice on one data folder, as a user starts the app again.
        /// </summary>
        [Fact]
        public void TokenSurvivesARestart()
        {
            // A sub-folder of the fixture's data directory keeps these two runs apart from the
            // shared app's own files.
            var data = Path.Combine(app.DataDirectory, "restart");
            // Types the line, waits up to a minute for the first printed line that holds the expected text, then quits.
            Func<string, string, string> run = (line, expected) =>
            {
                var host = new ProcessStartInfo("mono", "\"" + new Uri(typeof(AndroidHost.Program).Assembly.CodeBase).LocalPath + "\" --data \"" + data + "\" --host " + AppHostFixture.ServerHost + "=" + app.Server.Port)
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                };
                using (var process = Process.Start(host))
                {
                    process.StandardInput.WriteLine(line);
                    // The reader returns the first printed line containing the expected text, or
                    // null once the output ends without it.
                    var reading = System.Threading.Tasks.Task.Run(() =>
                    {
                        string printed;
                        while ((printed = process.StandardOutput.ReadLine()) != null && !printed.Contains(expected))
                        {
                        }
                        return printed;
                    });
                    // The host runs the app in a second process that shares these pipes, so it is told
                    // to quit rather than killed; the rest of its output is read to the end.
                    reading.Wait(60000);
                    // After at most a minute of waiting, quit is sent either way; if the text
                    // never came, the reader then sees the output end and returns null.
                    process.StandardInput.WriteLine("quit");
                    var found = reading.Result;
                    // The rest of the output is drained so the process cannot block on a full pipe
                    // before it exits.
                    process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return found;
                }
            };

            Assert.NotNull(run("Core.UserLogin(\"user@example.com\", \"secret\")", "javascript:CloseLoginWindow();"));
            // The second run is a fresh process that never logs in, so NoLogin being false shows
            // the token was restored from the data folder.
            Assert.Contains("\"NoLogin\":false", run("Core.GetUserInfo()", "NoLogin"));
        }

        [Fact]
        public void InitializationFillsTheGlobalModuleAndReusesSavedSectionsWhoseTagHolds()
        {
            Assert.Equal(new[] { "tokyo", "osaka" }, HttpHackConfig.GetAllNormalProxyLine().Select(l => l.Key));
            Assert.NotNull(HttpHackConfig.GetProxyLineInfo(ProxyServerType.HttpCdnProxy));
            Assert.Equal("chacha20-ietf", NativeSocketConfig.Method);
            Assert.Contains("com.example.bank", StaticData.BlackAppList);
            Assert.Equal("CN", StaticData.Country);
            // Host rules from initialisation decide which hosts are routed and which are marked as
            // not HTTP; api.other.example matches none of them.
            Assert.True(VpnRouteManager.HostIsNeedRoute("game.example"));
            Assert.True(VpnRouteManager.HostIsNeedRoute("www.dmm.com"));
            Assert.True(VpnRouteManager.HostIsNeedRoute("api.game.example"));
            Assert.True(VpnRouteManager.HostIsNotHttp("push.example"));
            Assert.False(VpnRouteManager.HostIsNeedRoute("api.other.example"));
            var cards = JsonMapper.ToObject(app.Call("Core.GetModulesPageInfo()")).Cast<JsonData>();
            Assert.Equal("ExampleGame", cards.Single(c => c["MODULE_KEY"].ToString() == "Global")["MODULE_INFO"]["MODULE_TAG"].ToString());

            // The JP host list is emptied so that only a new initialisation can put game.example
            // back.
            HostConstants.Hosts_NeedJP.Clear();
            var before = StaticData.LastInitializeTime;
            Assert.Equal("undefined", app.Call("Core.ReInitialize()"));
            app.WaitInitialized(before);
            Assert.True((bool)app.Server.LastInit["modules"]["Global"]["SERVER_LIST"]["not_modified"]);
            Assert.True((bool)app.Server.LastInit["modules"]["Global"]["HOST_RULE"]["not_modified"]);
            Assert.Contains("game.example", HostConstants.Hosts_NeedJP);
            Assert.Equal(2, HttpHackConfig.GetAllNormalProxyLine().Count);
        }

        [Fact]
        public void RuleToggleSurvivesAReload()
        {
            // The bridge answers "true" once the ExampleGame rule's Api box is turned off.
            Assert.Equal("true", app.Call("Core.ModuleConfigCheckBoxChange(\"Global\", \"ExampleGame\", \"Api\", false)"));
            try
            {
                var before = StaticData.LastInitializeTime;
                // The modules are reloaded from disk and initialised again, so the box must come
                // back from the saved config.
                ModuleManager.ReloadModules(StaticData.MainContextWrapper);
                app.Call("Core.ReInitialize()");
                app.WaitInitialized(before);
                var card = app.Call("Core.GetModulesPageInfo()");
                // The card HTML is a JSON string, so its quotes show up escaped; Api has no
                // checked attribute, while Assets keeps it.
                Assert.Contains("key=\\\"Api\\\" />", card);
                Assert.Contains("key=\\\"Assets\\\" checked />", card);
            }
            finally
            {
                // The Api box is turned back on so that other tests see the rule enabled.
                app.Call("Core.ModuleConfigCheckBoxChange(\"Global\", \"ExampleGame\", \"Api\", true)");
            }
        }

        [Fact]
        public void NewerVersionIsFoundNotifiedAndReported()
        {
            // The version check shows notification 3 naming the newer version.
            app.WaitPrinted("notification 3: SolvoMex | A new version 1.0.0.8 is available.");
            var info = JsonMapper.ToObject(app.Call("Core.GetNewVersionInfo()"));
            Assert.Equal(10008, (int)info["VersionCode"]);
            Assert.Equal("http://download.solvomex.example/SolvoMex-1.0.0.8-x86_64.apk", info["VersionUrl"].ToString());
            // The page is then told to refresh its version info.
            app.WaitPrinted("web view: javascript:RefreshNewVersionInfo();");
        }
    }
}
