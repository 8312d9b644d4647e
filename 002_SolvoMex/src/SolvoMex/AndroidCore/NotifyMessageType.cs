/*
 * Notification kinds with explicit values 1, 2, 3 and 5000; no member is 0, so a default value
 * matches none of them.
 */
namespace SolvoMex.AndroidCore
{
	public enum NotifyMessageType
	{
		VpnServiceStatus = 1,
		UserLoginStatus = 2,
		HaveNewVersion = 0x3,
		OtherError = 0x1388, // 5000
	}
}
