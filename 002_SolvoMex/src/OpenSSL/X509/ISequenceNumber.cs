namespace OpenSSL.X509
{
	/// <summary>
	/// Only generates sequence numbers using a specified mask
	/// </summary>
	public interface ISequenceNumber
	{
		/// <summary>
		/// Gets the next sequence number.
		/// </summary>
		int Next();
	}
}
