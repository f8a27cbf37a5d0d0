namespace ApplicationSettings
{
    /// <summary>
    /// Indicates that the class is a settings class for the application
    /// and provides necessary methods
    /// </summary>
    public interface ISettings
    {
        /// <summary>
        /// Loads default settings
        /// </summary>
        void LoadDefault();

        /// <summary>
        /// Saves settings to the specified settings file
        /// </summary>
        /// <param name="filePathName">The name of the settings file</param>
        void Save(string filePathName);
    }
}
