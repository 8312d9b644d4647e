using System;

namespace SolvoMex.AndroidCore.Modules.Global
{
	[Flags]
	internal enum AppGenericRuleMatchType
	{
		/// <summary>
		/// There is one bit per field of AppGenericRuleMatch, from 1 up to 512 for UrlRegex;
		/// Undefined is none of them.
		/// </summary>
		Undefined = 0,
		Method = 1 << 0,
		Host = 1 << 1,
		HostEnd = 1 << 2,
		HostStart = 1 << 3,
		HostRegex = 1 << 4,
		PortList = 1 << 5,
		PathStart = 1 << 6,
		PathExtension = 1 << 7,
		PathExtensionNoEmpty = 1 << 8,
		UrlRegex = 1 << 9
	}
}
