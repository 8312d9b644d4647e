/*
 * Eight proxy server kinds numbered 0 to 7 in order, with None first as the default.
 */
namespace SolvoMex.AndroidCore
{
	internal enum ProxyServerType
	{
		None,
		NormalHttpProxy,
		HttpCdnProxy,      // 静态资源加速
		MediaSocketJpProxy,
		MediaSocketJpProxyChinaJump,
		CacheSocketProxy,
		MobileBigDataProxy,
		LongConnectionSocketProxy
	}
}
