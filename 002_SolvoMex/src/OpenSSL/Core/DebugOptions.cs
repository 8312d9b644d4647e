/*
 * Flags enum: Time and Thread are separate bits 1 and 2, and All combines them as 3.
 */
using System;

namespace OpenSSL.Core
{
	[Flags]
	public enum DebugOptions
	{
		Time = 0x01,
		Thread = 0x02,
		All = Time | Thread
	}
}
