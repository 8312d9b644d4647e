using System;
using System.IO;
using Android.App;
using SolvoMex.AndroidCore;
using Xunit;

namespace SolvoMex.Tests
{
    /// <summary>
    /// The app started once, as the host program starts it: the launcher activity on the UI
    /// thread, with a fresh data folder, and the page's bridge reached through AndroidHost.Bridge.
    /// </summary>
    public sealed class AppHostFixture : IDisposable
    {
        public readonly string DataDirectory = Path.Combine(Path.GetTempPath(), "solvomex-tests-" + Guid.NewGuid().ToString("N"));
        public readonly Activity Activity;

        /// <summary>
        /// The app maker's server, as the app reaches it by name.
        /// </summary>
        public readonly StandIns.ApiServer Server = new StandIns.ApiServer(StandInData);

        public readonly StandIns.KanColleGameServer KanColleGame = new StandIns.KanColleGameServer(StandInData);
        public const string KanColleGameHost = "kc-game.example";

        public readonly StandIns.GranblueFantasyGameServer GranblueFantasyGame = new StandIns.GranblueFantasyGameServer();
        public const string GranblueFantasyGameHost = "game.granbluefantasy.jp";
        public readonly StandIns.StaticFileServer PrincessConnectFiles = new StandIns.StaticFileServer(Path.Combine(StandInData, "pcr_files"));
        public const string PrincessConnectFilesHost = "priconne-redive.akamaized.net";
        public readonly StandIns.StaticFileServer PrincessConnectTranslations = new StandIns.StaticFileServer(Path.Combine(StandInData, "pcr_tw_files"));
        public const string PrincessConnectTranslationsHost = "pcr-tw.example";

        /// <summary>
        /// What the host printed: the web view's loads and calls, notifications, toasts.
        /// </summary>
        readonly StringWriter printed = new StringWriter();

        public static string StandInData
        {
            get { return Path.Combine(Path.GetDirectoryName(new Uri(typeof(StandIns.ApiServer).Assembly.CodeBase).LocalPath), "data"); }
        }

        public const string ServerHost = "line1.relay-service.example";

        public AppHostFixture()
        {
            HostPlatform.Output = TextWriter.Synchronized(printed);
            HostPlatform.HostMap[ServerHost] = Server.Port;
            HostPlatform.InstalledApps.Add(new InstalledApp { PackageName = "com.example.game", Label = "Example Game" });
            HostPlatform.InstalledApps.Add(new InstalledApp { PackageName = "com.dmm.dmmlabo.kancolle", Label = "KanColle" });
            HostPlatform.InstalledApps.Add(new InstalledApp { PackageName = "jp.mbga.a12016007.lite", Label = "Granblue Fantasy" });
            HostPlatform.InstalledApps.Add(new InstalledApp { PackageName = "jp.co.cygames.princessconnectredive", Label = "Princess Connect" });
            foreach (var game in new[] { Tuple.Create(KanColleGameHost, (StandIns.LoopbackServer)KanColleGame), Tuple.Create(GranblueFantasyGameHost, (StandIns.LoopbackServer)GranblueFantasyGame),
                Tuple.Create(PrincessConnectFilesHost, (StandIns.LoopbackServer)PrincessConnectFiles), Tuple.Create(PrincessConnectTranslationsHost, (StandIns.LoopbackServer)PrincessConnectTranslations) })
            {
                HostPlatform.HostMap[game.Item1] = game.Item2.Port;
                Server.HostMap[game.Item1] = game.Item2.Port;
            }
            Android.Runtime.JNIEnv.RegisterClasses(typeof(TalkingDataSdk.Agent).Assembly);
            HostPlatform.AppAssembly = typeof(MainActivity).Assembly;
            HostPlatform.DataDirectory = DataDirectory;
            HostPlatform.WifiDnsServer = WifiDns;
            Directory.CreateDirectory(Path.Combine(DataDirectory, "files"));
            Predefine.ServerLoginTokenFilePath = Path.Combine(DataDirectory, "files", "session");
            Activity = HostPlatform.LaunchActivity(HostPlatform.FindLauncherActivity());
        }

        public const string PaidToken = "paid-test-token";
        public const string WifiDns = "127.0.0.2";

        /// <summary>
        /// Starts the VPN service as the page's switch does, and waits for the local proxy.
        /// </summary>
        public void StartSystemProxy()
        {
            if (StaticData.LocalProxyServer == null)
            {
                Assert.Equal("undefined", Call("Core.ActivateSystemProxy()"));
                Assert.True(System.Threading.SpinWait.SpinUntil(() => StaticData.LocalProxyServer != null, 10000));
            }
        }

        /// <summary>
        /// The subscription is billing: only a test's own call makes the account paid.
        /// </summary>
        public void SetPaid(bool paid)
        {
            StaticData.ApiServerToken = paid ? PaidToken : "";
            StaticData.UserExpires = paid ? DateTime.UtcNow.AddDays(1) : new DateTime();
            StaticData.HttpHackFlagHostMap.Clear();
        }

        /// <summary>
        /// Sends the host to a server on 127.0.0.1 and routes it through the VPN, until disposed.
        /// </summary>
        public IDisposable RouteTo(string host, int port)
        {
            HostPlatform.HostMap[host] = port;
            HostConstants.OtherPacHosts.Add(host);
            VpnRouteManager.Init();
            return new Restore(() =>
            {
                HostConstants.OtherPacHosts.Remove(host);
                VpnRouteManager.Init();
            });
        }

        /// <summary>
        /// Signs in with the stand-in's account, made paid by the test's own call, until disposed.
        /// </summary>
        public IDisposable PaidAccount()
        {
            ServerApi.Login("user@example.com", "secret", "");
            Server.MarkPaid("user@example.com");
            var before = StaticData.LastInitializeTime;
            Call("Core.ReInitialize()");
            WaitInitialized(before);
            Assert.True(StaticData.CheckNoExpires);
            return new Restore(() =>
            {
                Server.MarkPaid("user@example.com", false);
                SetPaid(false);
            });
        }

        /// <summary>
        /// Makes a normal proxy line whose hosts are the proxy-line stand-in at that port the chosen
        /// line, until disposed; then the lines and the choice are as before.
        /// </summary>
        public IDisposable UseProxyLine(int port)
        {
            var lines = HttpHackConfig.GetAllNormalProxyLine();
            var chosen = Config.SystemConfig.NetworkLine;
            HttpHackConfig.AddWebProxyServer(ProxyServerType.NormalHttpProxy,
                new ProxyLineInfo("127.0.0.1", (ushort)port, 0, new[] { "" }, "127.0.0.1", new[] { "" }, new[] { (ushort)port }, 0) { Key = "test", Name = "Test line" });
            Config.SystemConfig.NetworkLine = "test";
            return new Restore(() =>
            {
                HttpHackConfig.ClearWebProxyServerList(ProxyServerType.NormalHttpProxy);
                foreach (var line in lines)
                {
                    HttpHackConfig.AddWebProxyServer(ProxyServerType.NormalHttpProxy, line);
                }
                Config.SystemConfig.NetworkLine = chosen;
            });
        }

        sealed class Restore : IDisposable
        {
            readonly Action undo;

            public Restore(Action undo)
            {
                this.undo = undo;
            }

            public void Dispose()
            {
                undo();
            }
        }

        public string Printed
        {
            get { lock (HostPlatform.Output) return printed.ToString(); }
        }

        /// <summary>
        /// Waits until the host has printed the line.
        /// </summary>
        public void WaitPrinted(string line)
        {
            Assert.True(System.Threading.SpinWait.SpinUntil(() => Printed.Contains(line), 20000), "not printed: " + line + "\n" + Printed);
        }

        /// <summary>
        /// Waits for the initialisation that the app runs at start or on ReInitialize.
        /// </summary>
        public void WaitInitialized(DateTime after)
        {
            Assert.True(System.Threading.SpinWait.SpinUntil(() => StaticData.LastInitializeTime > after, 30000), "not initialised\n" + Printed);
            // The routes are made after the time is set; the initialisation's thread ends with them.
            var thread = (System.Threading.Thread)typeof(ServiceInitManager).GetField("InitializeThread", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            Assert.True(thread.Join(30000));
        }

        public string Call(string line)
        {
            return AndroidHost.Bridge.Call(line);
        }

        public void Dispose()
        {
            HostPlatform.DestroyActivity(Activity);
            HostPlatform.StopAllServices();
            Server.Dispose();
            KanColleGame.Dispose();
            GranblueFantasyGame.Dispose();
            PrincessConnectFiles.Dispose();
            PrincessConnectTranslations.Dispose();
        }
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppHostFixture>
    {
    }
}
