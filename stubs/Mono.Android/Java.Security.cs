// Stands in for the Android platform (Java.Security and Java.Util of Mono.Android): the device's
// certificate store, which holds no certificate a user installed.
using System;

namespace Java.Util
{
    /// <summary>
    /// An empty certificate store: GetInstance ignores its type, Load reads nothing, Aliases ends
    /// at once and GetCertificate gives null, while Android's stores list the device's
    /// certificates.
    /// </summary>
    public interface IEnumeration
    {
        bool HasMoreElements { get; }
        Java.Lang.Object NextElement();
    }
}

namespace Java.Math
{
    public class BigInteger : Java.Lang.Object
    {
        readonly byte[] bigEndian;

        internal BigInteger(byte[] bigEndian)
        {
            this.bigEndian = bigEndian;
        }

        public byte[] ToByteArray()
        {
            return (byte[])bigEndian.Clone();
        }
    }
}

namespace Java.Security.Cert
{
    public abstract class Certificate : Java.Lang.Object
    {
        public string Type
        {
            get { return "X.509"; }
        }
    }

    public abstract class X509Certificate : Certificate
    {
        public abstract Java.Math.BigInteger SerialNumber { get; }
    }
}

namespace Java.Security
{
    public class KeyStore : Java.Lang.Object
    {
        class NoAliases : Java.Lang.Object, Java.Util.IEnumeration
        {
            public bool HasMoreElements
            {
                get { return false; }
            }

            public Java.Lang.Object NextElement()
            {
                throw new InvalidOperationException("No more elements");
            }
        }

        public static KeyStore GetInstance(string type)
        {
            return new KeyStore();
        }

        public void Load(System.IO.Stream stream, char[] password)
        {
        }

        public Java.Util.IEnumeration Aliases()
        {
            return new NoAliases();
        }

        public Cert.Certificate GetCertificate(string alias)
        {
            return null;
        }
    }
}
