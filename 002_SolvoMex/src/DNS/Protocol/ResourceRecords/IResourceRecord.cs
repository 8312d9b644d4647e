using System;

namespace DNS.Protocol.ResourceRecords
{
	/// <summary>
	/// Represents a resource record that may be require to answer a client query.
	/// </summary>
	public interface IResourceRecord : IMessageEntry
	{
		/// <summary>
		/// Gets the remaining time this resource is valid.
		/// </summary>
		TimeSpan TimeToLive { get; }
		/// <summary>
		/// DataLength is the byte count of Data, the record's raw data field.
		/// </summary>
		int DataLength { get; }
		byte[] Data { get; }
	}
}
