namespace GalraRel.Screensaver.Configuration
{
    /// <summary>
    /// The screensaver's user settings, as read and written by the app, the channels, the model
    /// and the settings window.
    /// </summary>
    public interface IScreensaverSettings
    {
        /// <summary>
        /// Seconds between two heartbeats, i.e. between two new articles on screen.
        /// </summary>
        int RefreshTimer { get; set; }

        /// <summary>
        /// Channel shown on the primary screen.
        /// </summary>
        string ChannelId { get; set; }

        /// <summary>
        /// Channel shown on the first secondary screen.
        /// </summary>
        string SecondaryChannelId { get; set; }

        bool AutoUpdates { get; set; }

        string BaseUrl { get; set; }

        bool DetailedLogging { get; set; }

        void SetDefaults();

        void Save(string sSettingsFilename);
    }
}
