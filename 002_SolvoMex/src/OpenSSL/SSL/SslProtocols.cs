namespace OpenSSL.SSL
{
	/// <summary>
	/// Specifies the SSL/TLS protocols that will be negotiated
	/// </summary>
	/// <remarks>Note that [Sl]SLv23 is ambiguous - it covers all available protocols 
	/// (including SSLv2)
	/// </remarks>
	public enum SslProtocols
	{
		/// <summary>
		/// Each protocol is a single bit, so protocols can be combined. No member uses 0x08.
		/// </summary>
		None = 0,
		/// <summary>
		/// Causes problems with weak servers
		/// </summary>
		Ssl2 = 0x01,
		Ssl3 = 0x02,
		Tls = 0x04,
		/// <summary>
		/// Use the newest possible version (based on the library available)
		/// </summary>
		Default = 0x10
	}
}
