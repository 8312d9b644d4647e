/*
 * Three-state value where Undefined, 0, is the default, and True and Flase are 1 and 2.
 */
namespace SolvoMex.AndroidCore.Modules.Global
{
	internal enum AppGenericRuleBoolType
	{
		Undefined = 0,
		True = 1,
		Flase = 2
	}
}
