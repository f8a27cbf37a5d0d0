/*
 * Builds the settings file paths under the Personal folder, in a JALRATRA subfolder named after
 * the assembly title.
 */
using System;
using System.IO;

using Utilities;

namespace ApplicationSettings
{
    public static class PathInfo
    {
        public static readonly string AppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "JALRATRA", AppHelper.AssemblyTitle);
        public static readonly string AppSettingsPath = Path.Combine(AppDataPath, "Settings");

        /// <summary>
        /// Static fields initialize in text order, so AppDataPath must stay above these; otherwise
        /// GetSettingsPath would pass null to Path.Combine, which throws.
        /// </summary>
        public static readonly string ConnectionSettingsPath = GetSettingsPath("Connection");
        public static readonly string ClientSettingsPath = GetSettingsPath("Clients");
        public static readonly string FIDFilterSettingsPath = GetSettingsPath("FIDFilter");
        public static readonly string LayoutSettingsPath = GetSettingsPath("Layout");

        public static string GetSettingsPath(string configName)
        {
            return Path.Combine(AppDataPath, "Settings", String.Format("{0}.settings", configName));
        }
    }
}
