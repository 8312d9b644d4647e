/*
 * Connectivity states NONE 0, WIFI 1 and MOBILE 2; NONE is the default.
 */
namespace SolvoMex.AndroidCore
{
	internal enum NetworkConnectivityType
	{
		NONE,
		WIFI,
		MOBILE
	}
}
