/*
 * Holds the host sets that decide which requests are routed through proxy lines. They are empty
 * until filled at run time. Each pair has an exact-name set and a postfix set. A postfix matches
 * the host itself or any subdomain: "example.com" matches "example.com" and "cdn.example.com", but
 * not "myexample.com". Each set is locked on itself while it is read.
 */
using System.Collections.Generic;

namespace SolvoMex.AndroidCore
{
    /// <summary>
    /// The host lists that route traffic through the VPN. The Global module fills every
    /// HashSet&lt;string&gt; field here by name from the server's HOST_RULE; the game modules add
    /// their own hosts to OtherPacHosts.
    /// </summary>
    internal static class HostConstants
    {
        /// <summary>
        /// The _ForCN and _ForGFW sets are checked only when the user's country is "CN".
        /// </summary>
        public static HashSet<string> Hosts_ForCN = new HashSet<string>();
        public static HashSet<string> HostPostfixs_ForCN = new HashSet<string>();
        public static HashSet<string> NeedMediaSocketProxyHosts_ForGFW = new HashSet<string>();
        public static HashSet<string> NeedMediaSocketProxyHostPostfixs_ForGFW = new HashSet<string>();
        public static HashSet<string> NeedMobileBigDataProxyHosts_ForGFW = new HashSet<string>();
        public static HashSet<string> NeedMobileBigDataProxyHostPostfixs_ForGFW = new HashSet<string>();
        public static HashSet<string> BlacklistHosts_ForCN = new HashSet<string>();
        public static HashSet<string> BlacklistHostPostfixs_ForCN = new HashSet<string>();
        /// <summary>
        /// These two count only when the country is "CN" and the user is also on that mobile
        /// network.
        /// </summary>
        public static HashSet<string> ChinaMobileHosts = new HashSet<string>();
        public static HashSet<string> ChinaMobileHostsPostfixs = new HashSet<string>();
        /// <summary>
        /// The _NeedJP sets are checked only when the user's country is not "JP".
        /// </summary>
        public static HashSet<string> Hosts_NeedJP = new HashSet<string>();
        public static HashSet<string> HostPostfixs_NeedJP = new HashSet<string>();
        public static HashSet<string> NeedMediaSocketProxyHosts_NeedJP = new HashSet<string>();
        public static HashSet<string> NeedMediaSocketProxyHostPostfixs_NeedJP = new HashSet<string>();
        public static HashSet<string> OtherPacHosts = new HashSet<string>();
        public static HashSet<string> OtherPacHostPostfixs = new HashSet<string>();
        public static HashSet<string> NoHttpHost = new HashSet<string>();
        public static HashSet<string> NoHttpHostPostfix = new HashSet<string>();
    }
}
