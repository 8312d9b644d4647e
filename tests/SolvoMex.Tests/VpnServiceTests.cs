/*
 * Exercises the app's VPN service through the shared app fixture: the constructor waits for
 * initialisation and starts the system proxy, and the tests check the SOCKS listener, the UDP
 * relay and the native helper's restart, that stopping ends them, and that local DNS asks the
 * chosen upstream once and then answers from its cache.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DNS.Client;
using DNS.Protocol;
using DNS.Protocol.ResourceRecords;
using SolvoMex.AndroidCore;
using StandIns;
using Xunit;

namespace SolvoMex.Tests
{
    /// <summary>
    /// The VPN service, started and stopped through the page's switch, as the host runs it.
    /// </summary>
    [Collection("app")]
    public class VpnServiceTests
    {
        readonly AppHostFixture app;

        public VpnServiceTests(AppHostFixture app)
        {
            this.app = app;
            // The initialisation restarts the helpers it finds running, so it is let finish first.
            app.WaitInitialized(DateTime.MinValue);
            // Called before every test, since one of them stops the proxy.
            app.StartSystemProxy();
        }

        static string PidFile
        {
            get { return Path.Combine(NativeManager.NativeInfoSaveDirectory, "tun2socks.pid"); }
        }

        /// <summary>
        /// The pid in the helper's pid file once it is there, and other than that one.
        /// </summary>
        static int HelperPid(int other = 0)
        {
            int pid = 0;
            Assert.True(SpinWait.SpinUntil(() =>
            {
                try
                {
                    // Missing or half-written files count as not yet there, since the not-found
                    // exceptions derive from IOException; a pid equal to other keeps it waiting.
                    return int.TryParse(File.ReadAllText(PidFile).Trim(), out pid) && pid != other;
                }
                catch (IOException)
                {
                    return false;
                }
            }, 10000));
            return pid;
        }

        static bool Alive(int pid)
        {
            // A killed child stays in /proc as a zombie until reaped, so the state letter after
            // the parenthesised name in stat is checked as well.
            return Directory.Exists("/proc/" + pid) && !File.ReadAllText("/proc/" + pid + "/stat").Contains(") Z");
        }

        static IResponse Query(string name)
        {
            var request = new ClientRequest(new IPEndPoint(IPAddress.Loopback, StaticData.LocalDnsServerPort));
            request.Questions.Add(new Question(Domain.FromString(name), RecordType.A));
            request.RecursionDesired = true;
            return request.Resolve().Result;
        }

        static IPAddress Answer(IResponse response)
        {
            return response.AnswerRecords.OfType<IPAddressResourceRecord>().Single().IPAddress;
        }

        [Fact]
        public void StartedServiceListensAndKeepsItsHelperRunning()
        {
            using (var socks = new TcpClient("127.0.0.1", StaticData.LocalSocksPort))
            {
                Assert.True(socks.Connected);
            }
            Assert.NotNull(StaticData.LocalUdpRelayServer);
            Assert.Equal("true", app.Call("Core.SystemProxyActivated()"));

            var pid = HelperPid();
            Assert.True(Alive(pid));
            // Killing the helper must make the service start a new one, seen as a different pid in
            // the file that is alive.
            Process.GetProcessById(pid).Kill();
            Assert.True(Alive(HelperPid(pid)));

            // A helper that writes more than a pipe holds still exits and is started again.
            int starts = 0;
            // A stand-alone loop running a shell that dumps 200000 zero bytes to its output.
            var loop = new NativeProcessLoop("/bin/sh", "-c \"head -c 200000 /dev/zero\"", "");
            loop.ProcessStartNewEvent += () => Interlocked.Increment(ref starts);
            loop.Start();
            try
            {
                // More than one start means the process ended and the loop started it again.
                Assert.True(SpinWait.SpinUntil(() => starts > 1, 10000));
            }
            finally
            {
                loop.Stop();
            }
        }

        [Fact]
        public void StoppedServiceClosesItsListenersAndEndsItsHelper()
        {
            var port = StaticData.LocalSocksPort;
            var pid = HelperPid();
            IPEndPoint relayed;
            using (var target = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // The UDP relay's datagram: ATYP 1, the IPv4 address and the port, then the data.
                var to = (IPEndPoint)target.Client.LocalEndPoint;
                var head = new byte[] { 1, 127, 0, 0, 1, (byte)(to.Port >> 8), (byte)to.Port };
                client.Send(head.Concat(new byte[] { 7 }).ToArray(), head.Length + 1, new IPEndPoint(IPAddress.Loopback, port));
                target.Client.ReceiveTimeout = client.Client.ReceiveTimeout = 5000;
                relayed = null;
                // relayed receives the relay's outbound endpoint, whose port is looked for after
                // the stop.
                Assert.Equal(new byte[] { 7 }, target.Receive(ref relayed));
                target.Send(new byte[] { 8 }, 1, relayed);
                IPEndPoint from = null;
                // The reply comes back to the client wrapped in the same header, naming the target
                // as its source.
                Assert.Equal(head.Concat(new byte[] { 8 }), client.Receive(ref from));
            }
            // Afterwards no local_address in /proc/net/udp, hex address:port with a four-digit
            // uppercase port such as 9C40 for 40000, may hold the relay's outbound port.
            app.Call("Core.CloseSystemProxy()");
            // The relay's outbound socket is closed with the service.
            Assert.DoesNotContain(File.ReadAllLines("/proc/net/udp"), l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1].EndsWith(":" + relayed.Port.ToString("X4")));

            Assert.Equal("false", app.Call("Core.SystemProxyActivated()"));
            Assert.Null(StaticData.LocalProxyServer);
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
            // The helper may take a moment to exit, so its end is polled for up to five seconds.
            Assert.True(SpinWait.SpinUntil(() => !Alive(pid), 5000));
        }

        [Fact]
        public void DnsIsAnsweredByTheChosenUpstreamThenFromTheCache()
        {
            using (var wifi = new DnsStandIn(IPAddress.Parse(AppHostFixture.WifiDns)))
            using (var custom = new DnsStandIn(IPAddress.Parse("127.0.0.3")))
            {
                wifi.Records.AddIPAddressResourceRecord("wifi-named.example", "127.0.0.9");
                custom.Records.AddIPAddressResourceRecord("custom-named.example", "127.0.0.10");
                try
                {
                    Assert.Equal("{}", app.Call("Core.SetSystemConfig(\"{\\\"UseWifiDefaultDNS\\\":true}\")"));
                    Assert.Equal(IPAddress.Parse("127.0.0.9"), Answer(Query("wifi-named.example")));
                    Assert.Equal(1, wifi.Asked);
                    Assert.Equal(IPAddress.Parse("127.0.0.9"), Answer(Query("wifi-named.example")));
                    Assert.Equal(1, wifi.Asked);
                    Assert.Equal("wifi-named.example", DnsCacheMap.Ip2HostMap[BitConverter.ToUInt32(IPAddress.Parse("127.0.0.9").GetAddressBytes(), 0)]);

                    // A changed custom address takes effect at once.
                    Assert.Equal("{}", app.Call("Core.SetSystemConfig(\"{\\\"DnsUseType\\\":1,\\\"CustomDnsServerAddress\\\":\\\"127.0.0.3\\\"}\")"));
                    Assert.Equal(IPAddress.Parse("127.0.0.10"), Answer(Query("custom-named.example")));
                    Assert.Equal(1, custom.Asked);
                }
                finally
                {
                    // Puts back the three settings this test changed and empties the cache, so
                    // later tests in the collection see neither.
                    app.Call("Core.SetSystemConfig(\"{\\\"DnsUseType\\\":0,\\\"CustomDnsServerAddress\\\":\\\"\\\",\\\"UseWifiDefaultDNS\\\":false}\")");
                    DnsCacheMap.ClearCache();
                }
            }
        }
    }
}
