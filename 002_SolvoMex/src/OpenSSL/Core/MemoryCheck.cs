namespace OpenSSL.Core
{
	/// <summary>
	/// The values 0 to 3 match OpenSSL's CRYPTO_MEM_CHECK_* mode numbers, so they must not be
	/// renumbered.
	/// </summary>
	public enum MemoryCheck
	{
		/// <summary>
		/// Nothing should be allocated when compiled with CRYPTO_MDEBUG
		/// </summary>
		Off = 0,
		/// <summary>
		/// Constructors and destructors are always enabled
		/// </summary>
		On = 1,
		/// <summary>
		/// Application's debugging is enabled. Hence all mallocs will be tracked
		/// </summary>
		Enable = 2,
		/// <summary>
		/// Normal levels of debugging occur.
		/// </summary>
		Disable = 3
	}
}
