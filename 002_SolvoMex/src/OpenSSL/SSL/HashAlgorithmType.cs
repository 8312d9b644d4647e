/*
 * Hash algorithm identifiers: None 0, Md5 1 and Sha1 2.
 */
namespace OpenSSL.SSL
{
	public enum HashAlgorithmType
	{
		None = 0,
		Md5 = 1,
		Sha1 = 2
	}
}
