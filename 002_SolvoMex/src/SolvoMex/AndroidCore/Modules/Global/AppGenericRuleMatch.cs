/*
 * Mutable value type holding one URL matching rule: three-state flags, a MatchTypes bit set, a
 * method, host and path criteria, port and extension lists and compiled Regex objects. A copy of
 * the struct still shares the same List and Regex instances.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SolvoMex.AndroidCore.Modules.Global
{
	internal struct AppGenericRuleMatch
	{
		public AppGenericRuleBoolType IsHTTPS;
		public AppGenericRuleBoolType IsExcludedNativeSocket;
		public AppGenericRuleBoolType IsExcludedAll;
		public AppGenericRuleMatchType MatchTypes;
		public HttpRequestMethod Method;
		public string Host;
		public string HostEnd;
		public string HostStart;
		public Regex HostRegex;
		public List<int> PortList;
		public string PathStart;
		public List<string> PathExtension;
		public bool PathExtensionNoEmpty;
		public Regex UrlRegex;
	}
}
