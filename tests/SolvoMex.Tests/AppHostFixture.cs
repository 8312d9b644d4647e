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

        public AppHostFixture()
        {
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
        /// A normal proxy line whose hosts are the proxy-line stand-in at that port.
        /// </summary>
        public void AddProxyLine(int port)
        {
            HttpHackConfig.AddWebProxyServer(ProxyServerType.NormalHttpProxy,
                new ProxyLineInfo("127.0.0.1", (ushort)port, 0, new[] { "" }, "127.0.0.1", new[] { "" }, new[] { (ushort)port }, 0) { Key = "test", Name = "Test line" });
        }

        public string Call(string line)
        {
            return AndroidHost.Bridge.Call(line);
        }

        public void Dispose()
        {
            HostPlatform.DestroyActivity(Activity);
            HostPlatform.StopAllServices();
        }
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppHostFixture>
    {
    }
}
