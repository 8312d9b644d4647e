/*
 * Three resource kinds numbered 0 to 2 in order, with Normal as the default.
 */
namespace SolvoMex.AndroidCore.Modules.GranblueFantasy
{
	internal enum StaticResourceType
	{
		Normal,
		Needful,
		AssetsTimePath
	}
}
