/*
 * Finds other instances on the local network by broadcasting a scan datagram, then collects their
 * replies into a shared dictionary keyed by address. GetRemoteSolvoMexInfos fills that dictionary
 * and lists the entries that answered within the last minute. SelectRemoteSolvoMex reads the same
 * dictionary, so an address can only be chosen as proxy after its instance has answered a scan.
 * Both methods lock Seen while they use it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using LitJson;

namespace SolvoMex.AndroidCore
{
    /// <summary>
    /// Other instances of the app on the local network, found by a scan sent to the broadcast
    /// address of the Wi-Fi network on RemoteSolvoMexScanServerUdpPort, and the one chosen to
    /// relay downloads and remote logs.
    /// </summary>
    internal static class RemoteSolvoMexManager
    {
        const string ScanRequest = "SolvoMex-Scan";
        const string ScanAnswerPrefix = "SolvoMex:";
        const int ScanWaitMs = 500;
        static readonly TimeSpan SeenLifetime = TimeSpan.FromMinutes(1);

        static readonly Dictionary<string, RemoteSolvoMexInfo> Seen = new Dictionary<string, RemoteSolvoMexInfo>();

        public static WebProxy RemoteSolvoMexProxy { get; private set; }

        static IPAddress BroadcastAddress()
        {
            var wifi = (Android.Net.Wifi.WifiManager)StaticData.MainContextWrapper.GetSystemService(Android.Content.Context.WifiService);
            var dhcp = wifi.DhcpInfo;
            return new IPAddress(BitConverter.GetBytes(dhcp.IpAddress | ~dhcp.Netmask));
        }

        /// <summary>
        /// Scans, waits briefly for answers ("SolvoMex:&lt;port&gt;"), and lists the instances
        /// seen in the last minute: [{"addr", "port", "LastScanTime"}].
        /// </summary>
        public static JsonData GetRemoteSolvoMexInfos()
        {
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                udp.EnableBroadcast = true;
                var request = Encoding.ASCII.GetBytes(ScanRequest);
                udp.Send(request, request.Length, new IPEndPoint(BroadcastAddress(), Predefine.RemoteSolvoMexScanServerUdpPort));
                var until = DateTime.UtcNow.AddMilliseconds(ScanWaitMs);
                while (DateTime.UtcNow < until)
                {
                    // The timeout shrinks to the time left in the 500 ms window. It is kept at
                    // least 1 ms because a socket receive timeout of 0 means waiting forever.
                    udp.Client.ReceiveTimeout = Math.Max(1, (int)(until - DateTime.UtcNow).TotalMilliseconds);
                    IPEndPoint from = null;
                    string answer;
                    try
                    {
                        answer = Encoding.ASCII.GetString(udp.Receive(ref from));
                    }
                    catch (SocketException)
                    {
                        // A receive timeout surfaces as a SocketException, so the scan window ends
                        // here.
                        break;
                    }
                    ushort port;
                    // "SolvoMex:8080" yields port 8080; a reply without the prefix, or with a port
                    // above 65535, is ignored.
                    if (answer.StartsWith(ScanAnswerPrefix) && ushort.TryParse(answer.Substring(ScanAnswerPrefix.Length), out port))
                    {
                        lock (Seen)
                        {
                            // Keying by address means a repeated answer replaces the entry and
                            // refreshes its time.
                            Seen[from.Address.ToString()] = new RemoteSolvoMexInfo { addr = from.Address.ToString(), port = port, LastScanTime = DateTime.UtcNow };
                        }
                    }
                }
            }

            var result = new JsonData();
            result.SetJsonType(JsonType.Array);
            lock (Seen)
            {
                foreach (var info in Seen.Values)
                {
                    // Entries older than SeenLifetime are left out of the list but are never
                    // removed from Seen.
                    if (DateTime.UtcNow - info.LastScanTime < SeenLifetime)
                    {
                        var item = new JsonData();
                        item["addr"] = info.addr;
                        item["port"] = info.port;
                        item["LastScanTime"] = info.LastScanTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
                        result.Add(item);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Chooses the instance at that address as relay; an address not seen clears the choice.
        /// </summary>
        public static void SelectRemoteSolvoMex(string addr)
        {
            lock (Seen)
            {
                RemoteSolvoMexInfo info;
                // A null address, or one not in Seen, sets the proxy to null.
                RemoteSolvoMexProxy = addr != null && Seen.TryGetValue(addr, out info) ? new WebProxy(info.addr, info.port) : null;
            }
        }
    }
}
