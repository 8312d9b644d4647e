/*
 * Two-way DNS choice, Default 0 and Custom 1; an unset field reads as Default.
 */
namespace SolvoMex.AndroidCore
{
	public enum DnsUseType
	{
		Default = 0,
		Custom = 1
	}
}
