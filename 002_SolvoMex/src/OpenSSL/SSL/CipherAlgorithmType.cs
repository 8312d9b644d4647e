/*
 * Cipher algorithm identifiers with explicit values 0 to 13, None being 0, and Aes listed beside
 * separate Aes128, Aes192 and Aes256 entries.
 */
namespace OpenSSL.SSL
{
	/// <summary>
	/// Cipher algorithm types
	/// </summary>
	public enum CipherAlgorithmType
	{
		None = 0,
		Rc2 = 1,
		Rc4 = 2,
		Des = 3,
		Idea = 4,
		Fortezza = 5,
		Camellia128 = 6,
		Camellia256 = 7,
		Seed = 8,
		TripleDes = 9,
		Aes = 10,
        Aes128 = 11,
        Aes192 = 12,
        Aes256 = 13
	}
}
