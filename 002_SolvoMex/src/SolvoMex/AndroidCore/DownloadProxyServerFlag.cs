/*
 * Flags with bits 1 and 2 and no zero member, so a value with neither flag is plain 0.
 */
using System;

namespace SolvoMex.AndroidCore
{
	[Flags]
	internal enum DownloadProxyServerFlag
	{
		AllowDownload = 1 << 0,
		AllowDirect = 1 << 1
	}
}
