/*
 * Pairs a URL Regex with a payload kind and an array of path rules.
 */
using System.Text.RegularExpressions;

namespace SolvoMex.AndroidCore.Modules.GranblueFantasy
{
	internal struct CnDicMatchRule
	{
		public Regex UrlRule;
		public CnDicMatchDataType DataType;
		public CnDicPathMatchRule[] DataRule;
	}
}
