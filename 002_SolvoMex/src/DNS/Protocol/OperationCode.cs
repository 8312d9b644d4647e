namespace DNS.Protocol
{
	/// <summary>
	/// Server functionalities
	/// </summary>
	public enum OperationCode
	{
		/// <summary>
		/// Standard query
		/// </summary>
		Query = 0,

		/// <summary>
		/// Inverse query, obsolete
		/// </summary>
		IQuery = 1,

		/// <summary>
		/// Server status
		/// </summary>
		Status = 2,

		/// <summary>
		/// Notify
		/// </summary>
		Notify = 4,

		/// <summary>
		/// Update
		/// </summary>
		Update = 5
	}
}
