/*
 * Callback that returns whether a remote certificate is accepted, given its chain, depth and a
 * VerifyResult.
 */
using OpenSSL.X509;

namespace OpenSSL.SSL
{
	public delegate bool RemoteCertificateValidationHandler(object sender,
		X509Certificate cert, X509Chain chain, int depth, VerifyResult result);
}
