using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DNS.Client.RequestResolver;
using DNS.Protocol;
using DNS.Protocol.ResourceRecords;
using DNS.Server;

namespace SolvoMex.AndroidCore.Services
{
    /// <summary>
    /// The DNS server the VPN hands the device's queries to: it answers from DnsCacheMap, else
    /// asks the upstream the settings choose and caches the answer, which also teaches the proxy
    /// which name an address belongs to.
    /// </summary>
    internal class LocalDnsServer : IRequestResolver
    {
        const int UpstreamTimeoutMs = 5000;

        readonly DnsServer server;

        public int Port { get; private set; }

        /// <summary>
        /// Listens on loopback at that port, or at a free one for 0.
        /// </summary>
        public LocalDnsServer(int port)
        {
            if (port == 0)
            {
                using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
                }
            }
            Port = port;
            server = new DnsServer(this);
            var listening = new ManualResetEventSlim();
            server.Listening += (sender, e) => listening.Set();
            server.Listen(port, IPAddress.Loopback);
            listening.Wait(UpstreamTimeoutMs);
        }

        public void Stop()
        {
            server.Dispose();
        }

        /// <summary>
        /// The upstream server: the custom one, or the Wi-Fi network's when the settings ask for
        /// it; null for the system's own resolver.
        /// </summary>
        static IPAddress Upstream()
        {
            var config = Config.SystemConfig;
            if (config.DnsUseType == DnsUseType.Custom)
            {
                return IPAddress.Parse(config.CustomDnsServerAddress);
            }
            if (config.UseWifiDefaultDNS)
            {
                return NetworkInfoManager.NowWifiDnsServer;
            }
            return null;
        }

        public async Task<IResponse> Resolve(IRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            var response = Response.FromRequest(request);
            foreach (var question in request.Questions)
            {
                var answers = DnsCacheMap.GetCache(question.Name, question.Type);
                if (answers == null)
                {
                    var upstream = Upstream();
                    answers = upstream == null ? await AskSystem(question) : await AskUpstream(upstream, question);
                    if (answers == null)
                    {
                        response.ResponseCode = ResponseCode.NameError;
                        continue;
                    }
                    DnsCacheMap.SetCache(question.Name, question.Type, answers);
                }
                foreach (var answer in answers)
                {
                    response.AnswerRecords.Add(answer);
                }
            }
            return response;
        }

        /// <summary>
        /// One query over UDP from a socket kept out of the VPN; null when the name does not exist.
        /// </summary>
        static async Task<IList<IResourceRecord>> AskUpstream(IPAddress upstream, Question question)
        {
            var query = new Request { Id = new Random().Next(1, ushort.MaxValue), RecursionDesired = true };
            query.Questions.Add(question);
            using (var udp = new UdpClient(upstream.AddressFamily))
            {
                NetworkHookService.ProtectSocket(udp.Client.Handle.ToInt32());
                var bytes = query.ToArray();
                await udp.SendAsync(bytes, bytes.Length, new IPEndPoint(upstream, 53));
                var receive = udp.ReceiveAsync();
                if (await Task.WhenAny(receive, Task.Delay(UpstreamTimeoutMs)) != receive)
                {
                    throw new TimeoutException("DNS server " + upstream + " did not answer");
                }
                var answer = Response.FromArray(receive.Result.Buffer);
                return answer.ResponseCode == ResponseCode.NoError ? answer.AnswerRecords : null;
            }
        }

        static async Task<IList<IResourceRecord>> AskSystem(Question question)
        {
            var family = question.Type == RecordType.AAAA ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
            try
            {
                var addresses = await Dns.GetHostAddressesAsync(question.Name.ToString());
                return addresses.Where(a => a.AddressFamily == family)
                    .Select(a => (IResourceRecord)new IPAddressResourceRecord(question.Name, a, TimeSpan.FromMinutes(10))).ToList();
            }
            catch (SocketException)
            {
                return null;
            }
        }
    }
}
