/*
 * Proxy kinds 0 to 6 are explicit; NormalCDN through CloudflareCDN_HTTPS continue implicitly as 7
 * to 10.
 */
namespace SolvoMex.AndroidCore.Modules.Global
{
	internal enum AppGenericProxyType
	{
		None = 0,
		NormalHttp = 1,
		NormalSocket = 2,
		MediaSocketJP = 3,
		MobileBigData = 4,
		AliyunCDN = 5,
		LongConnectionSocket = 6,
		NormalCDN,
		NormalCDN_HTTPS,
		CloudflareCDN,
		CloudflareCDN_HTTPS
	}
}
