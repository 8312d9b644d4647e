/*
 * Value type with three integer fields, MemberLevel, FirstFlagship and FurnitureCoin, all zero by
 * default.
 */
namespace SolvoMex.AndroidCore.Modules.KanColle
{
	internal struct KanCollePortInformation
	{
		public int MemberLevel;
		public int FirstFlagship;
		public int FurnitureCoin;
	}
}
