namespace OpenSSL.Core
{
	/// <summary>
	/// Callback delegate to obtain a certificate password for
	/// automated processing.
	/// </summary>
	/// <param name="verify"></param>
	/// <param name="userdata"></param>
	/// <returns></returns>
	public delegate string PasswordHandler(bool verify, object userdata);
}
