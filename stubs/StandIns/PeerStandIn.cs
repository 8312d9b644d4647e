// Stands in for another instance of the app on the local network, which can't be had here: it
// answers the app's scan on the scan port ("SolvoMex-Scan" gets "SolvoMex:<port>") and takes the
// logs the app posts to /SolvoMexRemoteLog.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandIns
{
    public class PeerStandIn : LoopbackServer
    {
        public const int ScanPort = 18099;

        readonly UdpClient scan;

        /// <summary>
        /// The texts the app has posted, oldest first.
        /// </summary>
        public readonly ConcurrentQueue<string> Logs = new ConcurrentQueue<string>();

        public PeerStandIn(int port = 0) : base(port)
        {
            scan = new UdpClient(new IPEndPoint(IPAddress.Loopback, ScanPort));
            new Thread(Answer) { IsBackground = true, Name = "PeerStandIn scan" }.Start();
        }

        void Answer()
        {
            var answer = Encoding.ASCII.GetBytes("SolvoMex:" + Port);
            while (true)
            {
                IPEndPoint from = null;
                try
                {
                    if (Encoding.ASCII.GetString(scan.Receive(ref from)) == "SolvoMex-Scan")
                    {
                        scan.Send(answer, answer.Length, from);
                    }
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
            }
        }

        protected override void Handle(NetworkStream stream)
        {
            string method, target;
            List<KeyValuePair<string, string>> headers;
            if (!ReadRequest(stream, out method, out target, out headers))
            {
                return;
            }
            var body = ReadBody(stream, headers);
            if (method == "POST" && target == "/SolvoMexRemoteLog")
            {
                Logs.Enqueue(Encoding.UTF8.GetString(body));
                WriteResponse(stream, 200, "OK", new KeyValuePair<string, string>[0], new byte[0]);
            }
            else
            {
                WriteResponse(stream, 404, "Not Found", new KeyValuePair<string, string>[0], new byte[0]);
            }
        }

        public override void Dispose()
        {
            scan.Close();
            base.Dispose();
        }
    }
}
