/*
 * Validates server certificate chains with the platform's default X509 trust manager. When that
 * manager rejects a chain, it still accepts it if the leaf certificate's SHA-1 fingerprint is
 * listed in StaticData.TrustedCerts.
 */
using Android.Runtime;
using Javax.Net.Ssl;
using System;
using System.Linq;

namespace SolvoMex.AndroidCore
{
    public class CompleteX509TrustManager : Java.Lang.Object, IX509TrustManager
    {
        private readonly IX509TrustManager defaultTrustManager;

        public CompleteX509TrustManager()
        {
            string algorithm = TrustManagerFactory.DefaultAlgorithm;
            TrustManagerFactory factory = TrustManagerFactory.GetInstance(algorithm);

            // A null KeyStore makes the factory use the system's default trust store. The first
            // manager it returns is cast and used as the X509 one.
            factory.Init((Java.Security.KeyStore)null);
            ITrustManager[] managers = factory.GetTrustManagers();

#pragma warning disable 612, 618
            defaultTrustManager = managers[0].JavaCast<IX509TrustManager>();
#pragma warning restore 612, 618
        }

        public void CheckClientTrusted(Java.Security.Cert.X509Certificate[] chain, string authType)
        {
        }

        public void CheckServerTrusted(Java.Security.Cert.X509Certificate[] chain, string authType)
        {
            try
            {
                defaultTrustManager.CheckServerTrusted(chain, authType);
            }
            catch (Java.Security.Cert.CertificateException)
            {
                if (chain.Length > 0)
                {
                    // Only the first certificate in the chain is fingerprinted, and the result is
                    // upper-cased before lookup, so TrustedCerts entries must be in upper case to
                    // match.
                    var fingerprint = Tools.HashSha1(chain[0].GetEncoded()).ToUpper();
                    if (StaticData.TrustedCerts.Contains(fingerprint))
                    {
                        return;
                    }
                }
                throw new Java.Security.Cert.CertificateException();
            }
        }

        public Java.Security.Cert.X509Certificate[] GetAcceptedIssuers()
        {
            return null;
        }
    }
}
