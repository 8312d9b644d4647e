using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SolvoMex.AndroidCore;
using StandIns;
using Xunit;

namespace SolvoMex.Tests
{
    /// <summary>
    /// The local proxy as the VPN service runs it, driven by a SOCKS5 client on loopback.
    /// </summary>
    [Collection("app")]
    public class LocalProxyTests : IDisposable
    {
        readonly AppHostFixture app;
        /// <summary>
        /// Port 0 lets the system choose a free port; EchoPort reads the chosen one back after
        /// Start.
        /// </summary>
        readonly TcpListener echo = new TcpListener(IPAddress.Loopback, 0);

        public LocalProxyTests(AppHostFixture app)
        {
            this.app = app;
            app.StartSystemProxy();
            echo.Start();
            // The accept loop runs on a background thread and serves each client on its own
            // thread, so several tunnels can be open at once.
            new Thread(() =>
            {
                // Stopping the listener in Dispose makes AcceptTcpClient throw a SocketException,
                // which ends the loop quietly.
                try
                {
                    while (true)
                    {
                        var client = echo.AcceptTcpClient();
                        new Thread(() =>
                        {
                            using (client)
                            {
                                var stream = client.GetStream();
                                // Every connection first receives "hello ", then gets back
                                // whatever it sends until the client closes and Read returns 0.
                                var hello = Encoding.ASCII.GetBytes("hello ");
                                stream.Write(hello, 0, hello.Length);
                                var buffer = new byte[1024];
                                int n;
                                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    stream.Write(buffer, 0, n);
                                }
                            }
                        }) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        int EchoPort
        {
            // The cast needs the listener to be started, because only then does it have its final
            // endpoint.
            get { return ((IPEndPoint)echo.LocalEndpoint).Port; }
        }

        public void Dispose()
        {
            echo.Stop();
            // A test may have switched the account to paid, so it is reset here for the next test
            // in the shared fixture.
            app.SetPaid(false);
        }

        /// <summary>
        /// Proves both directions of a tunnel: the exactly six-byte greeting comes from the echo
        /// server, and the four bytes sent come back unchanged.
        /// </summary>
        static void AssertEchoes(NetworkStream stream)
        {
            Assert.Equal("hello ", Encoding.ASCII.GetString(SocksClient.Read(stream, 6)));
            var ping = Encoding.ASCII.GetBytes("ping");
            stream.Write(ping, 0, ping.Length);
            Assert.Equal("ping", Encoding.ASCII.GetString(SocksClient.Read(stream, 4)));
        }

        [Fact]
        public void TunnelReachesTheTargetByNameAndByAddress()
        {
            // The first tunnel names the target by host name, the second by literal IPv4 address.
            using (var stream = SocksClient.Connect("localhost", EchoPort))
            {
                AssertEchoes(stream);
            }
            using (var stream = SocksClient.Connect("127.0.0.1", EchoPort))
            {
                AssertEchoes(stream);
            }
        }

        [Fact]
        public void PaidTunnelGoesThroughTheProxyLineAndUnpaidDirect()
        {
            using (var line = new ProxyLineServer())
            using (app.UseProxyLine(line.Port))
            {
                // The line only carries traffic for tokens in this set, here the fixture's paid
                // token.
                line.Tokens.Add(AppHostFixture.PaidToken);
                // Marking localhost as needing the JP route is what makes a paid tunnel to it use
                // the line.
                HostConstants.Hosts_NeedJP.Add("localhost");
                try
                {
                    using (var stream = SocksClient.Connect("localhost", EchoPort))
                    {
                        AssertEchoes(stream);
                    }
                    // Unpaid, the same host goes direct, so the line has carried nothing.
                    Assert.Empty(line.Carried);

                    app.SetPaid(true);
                    using (var stream = SocksClient.Connect("localhost", EchoPort))
                    {
                        AssertEchoes(stream);
                    }
                    // Once paid, the line has carried exactly one CONNECT for the echo port.
                    Assert.Equal(new[] { "CONNECT localhost:" + EchoPort }, line.Carried);

                    // An address alone is named from the DNS answers the app has seen.
                    DnsCacheMap.Ip2HostMap[BitConverter.ToUInt32(IPAddress.Loopback.GetAddressBytes(), 0)] = "localhost";
                    using (var stream = SocksClient.Connect("127.0.0.1", EchoPort))
                    {
                        AssertEchoes(stream);
                    }
                    // Only the last record is checked, and it names the host rather than the
                    // address 127.0.0.1.
                    Assert.Equal("CONNECT localhost:" + EchoPort, line.Carried.Last());
                }
                finally
                {
                    // The host rule and the DNS map are static, so they are cleared even on
                    // failure to keep other tests unaffected.
                    HostConstants.Hosts_NeedJP.Remove("localhost");
                    DnsCacheMap.Ip2HostMap.Clear();
                }
            }
        }

        [Fact]
        public void PortEightyRequestToARoutedHostIsForwardedAndTheLocalEndpointsAnswer()
        {
            // RouteTo sends requests for game.example to the origin's loopback port while the
            // using block lasts.
            using (var origin = new HttpOrigin())
            using (app.RouteTo("game.example", origin.Port))
            {
                // An ordinary path reaches the origin, whose body repeats the method, the target
                // with its query and the Host header.
                var reply = SocksClient.HttpGet(SocksClient.Connect("game.example", 80), "/page?x=1", "game.example");
                Assert.StartsWith("HTTP/1.1 200 OK", reply);
                Assert.EndsWith("origin saw GET /page?x=1 for game.example", reply);

                // The script, logo and crossdomain paths are answered by the proxy itself with the
                // content types shown, not by the origin.
                reply = SocksClient.HttpGet(SocksClient.Connect("game.example", 80), "/solvomex-pre-jquery.min.js", "game.example");
                Assert.Contains("Content-Type: text/javascript; charset=UTF-8", reply);
                Assert.Contains("window.SolvoMex", reply);

                reply = SocksClient.HttpGet(SocksClient.Connect("game.example", 80), "/SolvoMexLogoImage", "game.example");
                Assert.Contains("Content-Type: image/png", reply);
                Assert.Contains("PNG", reply);

                reply = SocksClient.HttpGet(SocksClient.Connect("game.example", 80), "/crossdomain.xml", "game.example");
                Assert.Contains("<allow-access-from domain=\"*\"", reply);

                // The manifest endpoint needs initialisation; for the Global module it answers an
                // empty JSON object with an open CORS header.
                app.WaitInitialized(DateTime.MinValue);
                reply = SocksClient.HttpGet(SocksClient.Connect("game.example", 80), "/WebAppManifest?" + Uri.EscapeDataString("{\"module\":\"Global\"}"), "game.example");
                Assert.Contains("Access-Control-Allow-Origin: *", reply);
                Assert.EndsWith("\r\n\r\n{}", reply);
            }
        }

        [Fact]
        public void GzipReplyIsPassedOnChunkedWithOneFraming()
        {
            using (var origin = new HttpOrigin())
            using (app.RouteTo("game.example", origin.Port))
            {
                var reply = SocksClient.HttpGet(SocksClient.Connect("game.example", 80), "/gzip", "game.example");
                var head = reply.Substring(0, reply.IndexOf("\r\n\r\n"));
                // Each header must appear exactly once, and there must be no Content-Length, so
                // the compressed body is sent chunked rather than with a second framing.
                Assert.Single(head.Split('\n'), l => l.StartsWith("Transfer-Encoding: chunked"));
                Assert.Single(head.Split('\n'), l => l.StartsWith("Content-Encoding: gzip"));
                Assert.DoesNotContain("Content-Length", head);
            }
        }

        [Fact]
        public void PaidRequestsGoThroughTheLineOrItsRelayAndComeBackRebuilt()
        {
            using (var origin = new HttpOrigin())
            using (var line = new ProxyLineServer())
            using (app.UseProxyLine(line.Port))
            using (app.RouteTo("paid.example", origin.Port))
            {
                // The line maps paid.example to the origin and accepts the paid token, so paid
                // requests it carries reach the same origin.
                line.Tokens.Add(AppHostFixture.PaidToken);
                line.HostMap["paid.example"] = origin.Port;
                HostConstants.Hosts_NeedJP.Add("paid.example");
                app.SetPaid(true);
                try
                {
                    // The host rule asks for the line's HTTP proxy form; the page gets the footer
                    // script.
                    var reply = SocksClient.HttpGet(SocksClient.Connect("paid.example", 80), "/page.html", "paid.example");
                    // With the host rule set, the line records the request in its HTTP proxy form
                    // with the full URL and port.
                    Assert.Equal("PROXY http://paid.example:80/page.html", line.Carried.Last());
                    // The footer script is inserted between </body> and </html> of the origin's
                    // page.
                    Assert.Contains("<body>page</body><script type=\"text/javascript\">", reply);
                    Assert.Contains("window.SolvoMex.Accelerated=true;", reply);
                    Assert.EndsWith("</script></html>", reply);

                    // A module's marker asks for the relay: its cookies come back one by one and
                    // the body as the origin sent it.
                    HostConstants.Hosts_NeedJP.Remove("paid.example");
                    StaticData.HttpHackFlagHostMap.Clear();
                    var stream = SocksClient.Connect("paid.example", 80);
                    // The request is written raw so that it can carry the
                    // SolvoMex-Need-Socket-Proxy header.
                    var request = Encoding.ASCII.GetBytes("GET /page.html HTTP/1.1\r\nHost: paid.example\r\nSolvoMex-Need-Socket-Proxy: 1\r\n\r\n");
                    stream.Write(request, 0, request.Length);
                    // ReadToEnd returns only once the proxy closes the connection.
                    reply = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                    // The relay form is recorded as WEB plus the URL without the port.
                    Assert.Equal("WEB http://paid.example/page.html", line.Carried.Last());
                    // The origin's two Set-Cookie headers are passed on as two separate lines.
                    Assert.Contains("Set-Cookie: a=1; path=/\r\nSet-Cookie: b=2; path=/\r\n", reply);
                    Assert.Contains("<html><body>page</body>", reply);

                    // The Global module's rule for an installed app, offered the request, asks
                    // for the line.
                    app.WaitInitialized(DateTime.MinValue);
                    Android.App.HostPlatform.HostMap["api.game.example"] = origin.Port;
                    line.HostMap["api.game.example"] = origin.Port;
                    reply = SocksClient.HttpGet(SocksClient.Connect("api.game.example", 80), "/status", "api.game.example");
                    // This host is not in Hosts_NeedJP; the Global module's rule for the installed
                    // app sends it through the line.
                    Assert.Equal("PROXY http://api.game.example:80/status", line.Carried.Last());
                    Assert.EndsWith("origin saw GET /status for api.game.example", reply);
                    // A matched rule is reported as an analytics event named after the module and
                    // its tag.
                    Assert.Contains("event ModuleGlobalExampleGame MATCH_HTTP_RULE", TalkingDataSdk.Recorded.Calls);
                }
                finally
                {
                    // Only the host rule needs removing here; the line, the route and the origin
                    // are released by their using blocks.
                    HostConstants.Hosts_NeedJP.Remove("paid.example");
                }
            }
        }

        [Fact]
        public void UdpRelayCarriesADatagramAndItsAnswer()
        {
            // Both sockets bind to loopback port 0, so the system picks free ports.
            using (var target = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var port = ((IPEndPoint)target.Client.LocalEndPoint).Port;
                // The header is address type 1 (IPv4 in SOCKS5), the four address bytes, then the
                // port high byte first; port 50000 (0xC350), for example, gives 195 then 80.
                var header = new byte[] { 1, 127, 0, 0, 1, (byte)(port >> 8), (byte)port };
                var datagram = header.Concat(Encoding.ASCII.GetBytes("ping")).ToArray();
                // The datagram goes to the UDP side of the local SOCKS port, which relays the
                // payload after the header.
                client.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, StaticData.LocalSocksPort));

                // The receive timeouts make a lost datagram fail the test after five seconds
                // instead of hanging.
                target.Client.ReceiveTimeout = 5000;
                IPEndPoint from = null;
                Assert.Equal("ping", Encoding.ASCII.GetString(target.Receive(ref from)));
                // The answer goes to the relay's endpoint, which the first Receive stored in from.
                target.Send(Encoding.ASCII.GetBytes("pong"), 4, from);

                client.Client.ReceiveTimeout = 5000;
                var answer = client.Receive(ref from);
                // The relayed answer carries the same header, naming the target as its source,
                // followed by the payload.
                Assert.Equal(header.Concat(Encoding.ASCII.GetBytes("pong")).ToArray(), answer);
            }
        }
    }

    /// <summary>
    /// An HTTP origin on loopback that says what it was asked.
    /// </summary>
    sealed class HttpOrigin : LoopbackServer
    {
        /// <summary>
        /// Port 0 makes the base server listen on a free loopback port.
        /// </summary>
        public HttpOrigin() : base(0)
        {
        }

        static System.Collections.Generic.KeyValuePair<string, string> H(string name, string value)
        {
            return new System.Collections.Generic.KeyValuePair<string, string>(name, value);
        }

        /// <summary>
        /// Each connection is read in full, request line, headers and body, and is then answered
        /// according to the target path.
        /// </summary>
        protected override void Handle(NetworkStream stream)
        {
            string method, target;
            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> headers;
            ReadRequest(stream, out method, out target, out headers);
            ReadBody(stream, headers);
            switch (target)
            {
                case "/page.html":
                    // The page sends two Set-Cookie headers so that the relay test can check they
                    // stay separate.
                    WriteResponse(stream, 200, "OK", new[] { H("Content-Type", "text/html"), H("Set-Cookie", "a=1; path=/"), H("Set-Cookie", "b=2; path=/") },
                        Encoding.UTF8.GetBytes("<html><body>page</body></html>"));
                    break;
                case "/gzip":
                    var zipped = new MemoryStream();
                    // The gzip stream is disposed before ToArray so that its final block and
                    // trailer are in the buffer; 11 is the byte length of "zipped text".
                    using (var gzip = new System.IO.Compression.GZipStream(zipped, System.IO.Compression.CompressionMode.Compress))
                    {
                        gzip.Write(Encoding.UTF8.GetBytes("zipped text"), 0, 11);
                    }
                    WriteResponse(stream, 200, "OK", new[] { H("Content-Type", "text/plain"), H("Content-Encoding", "gzip") }, zipped.ToArray());
                    break;
                default:
                    WriteResponse(stream, 200, "OK", new[] { H("Content-Type", "text/plain") },
                        Encoding.UTF8.GetBytes("origin saw " + method + " " + target + " for " + Header(headers, "Host")));
                    break;
            }
        }
    }
}
