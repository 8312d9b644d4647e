namespace DNS.Protocol.Marshalling
{
	/// <summary>
	/// Byte-order in which to read numeric values.
	/// </summary>
	public enum Endianness
	{
		/// <summary>
		/// Big Endian.
		/// </summary>
		Big,
		
		/// <summary>
		/// Little Endian.
		/// </summary>
		Little
	}
}
