/*
 * Two format values, PEM 1 and ASN1 2; no member is 0, so default(SslFileType) names neither.
 */
namespace OpenSSL.SSL
{
	enum SslFileType
	{
		PEM = 1,
		ASN1 = 2
	}
}
