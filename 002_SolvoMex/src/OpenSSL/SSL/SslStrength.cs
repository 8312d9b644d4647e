namespace OpenSSL.SSL
{
	public enum SslStrength
	{
		/// <summary>
		/// SSL 3.0 128-bit RC4, or TLS 1.0 AES, or DHE/EDH with a cert up to 4096, or a
		/// KeyExchange with either SHA-256 or MD5 of 1024
		/// </summary>
		High = 4,
		/// <summary>
		/// SSL 3.0 with MD5, 128-bit RC2, IDEA 
		/// </summary>
		Medium = 2,
		/// <summary>
		/// SSL 3.0 with DES
		/// </summary>
		Low = 1,
		/// <summary>
		/// All is 4 | 2 | 1, which is 7: every strength level together.
		/// </summary>
		All = High | Medium | Low
	}
}
