/*
 * Cache lifetime choices, None 0, Forever 1 and OneDay 2; None is the default.
 */
namespace SolvoMex.AndroidCore
{
	internal enum GamePermanentCacheType
	{
		None = 0,
		Forever = 1,
		OneDay = 2
	}
}
