/*
 * One parsed path rule: where its text sits, the key flags and dictionary types to use, or nested
 * rules.
 */
namespace SolvoMex.AndroidCore.Modules.GranblueFantasy
{
    class CnDicPathMatchRule
    {
        public string[] DataPath;
        public CnDicKeyRule DicKeyRule;
        public int[] DicType;
        public bool IsExRule;
        public CnDicMatchDataType ExDataType;
        public CnDicPathMatchRule[] ExRule;
    }
}
