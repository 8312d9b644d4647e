/*
 * Three resource kinds numbered 0 to 2 in order; Normal is the default.
 */
namespace SolvoMex.AndroidCore.Modules.KanColle
{
	internal enum ModuleResourceType
	{
		Normal,
		Needful,
		Gadget
	}
}
