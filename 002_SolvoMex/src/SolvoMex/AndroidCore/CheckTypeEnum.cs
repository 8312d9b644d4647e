/*
 * Three-way setting, Auto 0, Check 1 and NoCheck 2; an unset field reads as Auto.
 */
namespace SolvoMex.AndroidCore
{
	public enum CheckTypeEnum
	{
		Auto = 0,
		Check = 1,
		NoCheck = 2
	}
}
