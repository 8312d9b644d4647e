namespace OpenSSL.SSL
{
	/// <summary>
	/// Authentication method types
	/// </summary>
	enum AuthenticationMethod
	{
		/// <summary>
		/// The numeric values are explicit. Keep them stable when adding methods.
		/// </summary>
		None = 0,
		Rsa = 1,
		Dss = 2,
		DiffieHellman = 3,
		Kerberos = 4,
		ECDsa = 5,
	}
}
