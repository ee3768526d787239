namespace GalraRel.Screensaver.View
{
    /// <summary>
    /// A full screen window of the screensaver, one per monitor.
    /// </summary>
    public interface IScreensaverWindow
    {
        /// <summary>
        /// True for the window on the primary monitor.
        /// </summary>
        bool IsPrimaryWindow { get; set; }

        /// <summary>
        /// Shows or hides the update button.
        /// </summary>
        bool UpdatingEnabled { get; set; }
    }
}
