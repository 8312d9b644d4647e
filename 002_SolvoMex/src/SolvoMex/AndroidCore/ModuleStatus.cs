/*
 * Tri-state switch, Undefined -1, Disable 0 and Enable 1; an unset field reads as Disable, not
 * Undefined.
 */
namespace SolvoMex.AndroidCore
{
	public enum ModuleStatus
	{
		Undefined = -1,
		Disable = 0,
		Enable = 1
	}
}
