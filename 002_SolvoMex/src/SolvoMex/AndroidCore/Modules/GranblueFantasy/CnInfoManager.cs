/*
 * Loads a translation payload into static tables, then uses them to rewrite game responses in
 * JSON, HTML and CSS. LoadInfo must run first. It merges dictionary entries into GameDicMaps by
 * dictionary type, replaces the CSS hack table and rebuilds MatchRuleList, which MatchRuleByUrl
 * searches by request path. The JSON and HTML methods take arrays of path rules and use them to
 * find text. FormatDicKey turns digits into {$num} markers, GetSplitKeys can split the text, keys
 * are looked up in the listed dictionary types in order, and the numbers are put back. Ex rules
 * send a JSON string holding URL-encoded HTML through nested HTML rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using LitJson;
using HtmlAgilityPack;
using static SolvoMex.AndroidCore.ServerApi;

namespace SolvoMex.AndroidCore.Modules.GranblueFantasy
{
    class CnInfoManager
    {
        /// <summary>
        /// Set from the payload's "tag" as the last step of LoadInfo, so it changes only when every
        /// earlier section of that payload loaded without throwing; it is empty until then.
        /// </summary>
        public static string UpdateTag = "";
        /// <summary>
        /// 游戏词典匹配规则工具
        /// <remarks>DicType : Dic.cn_dic_*.DicType</remarks>
        /// </summary>
        static Dictionary<int, Dictionary<string, string>> GameDicMaps = new Dictionary<int, Dictionary<string, string>>();
        /// <summary>
        /// 词典匹配规则
        /// </summary>
        static CnDicMatchRule[] MatchRuleList = new CnDicMatchRule[]{};
        /// <summary>
        /// CSS译文
        /// </summary>
        static Dictionary<string, string> CnCssHack = new Dictionary<string, string>();

        /// <summary>
        /// 词典发生变更，加载变更数据
        /// </summary>
        /// <param name="info_data"></param>
        public static void LoadInfo(string info_data)
        {

            // The payload goes through Base64Decode, then UnGzip, then UTF-8 decoding before
            // LitJson parses it. Nothing here catches a failure, so a bad payload throws out of
            // LoadInfo before any table has been touched.
            JsonData Json = JsonMapper.ToObject(Encoding.UTF8.GetString(Tools.UnGzip(ServerApiBase64.Base64Decode(info_data))));

            // When css_hack is present it replaces the whole CSS table, so entries from earlier
            // payloads that this one leaves out are dropped. Without the key the old table stays
            // as it is.
            if (Json.ContainsKeyPath("css_hack"))
            {
                CnCssHack.Clear();
                System.Collections.IDictionary css_hack_dic = Json["css_hack"];
                foreach (string key in css_hack_dic.Keys)
                {
                    // Values are stored as their ToString text, under the keys
                    // ResponseCssTranslate looks up: "all" or a normalized URL path.
                    CnCssHack[key] = css_hack_dic[key].ToString();
                }
            }

            // Unlike css_hack, dic_map merges. Types and keys missing from this payload keep their
            // old entries, and keys it does contain are overwritten. dic_map may be an object
            // keyed by type number or an array whose index is the type.
            if (Json.ContainsKeyPath("dic_map"))
            {
                if (Json["dic_map"].IsObject)
                {
                    System.Collections.IDictionary dic_map = Json["dic_map"];
                    foreach (Object dic_type in dic_map.Keys)
                    {

                        // A key that is neither int nor string leaves DicType at 0. A string that
                        // is not an integer makes Convert.ToInt32 throw: what this call has
                        // already loaded, the new CSS table and the types handled before it,
                        // stays, but the rule list and tag are not updated.
                        int DicType = 0;
                        if (dic_type is int)
                        {
                            DicType = (int)dic_type;
                        }
                        else if (dic_type is string)
                        {
                            DicType = Convert.ToInt32(dic_type);
                        }

                        // The type's dictionary is created even when its value holds no entries.
                        // An empty type still passes ContainsKey checks, such as the type 6 check
                        // in ResponseCssTranslate.
                        if (!GameDicMaps.ContainsKey(DicType))
                        {
                            GameDicMaps[DicType] = new Dictionary<string, string>();
                        }


                        // A value that is not an object, such as a string or null, adds no entries
                        // to the type.
                        if (Json["dic_map"][dic_type.ToString()].IsObject)
                        {
                            System.Collections.IDictionary dic_item_map = dic_map[dic_type] as System.Collections.IDictionary;
                            if (dic_item_map != null)
                            {
                                foreach (string key in dic_item_map.Keys)
                                {
                                    // The JSON and HTML lookups use keys whose digit runs are
                                    // already {$num}, so a stored key that still contains digits
                                    // is only ever reached by the CSS lookup. The translate
                                    // methods treat an empty stored value as no translation.
                                    GameDicMaps[DicType][key] = dic_item_map[key].ToString();
                                }
                            }
                        }
                    }
                }
                else if (Json["dic_map"].IsArray)
                {
                    // Array form: element 0 fills type 0, element 1 fills type 1, and so on. A
                    // non-object element still creates its empty type.
                    for (int DicType = 0; DicType < Json["dic_map"].Count; DicType++)
                    {

                        if (!GameDicMaps.ContainsKey(DicType))
                        {
                            GameDicMaps[DicType] = new Dictionary<string, string>();
                        }


                        if (Json["dic_map"][DicType].IsObject)
                        {
                            System.Collections.IDictionary dic_item_map = Json["dic_map"][DicType];
                            if (dic_item_map != null)
                            {
                                foreach (string key in dic_item_map.Keys)
                                {
                                    GameDicMaps[DicType][key] = dic_item_map[key].ToString();
                                }
                            }
                        }
                    }
                }
            }

            // The rule list is built from scratch on every call. It is assigned even when dic_rule
            // is absent or not an array, so such a payload leaves MatchRuleList empty.
            List<CnDicMatchRule> match_rules = new List<CnDicMatchRule>();
            //dic_rule
            if (Json.ContainsKeyPath("dic_rule") && Json["dic_rule"].IsArray)
            {
                foreach (JsonData item in Json["dic_rule"])
                {

                    CnDicMatchRule RuleInfo = new CnDicMatchRule();
                    // url_regex is compiled as given, and MatchRuleByUrl tests it against the
                    // request path only. An invalid pattern throws and stops the load before
                    // MatchRuleList is replaced.
                    RuleInfo.UrlRule = new System.Text.RegularExpressions.Regex(item["url_regex"].ToString());
                    // data_type defaults to json. Any text other than "json" or "html" also keeps
                    // json.
                    RuleInfo.DataType = CnDicMatchDataType.Json;
                    if (item.ContainsKeyPath("data_type") && item["data_type"].IsString)
                    {
                        string dataType = item["data_type"].ToString();
                        if (dataType == "json")
                        {
                            RuleInfo.DataType = CnDicMatchDataType.Json;
                        }
                        else if (dataType == "html")
                        {
                            RuleInfo.DataType = CnDicMatchDataType.Html;
                        }
                    }

                    List<CnDicPathMatchRule> RuleList = new List<CnDicPathMatchRule>();
                    // Only the list for the chosen format is read: a json rule uses json_rule, an
                    // html rule uses html_rule, and the other key is ignored.
                    JsonData rule_data = null;
                    if (RuleInfo.DataType == CnDicMatchDataType.Json)
                    {
                        rule_data = item["json_rule"];
                    }
                    else if (RuleInfo.DataType == CnDicMatchDataType.Html)
                    {
                        rule_data = item["html_rule"];
                    }

                    if (rule_data != null)
                    {
                        foreach (JsonData item_json in rule_data)
                        {
                            // An entry without a string path comes back as null and is skipped, so
                            // a malformed entry drops only itself.
                            CnDicPathMatchRule ruleItem = LoadCnDicPathMatchRuleByJson(RuleInfo.DataType, item_json);
                            if (ruleItem != null)
                            {
                                RuleList.Add(ruleItem);
                            }
                        }
                    }
                    // A rule whose entries all come back null still gets an empty DataRule array.
                    // It can match a URL but carries no path rules to apply.
                    RuleInfo.DataRule = RuleList.ToArray();

                    match_rules.Add(RuleInfo);
                }
            }
            // The new array replaces the old one in a single assignment, after every rule has been
            // built.
            MatchRuleList = match_rules.ToArray();


            UpdateTag = Json["tag"].ToString();

        }

        /// <summary>
        /// 从json初始化CnDicPathMatchRule
        /// </summary>
        /// <param name="DataType"></param>
        /// <param name="json"></param>
        /// <returns></returns>
        private static CnDicPathMatchRule LoadCnDicPathMatchRuleByJson(CnDicMatchDataType DataType, JsonData json)
        {
            // Returns null when path is missing or not a string. For json data the path is split
            // on '/' with empty parts dropped, so "/list/{array}/name" becomes
            // ["list","{array}","name"]. For html it stays one XPath string, which
            // ResponseHtmlTranslateByDic reads as DataPath[0]. The result is either a nested ex
            // rule or a dictionary rule, never both.
            CnDicPathMatchRule Value = null;
            if (json.ContainsKeyPath("path") && json["path"].IsString)
            {
                Value = new CnDicPathMatchRule();


                if (DataType == CnDicMatchDataType.Json)
                {
                    Value.DataPath = json["path"].ToString().Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                }
                else if (DataType == CnDicMatchDataType.Html)
                {
                    Value.DataPath = new string[] { json["path"].ToString() };
                }

                bool IsExRule = false;
                // An ex rule reads its own data_type and json_rule or html_rule from the same
                // object and recurses with that format. Nesting can go to any depth and can switch
                // format. DicKeyRule and DicType stay unset on such a rule.
                if (json.ContainsKeyPath("ex_rule") && json["ex_rule"].IsBoolean && (bool)json["ex_rule"])
                {
                    IsExRule = true;
                    CnDicMatchDataType ExDataType = CnDicMatchDataType.Json;
                    if (json.ContainsKeyPath("data_type") && json["data_type"].IsString)
                    {
                        string dataType = json["data_type"].ToString();
                        if (dataType == "json")
                        {
                            ExDataType = CnDicMatchDataType.Json;
                        }
                        else if (dataType == "html")
                        {
                            ExDataType = CnDicMatchDataType.Html;
                        }
                    }

                    Value.IsExRule = IsExRule;
                    Value.ExDataType = ExDataType;

                    List<CnDicPathMatchRule> ExRuleList = new List<CnDicPathMatchRule>();
                    JsonData ex_rule_data = null;
                    if (ExDataType == CnDicMatchDataType.Json)
                    {
                        ex_rule_data = json["json_rule"];
                    }
                    else if (ExDataType == CnDicMatchDataType.Html)
                    {
                        ex_rule_data = json["html_rule"];
                    }


                    if (ex_rule_data != null)
                    {
                        foreach (JsonData item_json in ex_rule_data)
                        {
                            CnDicPathMatchRule ruleItem = LoadCnDicPathMatchRuleByJson(ExDataType, item_json);
                            if (ruleItem != null)
                            {
                                ExRuleList.Add(ruleItem);
                            }
                        }
                    }

                    // Nested entries without a string path are dropped, just as at the top level.
                    Value.ExRule = ExRuleList.ToArray();
                }
                else
                {

                    Value.IsExRule = IsExRule;
                    // key_rule is read as an int and cast to the CnDicKeyRule flags that
                    // GetSplitKeys tests with bitwise AND.
                    Value.DicKeyRule = (CnDicKeyRule)(int)json["key_rule"];
                    List<int> dic_types = new List<int>();
                    // dic_types is read as text and split on commas, so "2,5" gives [2,5] and
                    // empty parts are skipped. Order matters: the translate methods try the types
                    // in this order and stop at the first one that holds the key.
                    string[] _dic_types = json["dic_types"].ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int j = 0; j < _dic_types.Length; j++)
                    {
                        dic_types.Add(Convert.ToInt32(_dic_types[j]));
                    }
                    Value.DicType = dic_types.ToArray();

                }
            }
            return Value;
        }

        /// <summary>
        /// 按路径匹配Json节点
        /// </summary>
        /// <param name="json">Json数据</param>
        /// <param name="JsonPath">节点路径</param>
        /// <returns></returns>
        private static JsonData[] MatchJsonByPath(JsonData json, string[] JsonPath)
        {
            // Walks the path and returns the nodes that hold the last step, not that step's
            // values, so the caller can assign item[last] in place. Example: path
            // ["list","{array}","name"] on {"list":[{"name":"A"},{"name":"B"}]}. "list" moves into
            // the array, "{array}" recurses into each element with ["name"], and each element
            // holding "name" is returned, giving both objects. An empty path, a missing key or a
            // wrong node type at a fixed step returns null.
            if (JsonPath == null || JsonPath.Length == 0)
            {
                return null;
            }

            List<JsonData> match_list = new List<JsonData>();
            JsonData JsonNode = json;
            List<string> JsonPathNode = new List<string>(JsonPath);
            while (JsonPathNode.Count > 0)
            {
                // A * step needs an object, and on anything else it returns null. It fans out over
                // every value and recurses with the rest of the path. Values that do not match are
                // skipped, so the result can be empty but not null.
                if (JsonPathNode[0] == "*")
                {
                    if (!JsonNode.IsObject)
                    {
                        return null;
                    }
                    JsonPathNode.RemoveAt(0);
                    System.Collections.IDictionary obj = ((System.Collections.IDictionary)JsonNode);
                    foreach (JsonData v in obj.Values)
                    {
                        if (JsonPathNode.Count > 0)
                        {
                            JsonData[] child_list = MatchJsonByPath(v, JsonPathNode.ToArray());
                            if (child_list != null && child_list.Length > 0)
                            {
                                match_list.AddRange(child_list);
                            }
                        }
                        else
                        {
                            match_list.Add(v);
                        }

                    }
                    return match_list.ToArray();
                }
                else if (JsonPathNode[0] == "{array}")
                {
                    // {array} needs an array at this point; any other node returns null.
                    if (!JsonNode.IsArray)
                    {
                        return null;
                    }
                    JsonPathNode.RemoveAt(0);
                    // A path that ends in {array} matches the array itself, whose strings the
                    // caller translates.
                    if (JsonPathNode.Count == 0)
                    {
                        return new JsonData[] { JsonNode };
                    }
                    // Each element is walked with its own copy of the remaining path, so an
                    // element missing a key does not affect its siblings.
                    foreach (JsonData v in ((System.Collections.IList)JsonNode))
                    {
                        if (JsonPathNode.Count > 0)
                        {
                            JsonData[] child_list = MatchJsonByPath(v, JsonPathNode.ToArray());
                            if (child_list != null && child_list.Length > 0)
                            {
                                match_list.AddRange(child_list);
                            }
                        }
                        else
                        {
                            match_list.Add(v);
                        }

                    }
                    return match_list.ToArray();
                }
                else if (!JsonNode.ContainsKeyPath(JsonPathNode[0]))
                {
                    return null;
                }
                else
                {
                    // Only steps before the last one move into the node. On the last step the
                    // current node, which contains the key, is itself the match.
                    if (JsonPathNode.Count > 1)
                    {
                        JsonNode = JsonNode[JsonPathNode[0]];
                        JsonPathNode.RemoveAt(0);
                    }
                    else if (JsonPathNode.Count == 1)
                    {
                        match_list.Add(JsonNode);
                        return match_list.ToArray();
                    }
                }
            }

            return match_list.ToArray();
        }

        private static Regex Regex_Number = new Regex("[0-9]+");
        private static Regex Regex_NumberKey = new Regex(@"\{\$num\}");
        /// <summary>
        /// 格式化字典条目，将数字设置成匹配标签
        /// </summary>
        /// <param name="str"></param>
        /// <param name="val_list"></param>
        /// <returns></returns>
        private static string FormatDicKey(string str, out string[] val_list)
        {
            // Digit runs are collected left to right, and every run in the trimmed text becomes
            // {$num}. Replacement goes longest first so a short run cannot cut into a longer one.
            // "Lv 12 x2" replaces "12" and then "2", giving "Lv {$num} x{$num}"; doing "2" first
            // would give "Lv 1{$num} x{$num}". A repeated run is replaced everywhere on its first
            // turn. Only ASCII 0-9 count, so full-width digits stay in the key.
            string newStr = str.Trim();
            List<string> numlist = new List<string>();
            if (Regex_Number.IsMatch(newStr))
            {
                MatchCollection mat = Regex_Number.Matches(newStr);
                foreach (Match m in mat)
                {
                    numlist.Add(m.Value);
                }

                List<string> newNumList = Regex_Number.Matches(newStr).Cast<Match>().Select(item => item.Value)
                .OrderByDescending(item => item.Length).ToList();

                foreach (string item in newNumList)
                {
                    newStr = newStr.Replace(item, "{$num}");
                }
            }
            // val_list keeps duplicates and source order. That is the order in which the translate
            // methods refill {$num} markers, one per Replace call, left to right.
            val_list = numlist.ToArray();
            return newStr;
        }

        private static Regex Regex_ScriptHtmlTemplate = new Regex(@"\<\%.*?\%\>", RegexOptions.Multiline);
        /// <summary>
        /// Matches the placeholder together with an empty ="" right after it, if there is one, so
        /// that form is replaced whole as well.
        /// </summary>
        private static Regex Regex_ScriptHtmlTemplateKey = new Regex("%html_template_tag%(=\"\"){0,1}");
        /// <summary>
        /// 格式化HTML模板标签，将<% %>->%html_template_tag%
        /// </summary>
        /// <param name="str"></param>
        /// <param name="env_script_list"></param>
        /// <returns></returns>
        private static string FormatScriptHtmlTemplate(string str, out string[] env_script_list)
        {
            // Each <% … %> block is collected in source order and replaced by %html_template_tag%,
            // so neither the HTML parser nor the dictionary keys see template code;
            // ResponseHtmlTranslateByDic puts the blocks back in the same order. Without
            // RegexOptions.Singleline the dot does not cross a newline, so a block that spans
            // lines is not replaced.
            string newStr = str;
            List<string> env_script_list_buf = new List<string>();
            if (Regex_ScriptHtmlTemplate.IsMatch(newStr))
            {
                MatchCollection mat = Regex_ScriptHtmlTemplate.Matches(newStr);
                foreach (Match m in mat)
                {
                    env_script_list_buf.Add(m.Value);
                }

                List<string> env_script_list_items = Regex_ScriptHtmlTemplate.Matches(newStr).Cast<Match>().Select(item => item.Value)
                .OrderByDescending(item => item.Length).ToList();

                foreach (string item in env_script_list_items)
                {
                    newStr = newStr.Replace(item, "%html_template_tag%");
                }
            }
            env_script_list = env_script_list_buf.ToArray();
            return newStr;
        }


        /// <summary>
        /// 根据URL地址获取匹配的规则
        /// </summary>
        /// <param name="Url"></param>
        /// <returns></returns>
        public static CnDicMatchRule MatchRuleByUrl(Uri Url)
        {
            // Rules are tried in payload order against Url.AbsolutePath, which leaves out the host
            // and query, and the first match wins. With no match the result is a new
            // CnDicMatchRule with default fields, not null.
            CnDicMatchRule Value = new CnDicMatchRule();
            foreach (CnDicMatchRule item in MatchRuleList)
            {
                if (item.UrlRule.IsMatch(Url.AbsolutePath))
                {
                    Value = item;
                    break;
                }
            }
            return Value;
        }

        /// <summary>
        /// 解析将词条拆分为子词条的key
        /// </summary>
        /// <param name="DicKeyRule"></param>
        /// <param name="DicKey"></param>
        /// <returns></returns>
        public static string[] GetSplitKeys(CnDicKeyRule DicKeyRule, string DicKey)
        {
            // Starts with the whole key as the only piece. Each enabled split replaces the piece
            // list only when it yields more than one piece, except the <br> branch, so a key
            // without separators comes back as [DicKey].
            string[] SplitKeys = new string[] { DicKey };


            // SplitStarSymbol splits on ★ or ◆ after a half- or full-width space and drops the
            // marker, so "Sword ★Up" gives ["Sword","Up"]. Callers replace pieces inside the full
            // key, so the markers stay in the output.
            if ((DicKeyRule & CnDicKeyRule.SplitStarSymbol) > 0)
            {
                List<string> NewSplitKeys = new List<string>();
                foreach (var key in SplitKeys)
                {
                    string[] SplitNumKeys = key.Split(new string[] { "　★", " ★", "　◆", " ◆" }, StringSplitOptions.RemoveEmptyEntries);
                    NewSplitKeys.AddRange(SplitNumKeys);
                }

                if (NewSplitKeys.Count > 1)
                {
                    SplitKeys = NewSplitKeys.ToArray();
                }
            }

            if ((DicKeyRule & CnDicKeyRule.SplitSlash) > 0)
            {
                // SplitSlash normally splits on '/'. If WhenRubytext is set and the key contains
                // '<', or WhenNobraces is set and it contains a full-width '（', it splits on <br>
                // and the template placeholder instead and leaves slashes alone.
                bool IsRemoveRubytext = true;
                if ((DicKeyRule & CnDicKeyRule.WhenRubytext) > 0 && DicKey.IndexOf("<") > -1)
                {
                    IsRemoveRubytext = false;
                }
                else if ((DicKeyRule & CnDicKeyRule.WhenNobraces) > 0 && DicKey.IndexOf("（") > -1)
                {
                    IsRemoveRubytext = false;
                }


                if (IsRemoveRubytext)
                {
                    List<string> NewSplitKeys = new List<string>();
                    foreach (var key in SplitKeys)
                    {
                        // Unlike the other splits, this one keeps empty parts: "a//b" gives "a",
                        // "" and "b", and the empty part becomes an empty key after trimming.
                        string[] SplitNumKeys = key.Split('/');
                        NewSplitKeys.AddRange(SplitNumKeys);
                    }

                    if (NewSplitKeys.Count > 1)
                    {
                        SplitKeys = NewSplitKeys.ToArray();
                    }
                }
                else
                {
                    List<string> NewSplitKeys = new List<string>();
                    foreach (var key in SplitKeys)
                    {
                        string[] SplitNumKeys = key.Split(new string[] { "<br>", "%html_template_tag%" }, StringSplitOptions.RemoveEmptyEntries);
                        NewSplitKeys.AddRange(SplitNumKeys);
                    }

                    // A single piece is accepted here too, so "Name<br>" becomes ["Name"].
                    // ResponseHtmlTranslateByDic sees that this differs from the key and
                    // translates the piece in place, keeping the <br>.
                    if (NewSplitKeys.Count > 0)
                    {
                        SplitKeys = NewSplitKeys.ToArray();
                    }
                }

            }

            // Longest pieces come first because callers use string.Replace on the whole key. A
            // short piece such as "Fire" must not be replaced inside "Fire Sword" before that
            // longer piece is looked up. OrderByDescending is stable, so pieces of equal length
            // keep their order.
            if (SplitKeys != null && SplitKeys.Length > 1)
            {
                List<string> NewSplitKeys = new List<string>(SplitKeys);
                SplitKeys = NewSplitKeys.OrderByDescending(key => key.Length).ToArray();
            }

            // Trimming comes after sorting, so the order follows untrimmed length. The trimmed
            // text is what gets looked up and replaced.
            for (int i = 0; i < SplitKeys.Length; i++)
            {
                SplitKeys[i] = SplitKeys[i].Trim();
            }

            return SplitKeys;
        }

        /// <summary>
        /// 响应游戏接口的Json数据并匹配词条
        /// </summary>
        /// <param name="MatchRules"></param>
        /// <param name="ReturnJson"></param>
        /// <returns></returns>
        public static bool ResponseJsonTranslateByDic(CnDicPathMatchRule[] MatchRules, ref JsonData ReturnJson)
        {
            // Returns whether any value changed. Nodes are edited in place and ReturnJson itself
            // is never reassigned. An exception ends all rules at once: edits made before it stay
            // in the tree, and the flag returned is the one reached so far.
            bool IsTranslate = false;
            try
            {
                if (ReturnJson == null)
                {
                    return IsTranslate;
                }
                // Rules run in array order on the same tree, so a later rule sees values an
                // earlier rule already replaced.
                foreach (var MatchRule in MatchRules)
                {
                    JsonData[] MatchPathList = MatchJsonByPath(ReturnJson, MatchRule.DataPath);
                    if (MatchPathList != null && MatchPathList.Length > 0)
                    {
                        // The last path step says what to translate. "{array}" means every string
                        // element of each matched array; any other step is the key read from each
                        // matched object.
                        string dataKey = MatchRule.DataPath[MatchRule.DataPath.Length - 1];
                        foreach (JsonData item in MatchPathList)
                        {
                            if (dataKey == "{array}")
                            {
                                if (item.IsArray)
                                {
                                    for (int key_i = 0; key_i < item.Count; key_i++)
                                    {
                                        if (item[key_i].IsString)
                                        {
                                            // An ex rule treats the string as URL-encoded HTML. It
                                            // is decoded, run through the nested HTML rules, and
                                            // encoded back only when they changed something.
                                            // Nested rules of json type make no change here.
                                            if (MatchRule.IsExRule)
                                            {
                                                if (MatchRule.ExDataType == CnDicMatchDataType.Html)
                                                {
                                                    string raw_str = UrlUtility.UrlDecode(item[key_i].ToString());
                                                    if (ResponseHtmlTranslateByDic(MatchRule.ExRule, ref raw_str))
                                                    {
                                                        item[key_i] = UrlUtility.UrlEncode(raw_str);
                                                        IsTranslate = true;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                string[] NumVal;
                                                string DicKey = FormatDicKey(item[key_i].ToString(), out NumVal);

                                                string[] SplitKeys = GetSplitKeys(MatchRule.DicKeyRule, DicKey);
                                                if (SplitKeys != null && SplitKeys.Length > 1)
                                                {
                                                    // Split path. Each piece is looked up in the rule's
                                                    // dictionary types in order, and the first type
                                                    // holding it wins. An empty value there stops the
                                                    // search for that piece and leaves it as it is.
                                                    // Found pieces are replaced inside the whole key, so
                                                    // separators and unknown pieces carry over. Example:
                                                    // "Fire/Water" with SplitSlash, where only "Water"
                                                    // is stored, as "Aqua", gives "Fire/Aqua".
                                                    string NewStr = DicKey;
                                                    foreach (string SplitKey in SplitKeys)
                                                    {
                                                        foreach (int DicType in MatchRule.DicType)
                                                        {
                                                            if (GameDicMaps.ContainsKey(DicType) && GameDicMaps[DicType].ContainsKey(SplitKey))
                                                            {
                                                                string DicVal = GameDicMaps[DicType][SplitKey];
                                                                if (string.IsNullOrEmpty(DicVal))
                                                                {
                                                                    break;
                                                                }
                                                                NewStr = NewStr.Replace(SplitKey, DicVal);
                                                                IsTranslate = true;
                                                                break;
                                                            }
                                                        }
                                                    }
                                                    if (IsTranslate)
                                                    {
                                                        // The source numbers fill the {$num} markers left in
                                                        // the result one at a time, left to right, in source
                                                        // order.
                                                        if (NumVal != null && NumVal.Length > 0)
                                                        {
                                                            foreach (string val in NumVal)
                                                            {
                                                                NewStr = Regex_NumberKey.Replace(NewStr, val, 1);
                                                            }
                                                        }
                                                        item[key_i] = NewStr;
                                                    }
                                                }
                                                else
                                                {
                                                    // Whole-key path, where the stored value is a
                                                    // template. "Lv 12" gives the key "Lv {$num}" and
                                                    // the numbers ["12"], and a stored value "Rank
                                                    // {$num}" becomes "Rank 12". If the value has fewer
                                                    // markers than numbers, the extra numbers are
                                                    // dropped; markers left over stay as {$num}.
                                                    foreach (int DicType in MatchRule.DicType)
                                                    {
                                                        if (GameDicMaps.ContainsKey(DicType) && GameDicMaps[DicType].ContainsKey(DicKey))
                                                        {
                                                            string DicVal = GameDicMaps[DicType][DicKey];
                                                            if (string.IsNullOrEmpty(DicVal))
                                                            {
                                                                break;
                                                            }
                                                            if (NumVal != null && NumVal.Length > 0)
                                                            {
                                                                foreach (string val in NumVal)
                                                                {
                                                                    DicVal = Regex_NumberKey.Replace(DicVal, val, 1);
                                                                }
                                                            }
                                                            item[key_i] = DicVal;
                                                            IsTranslate = true;
                                                            break;
                                                        }
                                                    }
                                                }


                                            }
                                        }
                                    }
                                }

                            }
                            else if (item[dataKey].IsString)
                            {
                                // The same steps as for array elements, applied to the single
                                // string under dataKey; a value that is not a string is left
                                // alone.
                                if (MatchRule.IsExRule)
                                {
                                    if (MatchRule.ExDataType == CnDicMatchDataType.Html)
                                    {
                                        string raw_str = UrlUtility.UrlDecode(item[dataKey].ToString());
                                        if (ResponseHtmlTranslateByDic(MatchRule.ExRule, ref raw_str))
                                        {
                                            item[dataKey] = UrlUtility.UrlEncode(raw_str);
                                            IsTranslate = true;
                                        }
                                    }
                                }
                                else
                                {
                                    string[] NumVal;
                                    string DicKey = FormatDicKey(item[dataKey].ToString(), out NumVal);

                                    string[] SplitKeys = GetSplitKeys(MatchRule.DicKeyRule, DicKey);
                                    if (SplitKeys != null && SplitKeys.Length > 1)
                                    {
                                        string NewStr = DicKey;
                                        foreach (string SplitKey in SplitKeys)
                                        {
                                            foreach (int DicType in MatchRule.DicType)
                                            {
                                                if (GameDicMaps.ContainsKey(DicType) && GameDicMaps[DicType].ContainsKey(SplitKey))
                                                {
                                                    string DicVal = GameDicMaps[DicType][SplitKey];
                                                    if (string.IsNullOrEmpty(DicVal))
                                                    {
                                                        break;
                                                    }
                                                    NewStr = NewStr.Replace(SplitKey, DicVal);
                                                    IsTranslate = true;
                                                    break;
                                                }
                                            }
                                        }
                                        if (IsTranslate)
                                        {
                                            if (NumVal != null && NumVal.Length > 0)
                                            {
                                                foreach (string val in NumVal)
                                                {
                                                    NewStr = Regex_NumberKey.Replace(NewStr, val, 1);
                                                }
                                            }
                                            item[dataKey] = NewStr;
                                        }
                                    }
                                    else
                                    {
                                        foreach (int DicType in MatchRule.DicType)
                                        {
                                            if (GameDicMaps.ContainsKey(DicType) && GameDicMaps[DicType].ContainsKey(DicKey))
                                            {
                                                string DicVal = GameDicMaps[DicType][DicKey];
                                                if (string.IsNullOrEmpty(DicVal))
                                                {
                                                    break;
                                                }
                                                if (NumVal != null && NumVal.Length > 0)
                                                {
                                                    foreach (string val in NumVal)
                                                    {
                                                        DicVal = Regex_NumberKey.Replace(DicVal, val, 1);
                                                    }
                                                }
                                                item[dataKey] = DicVal;
                                                IsTranslate = true;
                                                break;
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return IsTranslate;
        }

        /// <summary>
        /// 响应游戏页面的HTML文件并匹配词条
        /// </summary>
        /// <param name="MatchRules"></param>
        /// <param name="ReturnHtml"></param>
        /// <returns></returns>
        public static bool ResponseHtmlTranslateByDic(CnDicPathMatchRule[] MatchRules, ref string ReturnHtml)
        {
            // Returns true only when the document changed and was written back to ReturnHtml; null
            // or empty input returns false before anything is parsed. Template blocks are masked
            // before parsing and restored after serializing, so their code is neither parsed nor
            // translated.
            bool IsTranslate = false;
            try
            {
                if (string.IsNullOrEmpty(ReturnHtml))
                {
                    return IsTranslate;
                }

                HtmlAgilityPack.HtmlDocument Document = new HtmlAgilityPack.HtmlDocument();

                //[修复 wiki页面重复翻译]将<script type="text/template">脚本隐藏掉
                string[] env_script_list;
                string FormatReturnHtml = FormatScriptHtmlTemplate(ReturnHtml, out env_script_list);
                Document.LoadHtml(FormatReturnHtml);

                //[修复 wiki页面重复翻译]
                HtmlNodeCollection EnvScriptNodes = Document.DocumentNode.SelectNodes("//script[@type='text/html']|//script[@type='text/template']");
                if (EnvScriptNodes != null && EnvScriptNodes.Count > 0)
                {
                    foreach (HtmlAgilityPack.HtmlNode item in EnvScriptNodes)
                    {
                        string EnvScriptHtml = item.InnerHtml;
                        if (ResponseHtmlTranslateByDic(MatchRules, ref EnvScriptHtml))
                        {
                            item.InnerHtml = EnvScriptHtml;
                            IsTranslate = true;
                        }
                    }
                }


                // Rules run in array order on the same document, so a later rule sees text an
                // earlier rule already translated.
                foreach (var MatchRule in MatchRules)
                {
                    // For html rules DataPath holds one XPath string. SelectNodes returns null
                    // when nothing matches, which skips the rule.
                    HtmlNodeCollection MatchDataNodes = Document.DocumentNode.SelectNodes(MatchRule.DataPath[0]);
                    if (MatchDataNodes != null && MatchDataNodes.Count > 0)
                    {
                        string dataKey = MatchRule.DataPath[MatchRule.DataPath.Length - 1];
                        foreach (HtmlAgilityPack.HtmlNode item in MatchDataNodes)
                        {
                            string[] NumVal;
                            // The whole inner HTML, tags included, becomes the key after trimming.
                            // Digits inside tags or attributes also turn into {$num} and are put
                            // back in order. Leading and trailing whitespace of the node content
                            // is lost when the node is rewritten.
                            string DicKey = FormatDicKey(item.InnerHtml, out NumVal);

                            string[] SplitKeys = GetSplitKeys(MatchRule.DicKeyRule, DicKey);
                            // Unlike the JSON version, a single piece that differs from the key
                            // also takes the piece path; that is how pieces split off at <br> are
                            // translated while the separators stay.
                            if (SplitKeys != null && (SplitKeys.Length > 1 || (SplitKeys.Length > 0 && SplitKeys[0] != DicKey)))
                            {
                                string NewStr = DicKey;
                                foreach (string SplitKey in SplitKeys)
                                {
                                    foreach (int DicType in MatchRule.DicType)
                                    {
                                        if (GameDicMaps.ContainsKey(DicType) && GameDicMaps[DicType].ContainsKey(SplitKey))
                                        {
                                            string DicVal = GameDicMaps[DicType][SplitKey];
                                            if (string.IsNullOrEmpty(DicVal))
                                            {
                                                break;
                                            }
                                            NewStr = NewStr.Replace(SplitKey, DicVal);
                                            IsTranslate = true;
                                            break;
                                        }
                                    }
                                }
                                if (IsTranslate)
                                {
                                    if (NumVal != null && NumVal.Length > 0)
                                    {
                                        foreach (string val in NumVal)
                                        {
                                            NewStr = Regex_NumberKey.Replace(NewStr, val, 1);
                                        }
                                    }
                                    // Setting InnerHtml parses the text as HTML, so a translation
                                    // may itself contain markup.
                                    item.InnerHtml = NewStr;
                                }
                            }
                            else
                            {
                                foreach (int DicType in MatchRule.DicType)
                                {
                                    if (GameDicMaps.ContainsKey(DicType) && GameDicMaps[DicType].ContainsKey(DicKey))
                                    {
                                        string DicVal = GameDicMaps[DicType][DicKey];
                                        if (string.IsNullOrEmpty(DicVal))
                                        {
                                            break;
                                        }
                                        if (NumVal != null && NumVal.Length > 0)
                                        {
                                            foreach (string val in NumVal)
                                            {
                                                DicVal = Regex_NumberKey.Replace(DicVal, val, 1);
                                            }
                                        }
                                        item.InnerHtml = DicVal;
                                        IsTranslate = true;
                                        break;
                                    }
                                }
                            }

                        }
                    }
                }

                if (IsTranslate)
                {
                    // The document is serialized, and the templates restored, only when something
                    // changed, so an unchanged page is returned exactly as it came.
                    ReturnHtml = Document.DocumentNode.OuterHtml;

                    if (env_script_list != null && env_script_list.Length > 0)
                    {
                        foreach (string val in env_script_list)
                        {
                            // Each call fills the first placeholder still left, so the blocks come
                            // back in the order FormatScriptHtmlTemplate found them.
                            ReturnHtml = Regex_ScriptHtmlTemplateKey.Replace(ReturnHtml, val, 1);
                        }
                    }
                }
            }
            catch
            {
                // The document was not written back, so nothing is translated.
                IsTranslate = false;
            }
            return IsTranslate;
        }

        /// <summary>
        /// Group 1 captures a double-quoted content value and group 2 a single-quoted one; the +
        /// quantifier means an empty value never matches.
        /// </summary>
        private static Regex Regex_CssContent = new Regex("content:\\s*\"([^\"]+)\"|content:\\s*'([^']+)'");
        public static bool ResponseCssTranslate(Uri Url, ref string ReturnCss)
        {
            // Returns whether ReturnCss changed. Quoted content strings found in dictionary type 6
            // are swapped first, then the hack CSS for "all" and for the request path is appended,
            // in that order. An exception ends the method with the flag reached so far, and edits
            // already made to ReturnCss stay.
            bool IsTranslate = false;
            try
            {

                // These lookups use dictionary type 6 only and skip FormatDicKey, so the keys keep
                // their digits. If that type was never loaded, the swap is skipped but the hack
                // CSS is still appended.
                if (GameDicMaps.ContainsKey(6))
                {
                    List<string> MatchVals = new List<string>();
                    MatchCollection matchs = Regex_CssContent.Matches(ReturnCss);
                    foreach (Match item in matchs)
                    {
                        // Each value is collected once, and whitespace-only values are skipped.
                        // The untrimmed value is kept so the quoted text can be found again
                        // exactly.
                        if (!string.IsNullOrEmpty(item.Groups[1].Value.Trim()) && !MatchVals.Contains(item.Groups[1].Value))
                        {
                            MatchVals.Add(item.Groups[1].Value);
                        }
                        else if (!string.IsNullOrEmpty(item.Groups[2].Value.Trim()) && !MatchVals.Contains(item.Groups[2].Value))
                        {
                            MatchVals.Add(item.Groups[2].Value);
                        }
                    }

                    if (MatchVals.Count > 0)
                    {
                        foreach (string key in MatchVals)
                        {
                            // The lookup uses the trimmed value, but the replacement targets the
                            // untrimmed value in quotes. It covers every matching quoted string in
                            // the file, not only those in content declarations.
                            if (GameDicMaps[6].ContainsKey(key.Trim()))
                            {
                                string val = GameDicMaps[6][key.Trim()];
                                if (!string.IsNullOrEmpty(val))
                                {
                                    ReturnCss = ReturnCss.Replace("\"" + key + "\"", "\"" + val + "\"").Replace("'" + key + "'", "'" + val + "'");
                                    IsTranslate = true;
                                }
                            }
                        }
                    }
                }


                // Hack CSS is appended whether or not translation happened, and counts as a change.
                if (CnCssHack.ContainsKey("all"))
                {
                    ReturnCss = ReturnCss + CnCssHack["all"];
                    IsTranslate = true;
                }

                // Versioned asset paths are normalized before the hack lookup.
                // "/assets/12345/css/a.css" has four segments and its second one parses as uint,
                // so that segment is removed, giving "/assets/css/a.css". Paths with two segments
                // or fewer, or a different first segment, keep their original AbsolutePath.
                string UrlPath = Url.AbsolutePath;
                List<string> UrlPathSplitList = new List<string>(UrlPath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
                if (UrlPathSplitList.Count > 2)
                {
                    if (UrlPathSplitList[0] == "assets" || UrlPathSplitList[0] == "assets_en")
                    {
                        uint _tmp_resource_version = 0;
                        if (uint.TryParse(UrlPathSplitList[1], out _tmp_resource_version))
                        {
                            UrlPathSplitList.RemoveAt(1);
                        }
                        UrlPath = "/" + string.Join("/", UrlPathSplitList.ToArray());
                    }
                }
                // The normalized path must equal a css_hack key exactly, leading slash included.
                // The "all" text comes before the path-specific text in the output.
                if (CnCssHack.ContainsKey(UrlPath))
                {
                    ReturnCss = ReturnCss + CnCssHack[UrlPath];
                    IsTranslate = true;
                }
            }
            catch
            {
            }
            return IsTranslate;
        }
    }
}
