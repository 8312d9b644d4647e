/*
 * Five path match kinds numbered 0 to 4 in order; Path is the default.
 */
namespace SolvoMex.AndroidCore.Modules.GranblueFantasy
{
	internal enum ApiRedirectRuleUrlType
	{
		Path,
		PathStart,
		PathEnd,
		PathRegex,
		PathContain
	}
}
