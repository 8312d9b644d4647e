using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvoMex.AndroidCore
{
    /// <summary>
    /// The proxy lines of each kind, as the Global module fills them from the server, and the
    /// flags that tell the proxy how to carry a request.
    /// </summary>
    internal static class HttpHackConfig
    {
        static readonly Dictionary<ProxyServerType, List<ProxyLineInfo>> ProxyLines = new Dictionary<ProxyServerType, List<ProxyLineInfo>>();

        /// <summary>
        /// The marker headers a module sets on a request to ask for a proxy line.
        /// </summary>
        static readonly Dictionary<string, HttpHeaderHackFlag> MarkerHeaderFlags = new Dictionary<string, HttpHeaderHackFlag>
        {
            { "SolvoMex-Need-Web-Proxy", HttpHeaderHackFlag.NeedWebProxy },
            { "SolvoMex-Need-Socket-Proxy", HttpHeaderHackFlag.NeedClientSocketProxy },
            { "SolvoMex-Need-MediaJP-Proxy", HttpHeaderHackFlag.NeedMediaSocketJpProxy },
            { "SolvoMex-Need-Mobile-Big-Data-Proxy", HttpHeaderHackFlag.NeedMobileBigDataProxy },
            { "SolvoMex-Need-Long-Connection-Socket-Proxy", HttpHeaderHackFlag.NeedLongConnectionSocketProxy },
        };

        public static void ClearWebProxyServerList(ProxyServerType type)
        {
            lock (ProxyLines)
            {
                ProxyLines.Remove(type);
            }
        }

        public static void AddWebProxyServer(ProxyServerType type, ProxyLineInfo line)
        {
            line.ProxyType = type;
            lock (ProxyLines)
            {
                if (!ProxyLines.ContainsKey(type))
                {
                    ProxyLines[type] = new List<ProxyLineInfo>();
                }
                ProxyLines[type].Add(line);
            }
        }

        /// <summary>
        /// The line of that kind, or null when the server gave none; of the normal lines, the one
        /// the settings choose, else the first.
        /// </summary>
        public static ProxyLineInfo GetProxyLineInfo(ProxyServerType type)
        {
            lock (ProxyLines)
            {
                List<ProxyLineInfo> lines;
                if (!ProxyLines.TryGetValue(type, out lines) || lines.Count == 0)
                {
                    return null;
                }
                if (type == ProxyServerType.NormalHttpProxy)
                {
                    return lines.FirstOrDefault(l => l.Key == Config.SystemConfig.NetworkLine) ?? lines[0];
                }
                return lines[0];
            }
        }

        public static List<ProxyLineInfo> GetAllNormalProxyLine()
        {
            lock (ProxyLines)
            {
                List<ProxyLineInfo> lines;
                return ProxyLines.TryGetValue(ProxyServerType.NormalHttpProxy, out lines) ? new List<ProxyLineInfo>(lines) : new List<ProxyLineInfo>();
            }
        }

        /// <summary>
        /// The flags for a request: those of its host, from the server's host rules for the
        /// user's country, and those the modules' marker headers ask for, which are removed from
        /// the headers. Only a paid account's requests go through proxy lines, so an unpaid one
        /// gets no line flag.
        /// </summary>
        public static HttpHeaderHackFlag GetUrlHackFlag(Uri url, ref HttpHeaderMapInfo headers)
        {
            var flags = HttpHeaderHackFlag.None;
            foreach (var marker in MarkerHeaderFlags)
            {
                if (headers.ContainsKey(marker.Key))
                {
                    headers.Remove(marker.Key);
                    flags |= marker.Value;
                }
            }

            var host = url.Host.ToLower();
            var host_flags = StaticData.HttpHackFlagHostMap[host];
            if (host_flags == null)
            {
                host_flags = GetHostHackFlag(host);
                StaticData.HttpHackFlagHostMap[host] = host_flags;
            }
            flags |= (HttpHeaderHackFlag)host_flags;

            if (!StaticData.CheckNoExpires)
            {
                flags &= HttpHeaderHackFlag.IsBlackHost;
            }
            return flags;
        }

        static bool HostIn(string host, HashSet<string> hosts, HashSet<string> postfixs)
        {
            lock (hosts)
            {
                if (hosts.Contains(host))
                {
                    return true;
                }
            }
            lock (postfixs)
            {
                return postfixs.Any(postfix => host.EndsWith("." + postfix.TrimStart('.')) || host == postfix.TrimStart('.'));
            }
        }

        static HttpHeaderHackFlag GetHostHackFlag(string host)
        {
            var flags = HttpHeaderHackFlag.None;
            if (StaticData.Country == "CN")
            {
                if (HostIn(host, HostConstants.BlacklistHosts_ForCN, HostConstants.BlacklistHostPostfixs_ForCN))
                {
                    flags |= HttpHeaderHackFlag.IsBlackHost;
                }
                if (HostIn(host, HostConstants.Hosts_ForCN, HostConstants.HostPostfixs_ForCN)
                    || (StaticData.IsChinaMobile && HostIn(host, HostConstants.ChinaMobileHosts, HostConstants.ChinaMobileHostsPostfixs)))
                {
                    flags |= HttpHeaderHackFlag.NeedWebProxy;
                }
                if (HostIn(host, HostConstants.NeedMediaSocketProxyHosts_ForGFW, HostConstants.NeedMediaSocketProxyHostPostfixs_ForGFW))
                {
                    flags |= HttpHeaderHackFlag.NeedMediaSocketJpProxy;
                }
                if (HostIn(host, HostConstants.NeedMobileBigDataProxyHosts_ForGFW, HostConstants.NeedMobileBigDataProxyHostPostfixs_ForGFW))
                {
                    flags |= HttpHeaderHackFlag.NeedMobileBigDataProxy;
                }
            }
            if (StaticData.Country != "JP")
            {
                if (HostIn(host, HostConstants.Hosts_NeedJP, HostConstants.HostPostfixs_NeedJP))
                {
                    flags |= HttpHeaderHackFlag.NeedWebProxy;
                }
                if (HostIn(host, HostConstants.NeedMediaSocketProxyHosts_NeedJP, HostConstants.NeedMediaSocketProxyHostPostfixs_NeedJP))
                {
                    flags |= HttpHeaderHackFlag.NeedMediaSocketJpProxy;
                }
            }
            return flags;
        }

        /// <summary>
        /// Where a request flagged NeedMovedUrl is sent instead: the same URL over HTTPS.
        /// </summary>
        public static string GetMovedUrl(Uri url)
        {
            return new UriBuilder(url) { Scheme = "https", Port = url.IsDefaultPort ? -1 : url.Port }.Uri.ToString();
        }
    }
}
