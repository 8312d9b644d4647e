/*
 * Describes one per-app routing rule: how matched traffic is proxied, whether content length must
 * be returned, the host and base path used for CDN rewrites, and the matches that select traffic.
 */
using SolvoMex.AndroidCore.Modules.Global;
using System.Collections.Generic;

namespace SolvoMex.AndroidCore.Modules.Global
{
    class AppGenericRuleConfigClass
    {
        public string ConfigKey = "";
        public string ShowName = "";
        public AppGenericProxyType ProxyType;
        public bool MustReturnContentLength = false;
        public bool Enable = true;
        public string ProxyHost = "";
        public string ProxyBasePath = "";
        public List<AppGenericRuleMatch> RuleMatchs = new List<AppGenericRuleMatch>();

        public AppGenericRuleConfigClass() { }
    }
}
