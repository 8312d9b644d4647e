/*
 * Pairs a DateTime with a byte array; a default instance holds DateTime.MinValue and null content.
 */
using System;

namespace SolvoMex.AndroidCore.Modules.KanColle
{
	internal struct KanColleServerApiCacheInfo
	{
		public DateTime Time;
		public byte[] Content;
	}
}
