using System.Collections.Generic;

namespace DNS.Protocol
{
	/// <summary>
	/// Represents a message to send or have been sent over the network.
	/// </summary>
	public interface IMessage
	{
		IList<Question> Questions { get; }
		int Size { get; }
		/// <summary>
		/// Serializes the message into the bytes sent over the network.
		/// </summary>
		byte[] ToArray();
	}
}
