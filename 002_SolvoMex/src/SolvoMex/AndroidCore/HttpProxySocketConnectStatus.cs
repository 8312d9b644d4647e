/*
 * Connection states numbered 0 to 3 in order; Wait comes first, so it is the default.
 */
namespace SolvoMex.AndroidCore
{
	internal enum HttpProxySocketConnectStatus
	{
		Wait,
		Success,
		ConnectionFailed,
		TokenInvalid
	}
}
