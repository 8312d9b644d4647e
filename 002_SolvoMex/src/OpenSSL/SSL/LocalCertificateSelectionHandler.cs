/*
 * Callback that picks the local certificate to present, given the target host, local certificates,
 * remote certificate and acceptable issuer names.
 */
using OpenSSL.X509;

namespace OpenSSL.SSL
{
	public delegate X509Certificate LocalCertificateSelectionHandler(object sender,
		string targetHost, X509List localCerts, X509Certificate remoteCert,
		string[] acceptableIssuers);
}
