/*
 * Sends game traffic through the local proxy as a browser would, connecting by host name so the
 * app's routing picks the path. One test checks the modules page and the per-module config files
 * its checkboxes write; one checks that the Gbf host is reached directly while unpaid and through
 * the test server's relays once paid, with translation and font refusal; one checks that a
 * manifest is rewritten for translated files. Checkbox and account changes are undone in finally
 * blocks or on dispose.
 */
using System;
using System.IO;
using System.Linq;
using LitJson;
using SolvoMex.AndroidCore;
using Xunit;

namespace SolvoMex.Tests
{
    /// <summary>
    /// The GranblueFantasy and PrincessConnectReDive modules as ModuleManager loads them, against
    /// their game servers' stand-ins and the server stand-in's relays.
    /// </summary>
    [Collection("app")]
    public class GameModulesTests
    {
        readonly AppHostFixture app;
        const string Gbf = AppHostFixture.GranblueFantasyGameHost;

        public GameModulesTests(AppHostFixture app)
        {
            this.app = app;
            app.WaitInitialized(DateTime.MinValue);
            // Every request below goes through the local proxy, so it must be running;
            // StartSystemProxy does nothing when it already is.
            app.StartSystemProxy();
        }

        static string Body(string reply)
        {
            // Keeps what follows the first blank line; with no blank line IndexOf gives -1, so -1
            // + 4 = 3 and the reply minus its first three characters comes back.
            return reply.Substring(reply.IndexOf("\r\n\r\n") + 4);
        }

        static string GbfGet(string path)
        {
            return SocksClient.BrowserGet(SocksClient.Connect(Gbf, 80), path, Gbf);
        }

        void SetBox(string module, string key, bool on)
        {
            // The module key is passed as both first arguments; the bridge answers "true" once the
            // box is stored.
            Assert.Equal("true", app.Call("Core.ModuleConfigCheckBoxChange(\"" + module + "\", \"" + module + "\", \"" + key + "\", " + on.ToString().ToLower() + ")"));
        }

        [Fact]
        public void CardsShowForTheInstalledGamesAndTheirBoxesSave()
        {
            // ToDictionary throws if two cards share a module key.
            var cards = JsonMapper.ToObject(app.Call("Core.GetModulesPageInfo()")).Cast<JsonData>().ToDictionary(c => c["MODULE_KEY"].ToString(), c => c["MODULE_INFO"]);
            Assert.Equal("[\"UseRemoteCache\",\"UseNetAccel\"]", cards["GranblueFantasy"]["SELECT_CHECKBOX"].ToJson());
            Assert.Contains("key=\"TranslateCN\"", cards["GranblueFantasy"]["CONTENT_TEMPLATE"].ToString());
            Assert.Equal("[\"DataDownloadAccel\",\"NetAccel\",\"TranslateCN\"]", cards["PrincessConnectReDive"]["SELECT_CHECKBOX"].ToJson());

            SetBox("GranblueFantasy", "TranslateCN", true);
            SetBox("PrincessConnectReDive", "NetAccel", false);
            try
            {
                var config = Path.Combine(Predefine.DocumentBaseDirectory, "config");
                // Each module's settings are saved as JSON in a file named after the module's full
                // type name.
                Assert.True((bool)JsonMapper.ToObject(File.ReadAllText(Path.Combine(config, "SolvoMex.AndroidCore.Modules.GranblueFantasy.json")))["TranslateCN"]);
                Assert.False((bool)JsonMapper.ToObject(File.ReadAllText(Path.Combine(config, "SolvoMex.AndroidCore.Modules.PrincessConnectReDive.json")))["NetAccel"]);
            }
            finally
            {
                SetBox("GranblueFantasy", "TranslateCN", false);
                SetBox("PrincessConnectReDive", "NetAccel", true);
            }
        }

        [Fact]
        public void GranblueFantasyGoesDirectWhileUnpaidAndThroughTheRelaysWhenPaid()
        {
            var reply = GbfGet("/rest/party");
            Assert.Contains("\"name\":\"ヴィーラ\"", Body(reply));
            // Carried lists what the test server relayed; while unpaid no entry names this host.
            Assert.DoesNotContain(app.Server.Carried, c => c.Contains(Gbf));

            using (app.PaidAccount())
            {
                // The page comes through the relay with its footer script.
                reply = GbfGet("/");
                // The relay records a kind prefix and the full URL; a plain page is carried under
                // GBF.
                Assert.Equal("GBF http://" + Gbf + "/", app.Server.Carried.Last());
                Assert.Contains("<div class=\"name\">ヴィーラ</div>", reply);
                // Removing the namespace setup line lets the check find the accelerated flag
                // straight after the script tag.
                Assert.Contains("<script type=\"text/javascript\">\r\nwindow.SolvoMex.Accelerated", reply.Replace("window.SolvoMex=window.SolvoMex||{};", ""));
                Assert.EndsWith("</script></html>", reply);

                // Translated, a reply and a page come through the batch relay, from the dictionary.
                SetBox("GranblueFantasy", "TranslateCN", true);
                try
                {
                    var party = JsonMapper.ToObject(Body(GbfGet("/rest/party")));
                    // With translation on, the reply is carried by the batch relay, recorded as
                    // GBF5.
                    Assert.Equal("GBF5 http://" + Gbf + "/rest/party", app.Server.Carried.Last());
                    Assert.Equal("维拉", party["name"].ToString());
                    Assert.Equal("卡塔莉娜", party["members"][0].ToString());

                    reply = GbfGet("/");
                    Assert.Contains(">维拉</div>", reply);
                    Assert.Contains("window.SolvoMex.Accelerated=true;", reply);

                    // Scene fonts are refused, with one answer only.
                    reply = GbfGet("/assets/font/scene/a.woff");
                    Assert.StartsWith("HTTP/1.1 404", reply);
                    // Splitting on the status prefix gives one more piece than there are answers:
                    // a single status line gives two pieces, so 1.
                    Assert.Equal(1, reply.Split(new[] { "HTTP/1.1 " }, StringSplitOptions.None).Length - 1);
                }
                finally
                {
                    SetBox("GranblueFantasy", "TranslateCN", false);
                }
            }
        }

        [Fact]
        public void PrincessConnectManifestIsRewrittenAndTheTranslatedFileServed()
        {
            const string Files = AppHostFixture.PrincessConnectFilesHost;
            const string Manifests = "/dl/Resources/10001/Jpn/AssetBundles/Android/manifest/";
            // The paid account turns on the module's handling of the manifest host.
            using (app.PaidAccount())
            {
                var main = Body(SocksClient.BrowserGet(SocksClient.Connect(Files, 80), Manifests + "manifest_assetmanifest", Files));
                var story = Body(SocksClient.BrowserGet(SocksClient.Connect(Files, 80), Manifests + "storydata_assetmanifest", Files));
                // The entry with a translation takes the translated hash, while the next one, with
                // none, keeps its original hash.
                Assert.Contains("a/story_001.unity3d,twhash001,story,11,0", story);
                Assert.Contains("a/story_002.unity3d,jphash002,story,12,0", story);
                var storyBytes = System.Text.Encoding.UTF8.GetBytes(story);
                // The main manifest's line for the story manifest must carry the MD5 and byte
                // length of the rewritten text, not of the original.
                Assert.Contains("manifest/storydata_assetmanifest," + Tools.ToMd5String(storyBytes) + ",story," + storyBytes.Length + ",0", main);

                var file = Body(SocksClient.BrowserGet(SocksClient.Connect(Files, 80), "/dl/pool/AssetBundles/tw/twhash001", Files));
                Assert.Equal("tw story 1", file);
                // The translated bundle is fetched from the translations server under the bundle's
                // path.
                Assert.Contains("/tw/android/a/story_001.unity3d", app.PrincessConnectTranslations.Served);
            }
        }
    }
}
