namespace OpenSSL.SSL
{
	enum VerifyMode
	{
		/// <summary>
		/// The bits combine, and the values match OpenSSL's SSL_VERIFY_* flags.
		/// </summary>
		SSL_VERIFY_NONE = 0x00,
		SSL_VERIFY_PEER = 0x01,
		/// <summary>
		/// Can't be used by the clients
		/// </summary>
		SSL_VERIFY_FAIL_IF_NO_PEER_CERT = 0x02,
		/// <summary>
		/// Only used by the server
		/// </summary>
		SSL_VERIFY_CLIENT_ONCE = 0x04
	}
}
