namespace DNS.Protocol
{
	/// <summary>
	/// Record classes
	/// </summary>
	public enum RecordClass
	{
		/// <summary>
		/// Internet
		/// </summary>
		IN = 1,

		/// <summary>
		/// Any
		/// </summary>
		ANY = 255
	}
}
