using System;
using System.IO;
using System.Reflection;
using LitJson;

namespace SolvoMex.AndroidCore
{
    /// <summary>
    /// The app's settings and each module's ModuleConfig, kept as JSON files in the config folder
    /// under the document folder.
    /// </summary>
    internal static class Config
    {
        public static SystemConfig SystemConfig = new SystemConfig();

        static string ConfigDirectory
        {
            get { return Path.Combine(Predefine.DocumentBaseDirectory, "config"); }
        }

        static string SystemConfigFilePath
        {
            get { return Path.Combine(ConfigDirectory, "system.json"); }
        }

        public static void LoadSystemConfig()
        {
            if (File.Exists(SystemConfigFilePath))
            {
                SystemConfig = JsonMapper.ToObject<SystemConfig>(File.ReadAllText(SystemConfigFilePath));
            }
        }

        public static void SaveSystemConfig()
        {
            Directory.CreateDirectory(ConfigDirectory);
            File.WriteAllText(SystemConfigFilePath, JsonMapper.ToJson(SystemConfig));
        }

        /// <summary>
        /// The session file holds the token of the last login; none means logged out.
        /// </summary>
        public static void LoadUserLoginToken()
        {
            if (File.Exists(Predefine.ServerLoginTokenFilePath))
            {
                StaticData.ApiServerToken = File.ReadAllText(Predefine.ServerLoginTokenFilePath).Trim();
            }
        }

        static string ModuleConfigFilePath(string ns)
        {
            return Path.Combine(ConfigDirectory, ns + ".json");
        }

        static FieldInfo[] ModuleConfigFields(string ns)
        {
            return typeof(Config).Assembly.GetType(ns + ".ModuleConfig", true).GetFields(BindingFlags.Public | BindingFlags.Static);
        }

        /// <summary>
        /// Sets the public static fields of &lt;ns&gt;.ModuleConfig from the saved values; a field
        /// with no saved value keeps its default.
        /// </summary>
        public static void LoadModuleConfig(string ns)
        {
            var path = ModuleConfigFilePath(ns);
            if (!File.Exists(path))
            {
                return;
            }

            JsonData saved = JsonMapper.ToObject(File.ReadAllText(path));
            foreach (var field in ModuleConfigFields(ns))
            {
                if (saved.ContainsKeyPath(field.Name))
                {
                    field.SetValue(null, Convert.ChangeType(saved[field.Name].ToString(), field.FieldType));
                }
            }
        }

        public static void SaveModuleConfig(string ns)
        {
            JsonData saved = new JsonData();
            saved.SetJsonType(JsonType.Object);
            foreach (var field in ModuleConfigFields(ns))
            {
                saved[field.Name] = new JsonData(field.GetValue(null));
            }

            Directory.CreateDirectory(ConfigDirectory);
            File.WriteAllText(ModuleConfigFilePath(ns), saved.ToJson());
        }
    }

    internal class SystemConfig
    {
        /// <summary>
        /// The key of the chosen normal proxy line; the Global module picks the first line when
        /// this names none.
        /// </summary>
        public string NetworkLine { get; set; } = "";

        public bool ProxyUseSsl { get; set; } = true;

        public DnsUseType DnsUseType { get; set; } = DnsUseType.Default;

        public string CustomDnsServerAddress { get; set; } = "";

        public bool UseWifiDefaultDNS { get; set; } = false;

        public int DownloadCacheMaxThreadCount { get; set; } = 4;

        public SystemConfig Clone()
        {
            return (SystemConfig)MemberwiseClone();
        }
    }
}
