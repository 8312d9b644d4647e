/*
 * Drives Core's bridge calls as the page would, each test on the shared app after its first
 * initialisation: system config checks and saving, proxy line listing and choice, a peer found on
 * the network, starting an installed app, the downloader's error message, the first-initialising
 * flag and the web view client's local pages. Tests that change shared state put it back in
 * finally blocks so later tests start from the same state.
 */
using System;
using System.IO;
using System.Linq;
using LitJson;
using SolvoMex.AndroidCore;
using SolvoMex.AndroidCore.Lib;
using StandIns;
using Xunit;

namespace SolvoMex.Tests
{
    /// <summary>
    /// The page's calls to Core that the other tests don't make, each as the host makes it.
    /// </summary>
    [Collection("app")]
    public class BridgeTests
    {
        readonly AppHostFixture app;

        public BridgeTests(AppHostFixture app)
        {
            this.app = app;
            // DateTime.MinValue accepts any initialisation, including the one run at launch, so
            // the bridge is ready before each test.
            app.WaitInitialized(DateTime.MinValue);
        }

        [Fact]
        public void SystemConfigRefusesACustomDnsWithoutAddressAndKeepsAValidChange()
        {
            var config = JsonMapper.ToObject(app.Call("Core.GetSystemConfig()"));
            Assert.Equal(0, (int)config["DnsUseType"]);
            Assert.True((bool)config["ProxyUseSsl"]);

            // A custom DNS type (1) with no address is refused with an error object; the message
            // stays escaped as the bridge returns it.
            Assert.Equal("{\"error\":\"\\u5FC5\\u987B\\u586B\\u5199\\u81EA\\u5B9A\\u4E49DNS\\u670D\\u52A1\\u5668\\u7684\\u5730\\u5740\"}",
                app.Call("Core.SetSystemConfig(\"{\\\"DnsUseType\\\":1}\")"));
            // An accepted change answers with an empty object.
            Assert.Equal("{}", app.Call("Core.SetSystemConfig(\"{\\\"DownloadCacheMaxThreadCount\\\":7}\")"));
            try
            {
                // As at the next start.
                Config.SystemConfig = new SystemConfig();
                // A fresh config loaded from storage must show the saved value, which proves the
                // change was written and not only held in memory.
                Config.LoadSystemConfig();
                Assert.Equal(7, (int)JsonMapper.ToObject(app.Call("Core.GetSystemConfig()"))["DownloadCacheMaxThreadCount"]);
            }
            finally
            {
                // Puts the thread count back to 4 for the other tests.
                app.Call("Core.SetSystemConfig(\"{\\\"DownloadCacheMaxThreadCount\\\":4}\")");
            }
        }

        [Fact]
        public void ProxyLinesAreListedAndChosen()
        {
            var lines = JsonMapper.ToObject(app.Call("Core.GetProxyLineInfos()"));
            // The lines come from the test server's data, in its order.
            Assert.Equal(new[] { "tokyo", "osaka" }, lines["list"].Cast<JsonData>().Select(l => l["key"].ToString()));
            try
            {
                Assert.Equal("undefined", app.Call("Core.SelectProxyLine(\"osaka\")"));
                Assert.Equal("osaka", JsonMapper.ToObject(app.Call("Core.GetProxyLineInfos()"))["select"].ToString());
                // Choosing by key sets the normal HTTP proxy line, whose display name is Osaka.
                Assert.Equal("Osaka", HttpHackConfig.GetProxyLineInfo(ProxyServerType.NormalHttpProxy).Name);
            }
            finally
            {
                app.Call("Core.SelectProxyLine(\"tokyo\")");
            }
        }

        [Fact]
        public void PeerOnTheNetworkIsListedChosenAndGetsTheLogs()
        {
            // While the peer object lives, the app's search lists it on loopback with its port.
            using (var peer = new PeerStandIn())
            {
                var peers = JsonMapper.ToObject(app.Call("Core.GetRemoteSolvoMexInfo()"));
                Assert.Equal("127.0.0.1", peers[0]["addr"].ToString());
                Assert.Equal(peer.Port, (int)peers[0]["port"]);
                try
                {
                    Assert.Equal("undefined", app.Call("Core.SelectRemoteSolvoMex(\"127.0.0.1\")"));
                    Assert.Equal(peer.Port, RemoteSolvoMexManager.RemoteSolvoMexProxy.Address.Port);
                    // With the peer chosen, a debug log line is sent to it; it arrives
                    // asynchronously, so the test polls up to ten seconds.
                    LogWriter.PrintAndWriteDebugLog("remote line");
                    Assert.True(System.Threading.SpinWait.SpinUntil(() => peer.Logs.Contains("remote line"), 10000));
                }
                finally
                {
                    // Choosing the empty address drops the peer, after which the proxy is null.
                    app.Call("Core.SelectRemoteSolvoMex(\"\")");
                }
                Assert.Null(RemoteSolvoMexManager.RemoteSolvoMexProxy);
            }
        }

        [Fact]
        public void InstalledAppIsStarted()
        {
            Assert.Equal("undefined", app.Call("Core.StartApp(\"com.example.game\")"));
            // The host only prints the activity it starts, named by the package plus
            // .MainActivity.
            app.WaitPrinted("start activity: com.example.game.MainActivity");
        }

        [Fact]
        public void ErrorMessageTellsOfAFileTheDownloaderCouldNotWrite()
        {
            Assert.Equal("", app.Call("Core.GetErrorMessage()"));
            // Setting this flag alone is enough for the message, which ends with a newline.
            LocalFileWriteErrorManager.BackgroundResourceDownloaderWriteLocalFileError = true;
            try
            {
                Assert.Equal("A downloaded game file could not be written to the storage of the device.\n", app.Call("Core.GetErrorMessage()"));
            }
            finally
            {
                LocalFileWriteErrorManager.BackgroundResourceDownloaderWriteLocalFileError = false;
            }
        }

        [Fact]
        public void FirstInitializingHoldsUntilTheServerAnswers()
        {
            var host = AppHostFixture.ServerHost;
            // Pointing the server's name at port 1, where no test server listens, holds the
            // re-initialisation waiting on the server.
            Android.App.HostPlatform.HostMap[host] = 1;
            try
            {
                app.Call("Core.ReInitialize()");
                Assert.True(System.Threading.SpinWait.SpinUntil(() => app.Call("Core.IsFirstInitializing()") == "true", 10000));
            }
            finally
            {
                // Restoring the port lets the held initialisation finish.
                Android.App.HostPlatform.HostMap[host] = app.Server.Port;
            }
            // A minute back counts the re-initialisation started in this test, which can only
            // finish after the port is restored.
            app.WaitInitialized(DateTime.UtcNow.AddMinutes(-1));
            Assert.Equal("false", app.Call("Core.IsFirstInitializing()"));
        }

        [Fact]
        public void PageAndAppIconLoadThroughTheWebViewClient()
        {
            var client = new GuiWebViewClient();
            // No view is needed, so null is passed; the page is served from the app's own files
            // for the local host name.
            var page = client.ShouldInterceptRequest(null, "http://localhost.com/MainWindow.html");
            Assert.Equal("text/html", page.MimeType);
            Assert.Contains("function RefreshUI()", new StreamReader(page.Data).ReadToEnd());

            var icon = client.ShouldInterceptRequest(null, "http://localhost.com/AppIcon/com.example.game");
            Assert.Equal("image/png", icon.MimeType);
            var png = new MemoryStream();
            icon.Data.CopyTo(png);
            // The first four bytes are the PNG signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.ToArray().Take(4));

            // A package that is not installed yields no response at all.
            Assert.Null(client.ShouldInterceptRequest(null, "http://localhost.com/AppIcon/com.example.notinstalled"));
        }
    }
}
