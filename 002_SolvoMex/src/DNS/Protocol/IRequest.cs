namespace DNS.Protocol
{
	/// <summary>
	/// Represents a message with information to a request to a functionality of a server
	/// </summary>
	public interface IRequest : IMessage
	{
		/// <summary>
		/// Id pairs a request with its reply. RecursionDesired asks the server to resolve fully.
		/// </summary>
		int Id { get; set; }
		OperationCode OperationCode { get; set; }
		bool RecursionDesired { get; set; }
	}
}
