using System;

namespace SolvoMex.AndroidCore
{
	[Flags]
	internal enum HttpHeaderHackFlag
	{
		/// <summary>
		/// Each flag is one bit, from 0x1 through 0x2000, so one value can carry several flags at
		/// once; the proxy's names below the bits stand for the same bits.
		/// </summary>
		None = 0,
		DestroyHost = 1 << 0,
		PostfixHost = 1 << 1,
		NeedMovedUrl = 1 << 2,
		NeedWebProxy = 1 << 3,
		NeedSocketProxy = 1 << 4,
		MustWebProxy = 1 << 5,
		NeedMediaSocketJpProxy = 1 << 6,
		IsBlackHost = 1 << 7,
		NeedHttpHeadHack = 1 << 8,
		NeedMobileBigDataProxy = 1 << 9,
		NeedLongConnectionSocketProxy = 1 << 10,
		NeedHttpCdnProxy = 1 << 11,
		NeedClientSocketProxy = 1 << 12,
		MustClientSocketProxy = 1 << 13,

		IsAbort = IsBlackHost,
		NeedRedirect = NeedMovedUrl,
		NeedReplaceHostToBaidu = DestroyHost,
		NeedPlusHostPort = PostfixHost,
		NeedMediaSocketProxy = NeedMediaSocketJpProxy,
		NeedMobileSocketProxy = NeedMobileBigDataProxy,
		NeedLongConnectProxy = NeedLongConnectionSocketProxy
	}
}
