/*
 * Seven dictionary entry kinds numbered 0 to 6 in order; Normal is the default.
 */
namespace SolvoMex.AndroidCore.Modules.GranblueFantasy
{
	internal enum CnDicType
	{
		Normal,
		Null1,
		Null2,
		SkillComment,
		BuffDebuffComment,
		StoryTitle,
		CssContent
	}
}
