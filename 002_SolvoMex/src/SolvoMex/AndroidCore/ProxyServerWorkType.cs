namespace SolvoMex.AndroidCore
{
	/// <summary>
	/// 代理服务器的工作类型
	/// </summary>
	internal enum ProxyServerWorkType
	{
		/// <summary>
		/// 作为HTTP/HTTPS代理服务器工作。
		/// </summary>
		Http,
		/// <summary>
		/// 作为SOCKS5代理服务器工作。
		/// </summary>
		Socks5
	}
}
