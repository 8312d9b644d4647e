/*
 * Two payload kinds, Json 0 and Html 1; Json is the default.
 */
namespace SolvoMex.AndroidCore.Modules.GranblueFantasy
{
	internal enum CnDicMatchDataType
	{
		Json,
		Html
	}
}
