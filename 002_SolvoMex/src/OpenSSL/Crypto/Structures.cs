using System;

namespace OpenSSL.Crypto
{
    /// <summary>
    /// Message Digest context
    /// </summary>
    internal struct EVP_MD_CTX
    {
		/// <summary>
		/// Fields are kept in the order of the native context they mirror. Do not reorder or retype
		/// them.
		/// </summary>
		public IntPtr digest;
		public IntPtr engine;
		public uint flags;
		public IntPtr md_data;
		public IntPtr pctx;
		public IntPtr update;
    }
	
    /// <summary>
    /// Wraps key data from or to be used with an envelope.
    /// </summary>
    public struct Envelope
    {
       /// <summary>
       /// Keys holds one encrypted key per recipient as array segments. IV and Data go with them.
       /// </summary>
       public ArraySegment<byte>[] Keys;
       public byte[] IV;
       public byte[] Data;
    }
}
