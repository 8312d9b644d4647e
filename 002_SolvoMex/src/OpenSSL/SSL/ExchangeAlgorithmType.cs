/*
 * Key exchange algorithm identifiers numbered 0 to 6, with None as 0.
 */
namespace OpenSSL.SSL
{
	public enum ExchangeAlgorithmType
	{
		None = 0,
		RsaSign = 1,
		RsaKeyX = 2,
		DiffieHellman = 3,
		Kerberos = 4,
		Fortezza = 5,
		ECDiffieHellman = 6,
	}
}
