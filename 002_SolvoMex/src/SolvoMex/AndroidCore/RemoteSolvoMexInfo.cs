/*
 * Holds an address string, a ushort port from 0 to 65535 and the DateTime of the last scan.
 */
using System;

namespace SolvoMex.AndroidCore
{
	internal struct RemoteSolvoMexInfo
	{
		public string addr;
		public ushort port;
		public DateTime LastScanTime;
	}
}
