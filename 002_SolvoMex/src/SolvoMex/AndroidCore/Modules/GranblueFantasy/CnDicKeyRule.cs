using System;

namespace SolvoMex.AndroidCore.Modules.GranblueFantasy
{
	[Flags]
	internal enum CnDicKeyRule
	{
		/// <summary>
		/// Normal is 0 and has no flag. The other bits combine; for example, 1 | 8 is 9.
		/// </summary>
		Normal = 0,
		SplitFromSlash = 1 << 0,
		AngleBracketsNoSplitFromSlash = 1 << 1,
		FullWidthParentheseNoSplitFromSlash = 1 << 2,
		SplitFromSpaceAndPentagram = 1 << 3,

		// The names the translation code uses, for the same bits.
		SplitStarSymbol = SplitFromSpaceAndPentagram,
		SplitSlash = SplitFromSlash,
		WhenRubytext = AngleBracketsNoSplitFromSlash,
		WhenNobraces = FullWidthParentheseNoSplitFromSlash
	}
}
