using System.Collections.Generic;

namespace SolvoMex.AndroidCore
{
    /// <summary>
    /// Language Implementation for Android Platform.
    /// </summary>
    internal class Lang
    {
        /// <summary>
        /// Language List Prepared by LanguageInfo class.
        /// Key is the LanguageCode.
        /// Value is a LanguageInfo class.
        /// </summary>
        public static Dictionary<string, LanguageInfo> LanguageList = new Dictionary<string, LanguageInfo>();


        /// <summary>
        /// LanguageItem Map
        /// Key is the LanguageItemName.
        /// Value is the LanguageItem Mapped.
        /// </summary>
        private static Dictionary<string, string> LanguageItemMap = new Dictionary<string, string>();


        /// <summary>
        /// LanguageChanged Event.
        /// </summary>
        public static event LanguageChangedEventHandler LanguageChanged;


        /// <summary>
        /// Refresh Language List to current Supported Language.
        /// </summary>
        public static void RefreshLanguageList()
        {
            // Clearing first keeps the list at exactly the three codes below on repeated calls.
            LanguageList.Clear();

            LanguageList.Add("en-us", new LanguageInfo("en-us", "English"));
            LanguageList.Add("zh-cn", new LanguageInfo("zh-cn", "简体中文"));
            LanguageList.Add("ja-jp", new LanguageInfo("ja-jp", "日本語"));
        }


        /// <summary>
        /// Get Default Language Code by System Settings.
        /// </summary>
        /// <returns></returns>
        public static string GetDefaultLanguageCode()
        {
            // InstalledUICulture reflects the OS install, not the app's current UI culture.
            var Locale = System.Globalization.CultureInfo.InstalledUICulture;

            // Name has the form "en-US", so lowering gives "en-us" to match the keys; a culture
            // with no region, such as "en", falls back to the default.
            string LanguageCode = Locale.Name.ToLower();

            if (LanguageList.ContainsKey(LanguageCode))
            {
                return LanguageCode;
            }


            return "en-us"; // Default Code
        }


        /// <summary>
        /// Check if a Language Item Exist.
        /// </summary>
        /// <param name="StringName"></param>
        /// <returns></returns>
        public static bool Exist(string StringName)
        {
            try
            {
                var newStringName = StringName;

                // Names of four characters or fewer skip the prefix check and are looked up as
                // given, so "ab" is never turned into "LANG.ab".
                if(newStringName.Length > 4)
                {
                    // Substring(0, 5) is safe here because length is at least 5.
                    if (newStringName.Substring(0, 5) != "LANG.")
                    {
                        newStringName = "LANG." + newStringName; // Add Prefix
                    }
                }

                // A null StringName throws on Length and is caught, giving false.
                if (!LanguageItemMap.ContainsKey(newStringName))
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Get the current Language Text by StringName.
        /// </summary>
        /// <param name="StringName"></param>
        /// <returns></returns>
        public static string get(string StringName)
        {
            try
            {
                var newStringName = StringName;

                if (newStringName.Length > 4)
                {
                    if (newStringName.Substring(0, 5) != "LANG.")
                    {
                        newStringName = "LANG." + newStringName; // Add Prefix
                    }
                }

                // The missing-key fallback returns the caller's original name, without any added
                // prefix.
                if (!LanguageItemMap.ContainsKey(newStringName))
                {
                    return StringName;
                }

                return LanguageItemMap[newStringName];
            }
            catch
            {
                // On a null name this returns null.
                return StringName;
            }
        }

        /// <summary>
        /// Get the formatted current Language Text by StringName.
        /// </summary>
        /// <param name="StringName"></param>
        /// <returns></returns>
        public static string Format(string StringName, params object[] args)
        {
            // Braces in the text are read as format placeholders; a stray "{" throws
            // FormatException here.
            return string.Format(get(StringName), args);
        }

        /// <summary>
        /// Gets the value of the current culture-specific string resource.
        /// </summary>
        /// <param name="StringId"></param>
        /// <returns></returns>
        public static string get(int StringId)
        {
            if (StaticData.MainContextWrapper != null)
            {
                return StaticData.MainContextWrapper.GetString(StringId);
            }

            // Returns an empty string when no context is set yet.
            return "";
        }

        /// <summary>
        /// Gets the value of a formatted culture-specific string resource.
        /// </summary>
        /// <param name="StringId"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static string Format(int StringId, params object[] args)
        {
            return string.Format(get(StringId), args);
        }

        /// <summary>
        /// Load Language List from File.
        /// </summary>
        /// <param name="LanguageCode"></param>
        public static void LoadLanguage(string LanguageCode)
        {
            try
            {
                System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();

                var Assets = StaticData.MainContextWrapper.Assets;

                // Files are looked up as assets, e.g. "ja-jp" opens "Language/ja-jp.xml".
                using (var sr = new System.IO.StreamReader(Assets.Open(string.Format("Language/{0}.xml", LanguageCode))))
                {
                    xDoc.LoadXml(sr.ReadToEnd());
                }

                // A file without a "language" root makes root null and the next call throws, which
                // the catch swallows.
                System.Xml.XmlNode root = xDoc.SelectSingleNode("language");

                // Load items

                System.Xml.XmlNodeList nodelist = root.SelectNodes("item");
                if (nodelist.Count > 0)
                {
                    foreach (System.Xml.XmlNode node in nodelist)
                    {
                        // An item without a "key" attribute throws and stops loading the remaining
                        // items.
                        var stringName = node.Attributes["key"].InnerText;

                        // Keys must start with "LANG." and have at least one more character; other
                        // items are ignored.
                        if (stringName.Length > 5)
                        {
                            if (stringName.Substring(0, 5) == "LANG.")
                            {
                                var stringValue = DecodeSpecialCharacter(node.InnerText);

                                // Items are merged, not replaced: keys absent from the new file
                                // keep their text from a previously loaded language.
                                if (LanguageItemMap.ContainsKey(stringName))
                                {
                                    LanguageItemMap[stringName] = stringValue;
                                }
                                else
                                {
                                    LanguageItemMap.Add(stringName, stringValue);
                                }
                            }
                        }
                    }

                    // The event fires only when the file had at least one item, even if none of
                    // them passed the key check.
                    if (LanguageChanged != null)
                    {
                        LanguageChanged();
                    }
                }
            }
            catch
            {
                // Failed Loading Language Pack File.
            }
        }

        /// <summary>
        /// Convert Special Characters back.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private static string DecodeSpecialCharacter(string input)
        {
            var output = input;

            // Only the two-character sequence backslash-n is turned into a newline; other escapes
            // stay literal.
            output = output.Replace("\\n", "\n");

            return output;
        }
    }

    /// <summary>
    /// Language Information.
    /// </summary>
    public class LanguageInfo
    {
        public readonly string Code;
        public readonly string Name;

        /// <summary>
        /// Constructor of LanguageInfo.
        /// </summary>
        /// <param name="LanguageCode"></param>
        /// <param name="LanguageName">Name will be shown in Language Selection List</param>
        public LanguageInfo(string LanguageCode, string LanguageName)
        {
            Code = LanguageCode;
            Name = LanguageName;
        }

        /// <summary>
        /// ToString Override.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return Name;
        }
    }
}
