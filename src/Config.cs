/*
 * Loads settings from a JSON file that sits beside the entry executable and shares its name. When
 * that file is absent, the defaults are written there first and then read back.
 */
using Newtonsoft.Json;
using System.IO;

namespace ReverseEnvVar
{
    public static class Config
    {
        public static ConfigData LoadConfig()
        {
            string filePath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetEntryAssembly().Location) + ".json");

            if (!File.Exists(filePath))
            {
                File.WriteAllText(filePath, JsonConvert.SerializeObject(new ConfigData()));
            }

            string json = File.ReadAllText(filePath);
            // Properties missing from the JSON keep the initializer defaults below.
            return JsonConvert.DeserializeObject<ConfigData>(json);
        }
    }

    public class ConfigData
    {
        public bool AutoMode { get; set; } = true;
        /// <summary>
        /// With the default 3, C:\Users\name\Docs splits into four elements and keeps only Docs.
        /// </summary>
        public int ReplaceFirstPathElements { get; set; } = 3;
        public string ReplaceWith { get; set; } = "%userprofile%";
        public bool ShowMessagebox { get; set; } = false;
    }
}
