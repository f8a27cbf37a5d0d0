/*
 * Keeps one shared instance of each settings group for the whole program. The static constructor
 * gives Connection, ClientSettings and FIDFilter default objects. LoadSettings replaces all four
 * groups from their files under PathInfo, and SaveSettings writes each one back to the same path
 * it was loaded from.
 */
namespace ApplicationSettings
{
    public static class Settings
    {
        static Settings()
        {
            Connection = new ConnectionSettings();
            ClientSettings = new ApplicationSettings.ClientSettings(null);
            FIDFilter = new FIDFilterSettings();
        }
        public static ConnectionSettings Connection { get; set; }
        public static FIDFilterSettings FIDFilter { get; set; }
        public static ApplicationSettings.ClientSettings ClientSettings { get; set; }
        /// <summary>
        /// The static constructor does not set this property, so it stays null until LoadSettings
        /// runs, and SaveSettings relies on that call having happened first.
        /// </summary>
        public static ApplicationSettings.LayoutSettings Layout { get; set; }

        public static void LoadSettings()
        {
            Connection = ConnectionSettings.Load(PathInfo.ConnectionSettingsPath, true);
            FIDFilter = FIDFilterSettings.Load(PathInfo.FIDFilterSettingsPath, true);
            ClientSettings = ApplicationSettings.ClientSettings.Load(PathInfo.ClientSettingsPath, true);
            Layout = ApplicationSettings.LayoutSettings.Load(PathInfo.LayoutSettingsPath, true);
        }

        public static void SaveSettings()
        {
            Connection.Save(PathInfo.ConnectionSettingsPath);
            FIDFilter.Save(PathInfo.FIDFilterSettingsPath);
            ClientSettings.Save(PathInfo.ClientSettingsPath);
            Layout.Save(PathInfo.LayoutSettingsPath);
        }
    }    
}
