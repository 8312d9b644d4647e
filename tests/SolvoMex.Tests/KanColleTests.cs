using System;
using System.IO;
using System.Linq;
using System.Net;
using LitJson;
using SolvoMex.AndroidCore;
using SolvoMex.AndroidCore.Modules.KanColle;
using Xunit;

namespace SolvoMex.Tests
{
    /// <summary>
    /// The KanColle module as ModuleManager loads it, against the game server and relay stand-ins.
    /// </summary>
    [Collection("app")]
    public class KanColleTests
    {
        readonly AppHostFixture app;
        /// <summary>
        /// The game host name is used both as the SOCKS target and as the Host header of every game
        /// call.
        /// </summary>
        const string Game = AppHostFixture.KanColleGameHost;

        public KanColleTests(AppHostFixture app)
        {
            this.app = app;
            // Passing DateTime.MinValue accepts any finished initialisation; ServerJobsTests
            // passes the previous LastInitializeTime instead to wait for a fresh one.
            app.WaitInitialized(DateTime.MinValue);
            app.StartSystemProxy();
        }

        static JsonData Card(string json)
        {
            // Single throws when the page has no KanColle card or more than one, so either case
            // fails the calling test.
            return JsonMapper.ToObject(json).Cast<JsonData>().Single(c => c["MODULE_KEY"].ToString() == "KanColle")["MODULE_INFO"];
        }

        /// <summary>
        /// A game call through the SOCKS port, as the game makes it; the reply's body.
        /// </summary>
        static string GameCall(string api, string form)
        {
            // The path is "/kcsapi/" plus the API name, so "api_port/port" is posted as
            // /kcsapi/api_port/port.
            var reply = SocksClient.HttpPost(SocksClient.Connect(Game, 80), "/kcsapi/" + api, Game, form);
            // The body starts four characters after the first blank line, which skips the
            // "\r\n\r\n" that ends the headers.
            return reply.Substring(reply.IndexOf("\r\n\r\n") + 4);
        }

        [Fact]
        public void CardShowsWhenTheGameIsInstalledAndItsBoxesSave()
        {
            var card = Card(app.Call("Core.GetModulesPageInfo()"));
            Assert.Equal("KanColle", card["MODULE_NAME"].ToString());
            Assert.Contains("key=\"LocalHack_UseFullBook\"", card["CONTENT_TEMPLATE"].ToString());
            // Before any change, UseRemoteCache is the only ticked box on the card.
            Assert.Equal("[\"UseRemoteCache\"]", card["SELECT_CHECKBOX"].ToJson());

            // The bridge answers with the string "true" once the box is set.
            Assert.Equal("true", app.Call("Core.ModuleConfigCheckBoxChange(\"KanColle\", \"KanColle\", \"LocalHack_UseFullBook\", true)"));
            try
            {
                // The config file is named after the module's full type name under the document
                // folder's config directory.
                var saved = Path.Combine(Predefine.DocumentBaseDirectory, "config", "SolvoMex.AndroidCore.Modules.KanColle.json");
                Assert.True((bool)JsonMapper.ToObject(File.ReadAllText(saved))["LocalHack_UseFullBook"]);
                // The newly ticked box is listed after the one that was already ticked.
                Assert.Equal("[\"UseRemoteCache\",\"LocalHack_UseFullBook\"]", Card(app.Call("Core.GetModulesPageInfo()"))["SELECT_CHECKBOX"].ToJson());
                // The full book answers a page it has nothing for with no data.
                StaticData.ApiServerToken = "unpaid-token";
                Assert.Contains("\"api_data\":null", GameCall("api_get_member/picture_book", "api_token=abc&api_type=3&api_no=1"));
            }
            finally
            {
                // The token and the box are restored even if an assert fails, so later tests see
                // the default unpaid, unticked state.
                StaticData.ApiServerToken = "";
                app.Call("Core.ModuleConfigCheckBoxChange(\"KanColle\", \"KanColle\", \"LocalHack_UseFullBook\", false)");
            }

            var refresh = JsonMapper.ToObject(app.Call("Core.GetModulesPageRefreshInfo()")).Cast<JsonData>().Single(c => c["MODULE_KEY"].ToString() == "KanColle");
            // The first MODULE_INFO entry of the refresh data carries the network-error count
            // under the name AvoidNetErrCount.
            Assert.Equal("AvoidNetErrCount", refresh["MODULE_INFO"][0]["NAME_CHANGE"][0]["NAME"].ToString());
            Assert.Equal(ModuleStaticData.ServerApiAvoidanceNetErrorCount.ToString(), refresh["MODULE_INFO"][0]["NAME_CHANGE"][0]["TEXT"].ToString());
        }

        [Fact]
        public void WebAppManifestAnswersForTheGame()
        {
            // The query is URL-escaped JSON that names the module whose manifest is wanted.
            var reply = SocksClient.HttpGet(SocksClient.Connect(Game, 80), "/WebAppManifest?" + Uri.EscapeDataString("{\"module\":\"KanColle\"}"), Game);
            var manifest = JsonMapper.ToObject(reply.Substring(reply.IndexOf("\r\n\r\n") + 4));
            Assert.Equal("KanColle", manifest["name"].ToString());
            Assert.EndsWith("?WebApp", manifest["start_url"].ToString());
        }

        [Fact]
        public void GameCallGoesDirectWhileUnpaidAndPortInfoPatchesCreateship()
        {
            // An unpaid token makes the module send game calls straight to the game host instead
            // of through the relay.
            StaticData.ApiServerToken = "unpaid-token";
            try
            {
                // Game replies start with "svdata=" followed by JSON whose api_result is 1 on
                // success.
                Assert.StartsWith("svdata={\"api_result\":1", GameCall("api_port/port", "api_token=abc&api_verno=1"));
                // The port reply is read in the background, so the test polls for up to five
                // seconds until the port info for token abc shows level 120.
                Assert.True(System.Threading.SpinWait.SpinUntil(() => KanCollePortInformationArrange.GetPortInfo("abc").MemberLevel == 120, 5000));

                // Substring(7) drops the seven characters of "svdata=" before the JSON is parsed.
                var created = JsonMapper.ToObject(GameCall("api_req_kousyou/createship", "api_token=abc&api_item1=30").Substring(7));
                Assert.Equal("/kcsapi/api_req_kousyou/createship", created["api_data"]["api_path"].ToString());
                Assert.Equal("120", created["api_data"]["api_post"]["api_member_level2"].ToString());
                Assert.Equal("50", created["api_data"]["api_post"]["api_flagship_id2"].ToString());
                // Neither call may appear in the relay's record while the account is unpaid.
                Assert.DoesNotContain(app.Server.Carried, c => c.Contains("/kcsapi/api_port/port") || c.Contains("/kcsapi/api_req_kousyou/createship"));
            }
            finally
            {
                StaticData.ApiServerToken = "";
            }
        }

        [Fact]
        public void PaidGameCallGoesThroughTheRelayAndTheCacheIsChecked()
        {
            // PaidAccount returns a disposable that undoes the paid state when the using block
            // ends.
            using (app.PaidAccount())
            {
                var reply = GameCall("api_get_member/material", "api_token=def");
                Assert.StartsWith("svdata={\"api_result\":1", reply);
                Assert.Equal("/kcsapi/api_get_member/material", JsonMapper.ToObject(reply.Substring(7))["api_data"]["api_path"].ToString());
                // The relay records each carried game call as "KANCOLLE" followed by the host and
                // path.
                Assert.Contains("KANCOLLE " + Game + "/kcsapi/api_get_member/material", app.Server.Carried);

                // The paid service loads the resource list and downloads what the cache lacks.
                BackgroundResourceCacheService.Reset();
                // Each resource URL is mapped to the local cache path where the background service
                // should store it.
                var files = new[] { "/kcs/sound/se/1.mp3", "/kcs/resources/image/world.png" }.Select(KanColleResHack.GetResLocalPath).ToArray();
                // The downloads run in the background, so the test polls for up to twenty seconds
                // until both files exist.
                Assert.True(System.Threading.SpinWait.SpinUntil(() => files.All(File.Exists), 20000));

                Assert.Equal("true", app.Call("Core.StartCheckGameCache(\"KanColle\", \"KanColle\")"));
                // The check runs asynchronously and is done once its status reports WORKING as
                // false.
                Assert.True(System.Threading.SpinWait.SpinUntil(() => app.Call("Core.GetCheckGameCacheStatus()") == "{\"WORKING\":false}", 10000));
                Assert.Equal(2, ModuleStaticData.StaticResourceCachedCount);
                // The saved check results are JSON, so the backslashes in a Windows-style path
                // appear doubled.
                Assert.Contains(files[0].Replace("\\", "\\\\"), File.ReadAllText(ModuleConstants.GameCacheCheckSavePath));
            }
        }
    }
}
