/*
 * Keeps a static list of URL path rules loaded from a JSON array and answers whether a request URI
 * may be redirected. Check returns false as soon as any rule matches the URI's path, and true
 * otherwise. LoadRuleByJson replaces the whole list, so until it has run with a non-empty array,
 * Check answers true for every URL.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

using LitJson;


namespace SolvoMex.AndroidCore.Modules.GranblueFantasy
{
    class ApiRedirectManager
    {
        /// <summary>
        /// Rules under which a URL is not redirected. It starts empty and is replaced as a whole by
        /// each valid load.
        /// </summary>
        private static List<ApiRedirectRule> ApiNoRedirectRuleList = new List<ApiRedirectRule>();

        public static void LoadRuleByJson(JsonData json)
        {
            // A non-array input returns before Clear, so the rules loaded earlier stay in force.
            if (!json.IsArray)
            {
                return;
            }
            ApiNoRedirectRuleList.Clear();
            foreach (JsonData rule in json)
            {
                // Entries without an integer url_type or without url are skipped silently. Any int
                // is cast to the enum, and a value that names no member matches none of the
                // branches in Check.
                if (rule.ContainsKeyPath("url_type") && rule["url_type"].IsInt && rule.ContainsKeyPath("url"))
                {
                    ApiRedirectRule tmpRule = new ApiRedirectRule();
                    tmpRule.UrlType = (ApiRedirectRuleUrlType)(int)rule["url_type"];
                    if (tmpRule.UrlType == ApiRedirectRuleUrlType.PathRegex)
                    {
                        // Only regex rules compile the pattern here. The other types keep the raw
                        // text in Path and compare it as plain text.
                        tmpRule.PathRegex = new Regex(rule["url"].ToString());
                    }
                    else
                    {
                        tmpRule.Path = rule["url"].ToString();
                    }
                    ApiNoRedirectRuleList.Add(tmpRule);
                }
            }
        }

        public static bool Check(System.Uri Url)
        {
            foreach (ApiRedirectRule rule in ApiNoRedirectRuleList)
            {
                if (rule.UrlType == ApiRedirectRuleUrlType.Path)
                {
                    if (Url.AbsolutePath == rule.Path)
                    {
                        return false;
                    }
                }
                else if (rule.UrlType == ApiRedirectRuleUrlType.PathStart)
                {
                    if (Url.AbsolutePath.StartsWith(rule.Path))
                    {
                        return false;
                    }
                }
                else if (rule.UrlType == ApiRedirectRuleUrlType.PathEnd)
                {
                    if (Url.AbsolutePath.EndsWith(rule.Path))
                    {
                        return false;
                    }
                }
                else if (rule.UrlType == ApiRedirectRuleUrlType.PathRegex)
                {
                    // The regex is unanchored unless the pattern itself anchors it, so it matches
                    // anywhere in the path.
                    if (rule.PathRegex.IsMatch(Url.AbsolutePath))
                    {
                        return false;
                    }
                }
                else if (rule.UrlType == ApiRedirectRuleUrlType.PathContain)
                {
                    if (Url.AbsolutePath.IndexOf(rule.Path) > -1)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }

    class ApiRedirectRule
    {
        public ApiRedirectRuleUrlType UrlType;
        public string Path = "";
        public Regex PathRegex;
    }
}
