/*
 * Holds a file's path, its hash as text and its integer size.
 */
namespace SolvoMex.AndroidCore.Modules.PrincessConnectReDive
{
	internal struct JpToTwFileInfo
	{
		public string FilePath;
		public string FileHash;
		public int FileSize;
	}
}
