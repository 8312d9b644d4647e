/*
 * None is 0, and the three hash list kinds follow implicitly as 1, 2 and 3.
 */
namespace SolvoMex.AndroidCore.Modules.PrincessConnectReDive
{
	internal enum GamePathType
	{
		None = 0,
		FileMainHashList,
		FileStoryDataHashList,
		FileOtherHashList
	}
}
