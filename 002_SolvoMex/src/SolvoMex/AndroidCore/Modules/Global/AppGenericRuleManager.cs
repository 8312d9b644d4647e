/*
 * Loads per-app proxy rules from a JSON list, keeps only those whose packages are installed, and
 * answers which enabled rule config matches a given HTTP request or HTTPS host and port. Load must
 * run first: it rebuilds the static ModuleTagMap and reloads DisableConfigKeys from a data file,
 * and the lookups read only that map. GetModulePageInfo turns the map into checkbox HTML.
 * ModuleConfigCheckBoxChange flips one config's Enable flag and rewrites the same file, so the
 * choice survives the next Load. Load also appends rule hosts and host suffixes to the shared
 * HostConstants lists.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Webkit;
using Android.Widget;
using Android.Content.PM;
using Java.Net;
using LitJson;

namespace SolvoMex.AndroidCore.Modules.Global
{
    // 全局模块通用规则管理器
    class AppGenericRuleManager
    {

        /// <summary>
        /// Keyed by each rule's TAG_KEY. Load is the only writer. The HTTP, HTTPS and page methods
        /// enumerate it, so dictionary order decides which tag is tried first.
        /// </summary>
        static Dictionary<string, AppGenericModuleTag> ModuleTagMap = new Dictionary<string, AppGenericModuleTag>();
        /// <summary>
        /// Each entry has the form "TagKey/ConfigKey", for example "tagA/cfg1". It holds one line
        /// per entry of the disable file and is written back whole on every checkbox change.
        /// </summary>
        static List<string> DisableConfigKeys = new List<string>();


        // 加载规则
        #pragma warning disable 0219
        public static void Load(JsonData RuleList)
        {
            // If RuleList is null or not an array, nothing is cleared, so the map from the
            // previous Load stays in use.
            if (RuleList != null && RuleList.IsArray)
            {

                // pkgs holds lowercased installed package names so PACK_LIST matches regardless of
                // case. pkgLowerMaps recovers the installed spelling, so a rule listing
                // "com.example.app" for an installed "Com.Example.App" gets ShowPackName
                // "Com.Example.App".
                List<string> pkgs = new List<string>();
                Dictionary<string, string> pkgLowerMaps = new Dictionary<string, string>();
                PackageInfoFlags pkgFlags = PackageInfoFlags.Activities;
                // The installed list is fetched once per Load, so packages installed later are
                // seen only on the next Load.
                IList<ApplicationInfo> appList = StaticData.MainContextWrapper.PackageManager.GetInstalledApplications(pkgFlags);
                foreach (ApplicationInfo appInfo in appList)
                {
                    pkgs.Add(appInfo.PackageName.ToLower());
                    pkgLowerMaps[appInfo.PackageName.ToLower()] = appInfo.PackageName;
                }



                // 先清空之前的数据
                ModuleTagMap.Clear();
                // Both collections are cleared only once the rule list is known to be valid. The
                // disable keys are then reread from disk, so Enable states come from the file and
                // not from memory.
                DisableConfigKeys.Clear();
                // Any read failure is swallowed and leaves DisableConfigKeys empty, so every
                // config then loads as enabled.
                try
                {
                    // Uses the same file name as
                    // ModuleConstants.APP_GENERIC_DISABLE_CONFIG_FILE_NAME and
                    // ModuleConfigCheckBoxChange. The three must stay in step.
                    if (System.IO.File.Exists(System.IO.Path.Combine(ModuleConstants.ModuleDataPath, "app_generic_disable_config")))
                    {
                        DisableConfigKeys.AddRange(System.IO.File.ReadAllLines(System.IO.Path.Combine(ModuleConstants.ModuleDataPath, "app_generic_disable_config")));
                    }
                }
                catch
                {
                }


                foreach (JsonData _rule in RuleList)
                {

                    // 先匹配应用包名
                    if (_rule.ContainsKeyPath("PACK_LIST") && _rule["PACK_LIST"].IsArray)
                    {
                        // The first PACK_LIST entry that is installed supplies the display
                        // package. A rule with no installed package, or with no PACK_LIST array,
                        // adds nothing.
                        string ThisShowPackName = "";
                        foreach (JsonData _p in _rule["PACK_LIST"])
                        {
                            if (_p.IsString && pkgs.Contains(_p.ToString().ToLower()))
                            {
                                ThisShowPackName = pkgLowerMaps[_p.ToString().ToLower()];
                                break;
                            }
                        }

                        if (!string.IsNullOrEmpty(ThisShowPackName))
                        {
                            // One try covers the whole tag. A missing key that throws, a bad
                            // PROXY_TYPE, PORT_LIST or regex drops the entire tag silently,
                            // including configs already parsed for it.
                            try
                            {
                                AppGenericModuleTag tag = new AppGenericModuleTag();
                                tag.TagKey = _rule["TAG_KEY"].ToString();
                                // continue here moves on to the next rule in RuleList. Tags listed
                                // in ExcludedOldRuleTags never reach the map.
                                if (ModuleConstants.ExcludedOldRuleTags.Contains(tag.TagKey))
                                {
                                    continue;
                                }
                                tag.ShowPackName = ThisShowPackName;
                                tag.ShowName = _rule["SHOW_NAME"].ToString();

                                JsonData _ruleClass = _rule["RULE_CLASS"];
                                // A rule without a non-empty RULE_CLASS array contributes no tag.
                                if (_ruleClass == null || !_ruleClass.IsArray || _ruleClass.Count == 0)
                                {
                                    continue;
                                }

                                foreach (JsonData _rc in _ruleClass)
                                {
                                    AppGenericRuleConfigClass c = new AppGenericRuleConfigClass();
                                    c.ConfigKey = _rc["CONFIG_KEY"].ToString();
                                    c.ShowName = _rc["SHOW_NAME"].ToString();

                                    // The JSON integer is cast straight into the enum, with no
                                    // range check.
                                    c.ProxyType = (AppGenericProxyType)((int)_rc["PROXY_TYPE"]);

                                    // PROXY_HOST is read only for these five CDN types, and for
                                    // them it is required. Other types leave ProxyHost and
                                    // ProxyBasePath unset.
                                    if ((c.ProxyType == AppGenericProxyType.AliyunCDN)
                                        || (c.ProxyType == AppGenericProxyType.NormalCDN)
                                        || (c.ProxyType == AppGenericProxyType.NormalCDN_HTTPS)
                                        || (c.ProxyType == AppGenericProxyType.CloudflareCDN)
                                        || (c.ProxyType == AppGenericProxyType.CloudflareCDN_HTTPS))
                                    {
                                        c.ProxyHost = _rc["PROXY_HOST"].ToString();
                                        if (_rc.ContainsKeyPath("PROXY_BASE_PATH") && _rc["PROXY_BASE_PATH"].IsString)
                                        {
                                            c.ProxyBasePath = _rc["PROXY_BASE_PATH"].ToString();
                                        }
                                    }

                                    if (_rc.ContainsKeyPath("MUST_RETURN_CONTENT_LENGTH") && _rc["MUST_RETURN_CONTENT_LENGTH"].IsBoolean)
                                    {
                                        c.MustReturnContentLength = ((bool)_rc["MUST_RETURN_CONTENT_LENGTH"]);
                                    }

                                    // 是否禁止
                                    if (DisableConfigKeys.Contains(tag.TagKey + "/" + c.ConfigKey))
                                    {
                                        c.Enable = false;
                                    }

                                    if (_rc.ContainsKeyPath("RULES") && _rc["RULES"].IsArray)
                                    {

                                        foreach (JsonData _rule_child in _rc["RULES"])
                                        {

                                            // Each RULES entry becomes one match. Its MatchTypes
                                            // starts at Undefined and gains one flag for each
                                            // recognised key. An entry with no recognised keys
                                            // keeps Undefined, and both matchers then accept every
                                            // request.
                                            AppGenericRuleMatch thisRuleMatch = new AppGenericRuleMatch();
                                            thisRuleMatch.MatchTypes = AppGenericRuleMatchType.Undefined;
                                            thisRuleMatch.IsHTTPS = AppGenericRuleBoolType.Undefined;
                                            thisRuleMatch.IsExcludedNativeSocket = AppGenericRuleBoolType.Undefined;
                                            thisRuleMatch.IsExcludedAll = AppGenericRuleBoolType.Undefined;

                                            // These three flags are tri-state. An absent key stays
                                            // Undefined, which the HTTPS lookup treats differently
                                            // from an explicit false.
                                            if (_rule_child.ContainsKeyPath("IS_HTTPS") && _rule_child["IS_HTTPS"].IsBoolean)
                                            {
                                                thisRuleMatch.IsHTTPS = (bool)_rule_child["IS_HTTPS"] ? AppGenericRuleBoolType.True : AppGenericRuleBoolType.Flase;
                                            }
                                            if (_rule_child.ContainsKeyPath("EXCLUDED_NATIVE_SOCKET") && _rule_child["EXCLUDED_NATIVE_SOCKET"].IsBoolean)
                                            {
                                                thisRuleMatch.IsExcludedNativeSocket = (bool)_rule_child["EXCLUDED_NATIVE_SOCKET"] ? AppGenericRuleBoolType.True : AppGenericRuleBoolType.Flase;
                                            }
                                            if (_rule_child.ContainsKeyPath("EXCLUDED_ALL") && _rule_child["EXCLUDED_ALL"].IsBoolean)
                                            {
                                                thisRuleMatch.IsExcludedAll = (bool)_rule_child["EXCLUDED_ALL"] ? AppGenericRuleBoolType.True : AppGenericRuleBoolType.Flase;
                                            }

                                            if (_rule_child.ContainsKeyPath("METHOD") && _rule_child["METHOD"].IsString)
                                            {
                                                try
                                                {
                                                    // Enum.Parse is case-sensitive here. An unknown name
                                                    // is swallowed, so the entry simply does not filter
                                                    // by method.
                                                    HttpRequestMethod Method = (HttpRequestMethod)(Enum.Parse(typeof(HttpRequestMethod), _rule_child["METHOD"].ToString()));
                                                    thisRuleMatch.MatchTypes |= AppGenericRuleMatchType.Method;
                                                    thisRuleMatch.Method = Method;
                                                }
                                                catch
                                                {
                                                }
                                            }

                                            if (_rule_child.ContainsKeyPath("HOST") && _rule_child["HOST"].IsString)
                                            {
                                                thisRuleMatch.MatchTypes |= AppGenericRuleMatchType.Host;
                                                thisRuleMatch.Host = _rule_child["HOST"].ToString();

                                                // Exact hosts are also added, without duplicates, to
                                                // the shared HostConstants.OtherPacHosts list. Load
                                                // never removes them, so they stay after a reload.
                                                if (!HostConstants.OtherPacHosts.Contains(thisRuleMatch.Host))
                                                {
                                                    HostConstants.OtherPacHosts.Add(thisRuleMatch.Host);
                                                }
                                            }
                                            if (_rule_child.ContainsKeyPath("HOST_END") && _rule_child["HOST_END"].IsString)
                                            {
                                                thisRuleMatch.MatchTypes |= AppGenericRuleMatchType.HostEnd;
                                                thisRuleMatch.HostEnd = _rule_child["HOST_END"].ToString();
                                                // The suffix list gets the value without leading
                                                // dots, while HostEnd keeps them. For
                                                // ".example.com", "example.com" goes into
                                                // OtherPacHostPostfixs and the matcher still tests
                                                // EndsWith(".example.com").
                                                string _subEnd = thisRuleMatch.HostEnd.TrimStart('.');
                                                if (!HostConstants.OtherPacHostPostfixs.Contains(_subEnd))
                                                {
                                                    HostConstants.OtherPacHostPostfixs.Add(_subEnd);
                                                }
                                            }
                                            if (_rule_child.ContainsKeyPath("HOST_START") && _rule_child["HOST_START"].IsString)
                                            {
                                                thisRuleMatch.MatchTypes |= AppGenericRuleMatchType.HostStart;
                                                thisRuleMatch.HostStart = _rule_child["HOST_START"].ToString();
                                            }
                                            if (_rule_child.ContainsKeyPath("HOST_REGEX") && _rule_child["HOST_REGEX"].IsString)
                                            {
                                                thisRuleMatch.MatchTypes |= AppGenericRuleMatchType.HostRegex;
                                                // The pattern is compiled at load time. An invalid
                                                // pattern throws and drops the whole tag.
                                                thisRuleMatch.HostRegex = new Regex(_rule_child["HOST_REGEX"].ToString());
                                            }

                                            if (_rule_child.ContainsKeyPath("PORT_LIST") && _rule_child["PORT_LIST"].IsArray)
                                            {
                                                thisRuleMatch.MatchTypes |= AppGenericRuleMatchType.PortList;
                                                thisRuleMatch.PortList = new List<int>();
                                                foreach (JsonData _portdata in _rule_child["PORT_LIST"])
                                                {
                                                    // Each entry is cast to int, and a non-integer entry
                                                    // throws.
                                                    thisRuleMatch.PortList.Add((int)_portdata);  
                                                }
                                            }

                                            if (_rule_child.ContainsKeyPath("PATH_START") && _rule_child["PATH_START"].IsString)
                                            {
                                                thisRuleMatch.MatchTypes |= AppGenericRuleMatchType.PathStart;
                                                thisRuleMatch.PathStart = _rule_child["PATH_START"].ToString();
                                            }
                                            if (_rule_child.ContainsKeyPath("PATH_EXTENSION") && _rule_child["PATH_EXTENSION"].IsArray)
                                            {
                                                thisRuleMatch.MatchTypes |= AppGenericRuleMatchType.PathExtension;
                                                thisRuleMatch.PathExtension = new List<string>();
                                                foreach (JsonData _ext in _rule_child["PATH_EXTENSION"])
                                                {
                                                    // Entries are stored as given. The matcher compares
                                                    // them with a lowercased extension that includes its
                                                    // dot, so only entries written like ".js" can ever
                                                    // match.
                                                    thisRuleMatch.PathExtension.Add(_ext.ToString());
                                                }
                                            }
                                            if (_rule_child.ContainsKeyPath("PATH_EXTENSION_NOEMPTY") && _rule_child["PATH_EXTENSION_NOEMPTY"].IsBoolean)
                                            {
                                                thisRuleMatch.MatchTypes |= AppGenericRuleMatchType.PathExtensionNoEmpty;
                                                // The flag is set whenever the key is present,
                                                // whether its value is true or false. false then
                                                // requires a path with no extension.
                                                thisRuleMatch.PathExtensionNoEmpty = ((bool)_rule_child["PATH_EXTENSION_NOEMPTY"]);
                                            }

                                            if (_rule_child.ContainsKeyPath("URL_REGEX") && _rule_child["URL_REGEX"].IsString)
                                            {
                                                thisRuleMatch.MatchTypes |= AppGenericRuleMatchType.UrlRegex;
                                                thisRuleMatch.UrlRegex = new Regex(_rule_child["URL_REGEX"].ToString());
                                            }
                                            // Entries are added even when MatchTypes is still
                                            // Undefined, so they act as match-all rules.
                                            c.RuleMatchs.Add(thisRuleMatch);
                                        }
                                    }

                                    // A config is kept only if it has a non-empty key and at least
                                    // one match. Within a tag, the first config with a given key
                                    // wins.
                                    if (!string.IsNullOrEmpty(c.ConfigKey) && c.RuleMatchs.Count > 0 && !tag.RuleConfigClass.ContainsKey(c.ConfigKey))
                                    {
                                        tag.RuleConfigClass.TryAdd(c.ConfigKey, c);
                                    }
                                }

                                // A tag with no surviving configs is dropped. If two rules share a
                                // TAG_KEY, the first one loaded is kept.
                                if (tag.RuleConfigClass.Count > 0 && !ModuleTagMap.ContainsKey(tag.TagKey))
                                {
                                    ModuleTagMap.TryAdd(tag.TagKey, tag);
                                }
                            }
                            catch { }

                        }
                    }
                }
            }

        }


        /// <summary>
        /// Appends one entry to PageInfos for each tag in the map. Each config becomes a checkbox
        /// whose key attribute carries ConfigKey and whose checked state mirrors Enable.
        /// </summary>
        public static void GetModulePageInfo(ref JsonData PageInfos)
        {
            // An exception is logged and stops the loop, but entries already appended stay in
            // PageInfos.
            try
            {
                foreach (AppGenericModuleTag tag in ModuleTagMap.Values)
                {
                    JsonData thisModuleInfo = new JsonData();
                    thisModuleInfo["ICON_PACKAGE_NAME"] = (JsonData)tag.ShowPackName;
                    thisModuleInfo["MODULE_NAME"] = (JsonData)tag.ShowName;
                    thisModuleInfo["MODULE_TAG"] = (JsonData)tag.TagKey;

                    string check_box = "";
                    foreach (AppGenericRuleConfigClass rc in tag.RuleConfigClass.Values)
                    {
                        check_box += "<label class=\"CheckboxBody\"><input type=\"checkbox\" act=\"ModuleConfig\" key=\"" + rc.ConfigKey + "\"";
                        if (rc.Enable)
                        {
                            check_box += " checked";
                        }
                        check_box += " /> " + rc.ShowName + "</label>";
                    }
                    thisModuleInfo["CONTENT_TEMPLATE"] = (JsonData)check_box;

                    JsonData thisPage = new JsonData();
                    // Every page entry carries the fixed module key "Global".
                    thisPage["MODULE_KEY"] = (JsonData)ModuleConstants.ModuleKey;
                    thisPage["MODULE_INFO"] = thisModuleInfo;
                    PageInfos.Add(thisPage);
                }
            }
            catch (System.Exception ex)
            {
                LogWriter.WriteErrorLog(ex.ToString());
            }
        }


        #pragma warning disable 0219
        /// <summary>
        /// Returns false, and writes nothing, when the tag or config key is unknown. Otherwise it
        /// updates Enable in memory, adds or removes the "Tag/Config" disable key, and rewrites the
        /// whole file. File write errors are not caught here and reach the caller.
        /// </summary>
        public static bool ModuleConfigCheckBoxChange(string ModuleTag, string ConfigKey, bool IsChecked)
        {
            bool ret = false;
            if (ModuleTagMap.ContainsKey(ModuleTag))
            {
                AppGenericModuleTag tag = ModuleTagMap[ModuleTag];
                if (tag.RuleConfigClass.ContainsKey(ConfigKey))
                {
                    tag.RuleConfigClass[ConfigKey].Enable = IsChecked;

                    // Enabling removes the key and disabling adds it. The list therefore never
                    // holds the same key twice.
                    string thisFullKey = ModuleTag + "/" + ConfigKey;
                    if (IsChecked)
                    {
                        // 删除禁用key
                        if (DisableConfigKeys.Contains(thisFullKey))
                        {
                            DisableConfigKeys.Remove(thisFullKey);
                        }
                    }
                    else
                    {
                        // 增加禁用key
                        if (!DisableConfigKeys.Contains(thisFullKey))
                        {
                            DisableConfigKeys.Add(thisFullKey);
                        }
                    }

                    // 保存数据文件
                    System.IO.File.WriteAllLines(System.IO.Path.Combine(ModuleConstants.ModuleDataPath, "app_generic_disable_config"), DisableConfigKeys.ToArray());

                    // true is returned only after the file has been written.
                    ret = true;
                }
            }
            return ret;
        }

        // 获取当前请求匹配到的配置
        #pragma warning disable 0219
        public static AppGenericRuleConfigClass HttpMatchsRuleConfigClass(HttpRequestMethod method, HttpProcessor p, Uri Url, ref AppGenericModuleTag MatchModuleTag)
        {
            // Tags, then configs, then matches are tried in enumeration order. The first enabled
            // config with a matching rule is returned. Matches marked IS_HTTPS true are skipped,
            // while Undefined or false are allowed. MatchModuleTag is set only on success and left
            // untouched when null is returned.
            foreach (AppGenericModuleTag tag in ModuleTagMap.Values)
            {
                foreach (AppGenericRuleConfigClass thisCfgClass in tag.RuleConfigClass.Values)
                {
                    if (thisCfgClass.Enable)
                    {
                        foreach (AppGenericRuleMatch thisRuleMatch in thisCfgClass.RuleMatchs)
                        {
                            if ((thisRuleMatch.IsHTTPS != AppGenericRuleBoolType.True)
                                && HttpMatchsRule(method, p, Url, thisRuleMatch))
                            {
                                MatchModuleTag = tag;

                                return thisCfgClass;
                            }
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Checks each flag set in MatchTypes in a fixed order and clears it once it passes. Any
        /// failed check returns false, and the method returns true as soon as no flags remain, so
        /// all set conditions must hold. A rule with Host and PathStart on "/api/x" tests the host,
        /// clears it, then tests the path.
        /// </summary>
        public static bool HttpMatchsRule(HttpRequestMethod method, HttpProcessor p, Uri Url, AppGenericRuleMatch rule)
        {

            AppGenericRuleMatchType _thisMatchTypes = rule.MatchTypes;

            if ((_thisMatchTypes & AppGenericRuleMatchType.Method) > 0)
            {
                if (method != rule.Method)
                {
                    return false;
                }
                _thisMatchTypes &= (~AppGenericRuleMatchType.Method);
            }
            // A rule whose only flag was Method matches as soon as the method agrees.
            if (_thisMatchTypes == AppGenericRuleMatchType.Undefined)
            {
                return true;
            }

            if ((_thisMatchTypes & AppGenericRuleMatchType.Host) > 0)
            {
                // Host comparison is exact and case-sensitive, with no suffix handling.
                if (Url.Host != rule.Host)
                {
                    return false;
                }
                _thisMatchTypes &= (~AppGenericRuleMatchType.Host);
            }
            if (_thisMatchTypes == AppGenericRuleMatchType.Undefined)
            {
                return true;
            }

            if ((_thisMatchTypes & AppGenericRuleMatchType.HostEnd) > 0)
            {
                if (!Url.Host.EndsWith(rule.HostEnd))
                {
                    return false;
                }
                _thisMatchTypes &= (~AppGenericRuleMatchType.HostEnd);
            }
            if (_thisMatchTypes == AppGenericRuleMatchType.Undefined)
            {
                return true;
            }

            if ((_thisMatchTypes & AppGenericRuleMatchType.HostStart) > 0)
            {
                if (!Url.Host.StartsWith(rule.HostStart))
                {
                    return false;
                }
                _thisMatchTypes &= (~AppGenericRuleMatchType.HostStart);
            }
            if (_thisMatchTypes == AppGenericRuleMatchType.Undefined)
            {
                return true;
            }

            if ((_thisMatchTypes & AppGenericRuleMatchType.HostRegex) > 0)
            {
                if (!rule.HostRegex.IsMatch(Url.Host))
                {
                    return false;
                }
                _thisMatchTypes &= (~AppGenericRuleMatchType.HostRegex);
            }
            if (_thisMatchTypes == AppGenericRuleMatchType.Undefined)
            {
                return true;
            }

            if ((_thisMatchTypes & AppGenericRuleMatchType.PortList) > 0)
            {
                // Uri.Port gives the scheme's default port when the URL names none, for example 80
                // for http.
                if (!rule.PortList.Contains(Url.Port))
                {
                    return false;
                }
                _thisMatchTypes &= (~AppGenericRuleMatchType.PortList);
            }
            if (_thisMatchTypes == AppGenericRuleMatchType.Undefined)
            {
                return true;
            }



            if ((_thisMatchTypes & AppGenericRuleMatchType.PathStart) > 0)
            {
                if (!Url.AbsolutePath.StartsWith(rule.PathStart))
                {
                    return false;
                }
                _thisMatchTypes &= (~AppGenericRuleMatchType.PathStart);
            }
            if (_thisMatchTypes == AppGenericRuleMatchType.Undefined)
            {
                return true;
            }

            if ((_thisMatchTypes & AppGenericRuleMatchType.PathExtension) > 0)
            {
                // The extension is lowercased before lookup, so "/a/b.PNG" yields ".png".
                if (!rule.PathExtension.Contains(System.IO.Path.GetExtension(Url.AbsolutePath).ToLower()))
                {
                    return false;
                }
                _thisMatchTypes &= (~AppGenericRuleMatchType.PathExtension);
            }
            if (_thisMatchTypes == AppGenericRuleMatchType.Undefined)
            {
                return true;
            }

            if ((_thisMatchTypes & AppGenericRuleMatchType.PathExtensionNoEmpty) > 0)
            {
                // With PathExtensionNoEmpty true the path must have an extension, and with false
                // it must have none. "/api/list" has no extension, so it matches only a rule set
                // to false.
                if ((!string.IsNullOrEmpty(System.IO.Path.GetExtension(Url.AbsolutePath))) != rule.PathExtensionNoEmpty)
                {
                    return false;
                }
                _thisMatchTypes &= (~AppGenericRuleMatchType.PathExtensionNoEmpty);
            }
            if (_thisMatchTypes == AppGenericRuleMatchType.Undefined)
            {
                return true;
            }

            if ((_thisMatchTypes & AppGenericRuleMatchType.UrlRegex) > 0)
            {
                // UrlRegex is tested against p.http_url, not against the Uri passed in.
                if (!rule.UrlRegex.IsMatch(p.http_url))
                {
                    return false;
                }
                _thisMatchTypes &= (~AppGenericRuleMatchType.UrlRegex);
            }


            return true;
        }

        // 获取以HTTPS方式请求当前请求匹配到的配置
        #pragma warning disable 0219
        public static AppGenericRuleConfigClass HttpsMatchsRuleConfigClass(string host, int port, ref AppGenericModuleTag MatchModuleTag, ref AppGenericRuleMatch RuleMatch, bool isNativeSocket = false)
        {
            // The same first-match scan as the HTTP lookup, but matches marked IS_HTTPS false are
            // skipped. For a native socket, matches with EXCLUDED_NATIVE_SOCKET true are skipped.
            // On port 80 they must also have set it explicitly to false, since Undefined fails the
            // third clause. Both ref outputs are set only on success.
            foreach (AppGenericModuleTag tag in ModuleTagMap.Values)
            {
                foreach (AppGenericRuleConfigClass thisCfgClass in tag.RuleConfigClass.Values)
                {
                    if (thisCfgClass.Enable)
                    {
                        foreach (AppGenericRuleMatch thisRuleMatch in thisCfgClass.RuleMatchs)
                        {
                            if ((thisRuleMatch.IsHTTPS != AppGenericRuleBoolType.Flase)
                                && ((!isNativeSocket) || (thisRuleMatch.IsExcludedNativeSocket != AppGenericRuleBoolType.True))
                                && ((!isNativeSocket) || (port != 80) || (thisRuleMatch.IsExcludedNativeSocket != AppGenericRuleBoolType.Undefined))
                                && HttpsMatchsRule(host, port, thisRuleMatch))
                            {
                                MatchModuleTag = tag;
                                RuleMatch = thisRuleMatch;

                                return thisCfgClass;
                            }
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Only host and port flags are checked here. Method, path and URL-regex flags are ignored
        /// and never block an HTTPS match. A rule whose only flag is Method, for example, falls
        /// through every check and returns true.
        /// </summary>
        public static bool HttpsMatchsRule(string host, int port, AppGenericRuleMatch rule)
        {

            AppGenericRuleMatchType _thisMatchTypes = rule.MatchTypes;

            if ((_thisMatchTypes & AppGenericRuleMatchType.Host) > 0)
            {
                if (host != rule.Host)
                {
                    return false;
                }
                _thisMatchTypes &= (~AppGenericRuleMatchType.Host);
            }
            if (_thisMatchTypes == AppGenericRuleMatchType.Undefined)
            {
                return true;
            }

            if ((_thisMatchTypes & AppGenericRuleMatchType.HostEnd) > 0)
            {
                if (!host.EndsWith(rule.HostEnd))
                {
                    return false;
                }
                _thisMatchTypes &= (~AppGenericRuleMatchType.HostEnd);
            }
            if (_thisMatchTypes == AppGenericRuleMatchType.Undefined)
            {
                return true;
            }

            if ((_thisMatchTypes & AppGenericRuleMatchType.HostStart) > 0)
            {
                if (!host.StartsWith(rule.HostStart))
                {
                    return false;
                }
                _thisMatchTypes &= (~AppGenericRuleMatchType.HostStart);
            }
            if (_thisMatchTypes == AppGenericRuleMatchType.Undefined)
            {
                return true;
            }

            if ((_thisMatchTypes & AppGenericRuleMatchType.HostRegex) > 0)
            {
                if (!rule.HostRegex.IsMatch(host))
                {
                    return false;
                }
                _thisMatchTypes &= (~AppGenericRuleMatchType.HostRegex);
            }
            if (_thisMatchTypes == AppGenericRuleMatchType.Undefined)
            {
                return true;
            }

            if ((_thisMatchTypes & AppGenericRuleMatchType.PortList) > 0)
            {
                if (!rule.PortList.Contains(port))
                {
                    return false;
                }
                _thisMatchTypes &= (~AppGenericRuleMatchType.PortList);
            }

            return true;
        }


    }
}
