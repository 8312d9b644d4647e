// Stands in for an upstream DNS server (the Wi-Fi network's, or a custom one), which can't be had
// here: DNS 7.0.0's server answering from a master file of A records, on port 53 of a loopback
// address.
using System;
using System.Net;
using System.Threading;
using DNS.Server;

namespace StandIns
{
    public class DnsStandIn : IDisposable
    {
        readonly DnsServer server;
        public readonly MasterFile Records = new MasterFile();
        int asked;

        public DnsStandIn(IPAddress address)
        {
            server = new DnsServer(Records);
            server.Requested += (sender, e) => Interlocked.Increment(ref asked);
            var listening = new ManualResetEventSlim();
            server.Listening += (sender, e) => listening.Set();
            server.Errored += (sender, e) => Console.Error.WriteLine("dns stand-in: " + e.Exception.Message);
            server.Listen(53, address);
            if (!listening.Wait(5000))
            {
                throw new InvalidOperationException("The DNS stand-in could not listen on " + address + ":53");
            }
        }

        /// <summary>
        /// How many queries it has been asked.
        /// </summary>
        public int Asked
        {
            get { return asked; }
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }
}
