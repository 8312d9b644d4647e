namespace OpenSSL.SSL
{
	/// <summary>
	/// Called when the client needs to supply a client certificate to the server.
	/// </summary>
	/// <param name="ssl"></param>
	/// <param name="cert"></param>
	/// <param name="key"></param>
	/// <returns></returns>
	internal delegate int ClientCertCallbackHandler(Ssl ssl, out OpenSSL.X509.X509Certificate cert, out OpenSSL.Crypto.CryptoKey key);

}
