/*
 * Decides from host lists whether a host's traffic goes through the proxy route and whether it is
 * not HTTP. Init rebuilds exact-host and suffix sets from HostConstants according to StaticData's
 * country and carrier. The two query methods check the exact set first, then a per-host cache,
 * then walk the host's suffixes. Every method holds the same lock because Init clears the sets
 * while the queries read and write the caches.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace SolvoMex.AndroidCore
{
    class VpnRouteManager
    {
        static HashSet<string> NeedPacHost = new HashSet<string>();
        static HashSet<string> NeedPacHostPostfix = new HashSet<string>();
        /// <summary>
        /// Caches each suffix-walk result, false included, per exact host text; it grows with each
        /// distinct host and is emptied only by Init.
        /// </summary>
        static Dictionary<string, bool> NeedPacHostPostfixCheckCache = new Dictionary<string, bool>();
        /// <summary>
        /// Literal IP addresses found in the exact route set, filled by Init.
        /// </summary>
        public static List<string> IPAddressHosts = new List<string>();
        static HashSet<string> NoHttpHost = new HashSet<string>();
        static HashSet<string> NoHttpHostPostfix = new HashSet<string>();
        static Dictionary<string, bool> NoHttpHostPostfixCheckCache = new Dictionary<string, bool>();

        static Mutex ThreadLocker_NeedPacHost = new Mutex(true);

        public static void Init()
        {
            lock (ThreadLocker_NeedPacHost)
            {
                // The caches are cleared with the sets, because cached answers come from the old
                // lists.
                NeedPacHost.Clear();
                NeedPacHostPostfix.Clear();
                NeedPacHostPostfixCheckCache.Clear();
                IPAddressHosts.Clear();

                NoHttpHost.Clear();
                NoHttpHostPostfix.Clear();
                NoHttpHostPostfixCheckCache.Clear();

                // CN adds its lists and, for China Mobile, the carrier list; any country but JP
                // adds the JP lists; the other lists are always added.
                if (StaticData.Country == "CN")
                {
                    NeedPacHost.UnionWith(HostConstants.Hosts_ForCN);
                    NeedPacHost.UnionWith(HostConstants.NeedMediaSocketProxyHosts_ForGFW);
                    NeedPacHost.UnionWith(HostConstants.NeedMobileBigDataProxyHosts_ForGFW);
                    NeedPacHost.UnionWith(HostConstants.BlacklistHosts_ForCN);

                    if (StaticData.IsChinaMobile)
                    {
                        NeedPacHost.UnionWith(HostConstants.ChinaMobileHosts);
                    }
                }
                if (StaticData.Country != "JP")
                {
                    NeedPacHost.UnionWith(HostConstants.Hosts_NeedJP);
                    NeedPacHost.UnionWith(HostConstants.NeedMediaSocketProxyHosts_NeedJP);
                }
                NeedPacHost.UnionWith(HostConstants.OtherPacHosts);

                if (StaticData.Country == "CN")
                {
                    NeedPacHostPostfix.UnionWith(HostConstants.HostPostfixs_ForCN);
                    NeedPacHostPostfix.UnionWith(HostConstants.NeedMediaSocketProxyHostPostfixs_ForGFW);
                    NeedPacHostPostfix.UnionWith(HostConstants.NeedMobileBigDataProxyHostPostfixs_ForGFW);
                    NeedPacHostPostfix.UnionWith(HostConstants.BlacklistHostPostfixs_ForCN);

                    if (StaticData.IsChinaMobile)
                    {
                        NeedPacHostPostfix.UnionWith(HostConstants.ChinaMobileHostsPostfixs);
                    }
                }
                if (StaticData.Country != "JP")
                {
                    NeedPacHostPostfix.UnionWith(HostConstants.HostPostfixs_NeedJP);
                    NeedPacHostPostfix.UnionWith(HostConstants.NeedMediaSocketProxyHostPostfixs_NeedJP);
                }
                NeedPacHostPostfix.UnionWith(HostConstants.OtherPacHostPostfixs);

                NoHttpHost.UnionWith(HostConstants.NoHttpHost);
                NoHttpHostPostfix.UnionWith(HostConstants.NoHttpHostPostfix);

                IPAddress __ip = null;
                // Only the exact set is scanned, so an IP in a suffix list is not added to
                // IPAddressHosts.
                foreach (var host in NeedPacHost)
                {
                    if (IPAddress.TryParse(host, out __ip))
                    {
                        IPAddressHosts.Add(host);
                    }
                }
            }
        }

        public static bool HostIsNeedRoute(string host)
        {
            lock (ThreadLocker_NeedPacHost)
            {
                if (NeedPacHost.Contains(host)) return true;

                // Exact matches are answered before the cache and are never written to it.
                if (NeedPacHostPostfixCheckCache.ContainsKey(host)) return NeedPacHostPostfixCheckCache[host];

                bool isNeedPac = false;
                string[] hostSubArr = host.Split('.');
                if (hostSubArr.Length > 0)
                {
                    string postfix = hostSubArr[hostSubArr.Length - 1];
                    // For "a.b.example.com" the suffixes checked are "example.com",
                    // "b.example.com", then "a.b.example.com", stopping at the first match. The
                    // last label alone is never checked, and a host with no dot never matches
                    // here.
                    for (int i = hostSubArr.Length - 2; i > -1; i--)
                    {
                        postfix = hostSubArr[i] + "." + postfix;
                        if (NeedPacHostPostfix.Contains(postfix))
                        {
                            isNeedPac = true;
                            break;
                        }
                    }
                }
                NeedPacHostPostfixCheckCache[host] = isNeedPac;

                return isNeedPac;
            }
        }
        /// <summary>
        /// Same lookup order as HostIsNeedRoute, using the NoHttp exact set, suffix set and its own
        /// cache.
        /// </summary>
        public static bool HostIsNotHttp(string host)
        {
            lock (ThreadLocker_NeedPacHost)
            {
                if (NoHttpHost.Contains(host)) return true;

                if (NoHttpHostPostfixCheckCache.ContainsKey(host)) return NoHttpHostPostfixCheckCache[host];

                bool isNotHttp = false;
                string[] hostSubArr = host.Split('.');
                if (hostSubArr.Length > 0)
                {
                    string postfix = hostSubArr[hostSubArr.Length - 1];
                    for (int i = hostSubArr.Length - 2; i > -1; i--)
                    {
                        postfix = hostSubArr[i] + "." + postfix;
                        if (NoHttpHostPostfix.Contains(postfix))
                        {
                            isNotHttp = true;
                            break;
                        }
                    }
                }
                NoHttpHostPostfixCheckCache[host] = isNotHttp;

                return isNotHttp;
            }
        }
    }
}
