/*
 * Nine proxy server kinds numbered 0 to 8; Normal, being 0, is the default.
 */
namespace SolvoMex.AndroidCore
{
	internal enum DownloadProxyServerType
	{
		Normal = 0,
		WebProxy = 1,
		unlockACGWebAuth = 2,
		AliyunAuthA = 3,
		AliyunAuthB = 4,
		AliyunAuthC = 5,
		NormalHTTPS = 6,
		Cloudflare = 7,
		CloudflareHTTPS = 8,
	}
}
