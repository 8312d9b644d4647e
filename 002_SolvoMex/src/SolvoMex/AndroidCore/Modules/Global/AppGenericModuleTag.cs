/*
 * Holds one module tag for the per-app rules: its key, two display names, and a map from config
 * key to the rule configs grouped under it.
 */
using SolvoMex.AndroidCore.Modules.Global;
using System.Collections.Generic;

namespace SolvoMex.AndroidCore.Modules.Global
{
    class AppGenericModuleTag
    {
        public string TagKey = "";//对应手机模块definitions下的id
        public string ShowPackName = "";
        public string ShowName = "";
        public Dictionary<string, AppGenericRuleConfigClass> RuleConfigClass = new Dictionary<string, AppGenericRuleConfigClass>();

        public AppGenericModuleTag() { }
    }
}
