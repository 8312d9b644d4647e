using System;

namespace SolvoMex.AndroidCore
{
	[Flags]
	internal enum HttpHeaderHackFlag
	{
		/// <summary>
		/// Each flag is one bit, from 0x1 through 0x800, so one value can carry several flags at
		/// once.
		/// </summary>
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
		NeedHttpCdnProxy = 1 << 11
	}
}
