/*
 * Holds the screensaver's process-wide settings as static fields: feature and logging flags,
 * service and share URLs, layout counts, timing values and homepage lookup tables. The private
 * constructor keeps the class from being instantiated, so all access goes through the type itself.
 * Most fields are not readonly, so any code can change a setting at run time for the whole
 * process.
 */
using System.Collections.Generic;

namespace GalraRel.Screensaver.Model
{
    public class Globals
    {
        private Globals() {}

        internal static bool IsVideoDemo = false;
        /// <summary>
        /// LogWriter.WriteToLog reads this flag, and while it is false, messages flagged as debug
        /// are dropped.
        /// </summary>
        internal static bool IsExtensiveLoggingEnabled = false;
        /// <summary>
        /// This flag gates log directory creation in LogWriter.Instance and all writing in
        /// WriteToLog and FlushLog.
        /// </summary>
        internal static bool IsLogEnabled = true;
        internal static bool IsUpdateEnabled = false;
        internal static bool IsShowingVersion = true;
        internal static bool IsDebug = false;

        internal static readonly int CheckForUpdates = 222;
        internal static readonly int StartDefaultBrowser = 223;
        /// <summary>
        /// The field is unsigned, so it can never hold a negative value.
        /// </summary>
        public static uint ArticleMaximumAge = 3;

        public static string LogoUrl = "http://images.news.example/i/sitelogos/logo.gif";

        public static string BaseUrl = "http://api.news.example/feed";
        /// <summary>
        /// The target URL and text are percent-encoded so each stays a single query parameter
        /// value, and edits must keep that encoding.
        /// </summary>
        public static string FacebookShareUrl = "http://www.facebook.com/sharer.php?u=http%3A%2F%2Fwww.news.example%2Fscreensaver&description=Share%20GalraRel%20Screensaver";
        public static string TwitterShareUrl = "https://twitter.com/intent/tweet?text=http%3A%2F%2Fshort.example%2Fscreensaver%20GalraRel%E2%80%99s%20Screensaver%20gives%20everything%20you%E2%80%99ve%20come%20to%20expect%20and%20love%20from%20the%20world%E2%80%99s%20largest%20newspaper%20website";
        public static string GPlusShareUrl = "https://plus.google.com/share?url=http%3A%2F%2Fwww.news.example%2Fscreensaver";
        public static string EmailShareUrl = "mailto:?subject=check%20out%20this%20screensaver&body=http%3A%2F%2Fwww.news.example%2Fscreensaver";
        public static string UpdateLocation = "http://images.news.example/screensaverpix/download/UpdateInfo.xml";

        public static int ViewArticleCountLandscape = 8;
        public static int ViewArticleCountPortrait = 9;
        public static int AnimationLength = 700;
        public static int WebRequestConnectionTimeout = 5000;
        public static int WebRequestResponseTimeout = 10000;
        public static int WatchdogTimeout = 5000;
        public static int WatchdogInterval = 5000;

        /// <summary>
        /// Collection initializers call Add, so a duplicate key would throw when the class is first
        /// initialised.
        /// </summary>
        public static Dictionary<string,string> Homepages = new Dictionary<string,string>()
        {
            { "home", "http://www.news.example/home/index.html?ito=app_screensaver" }, 
            { "ushome", "http://www.news.example/ushome/index.html?ito=app_screensaver" }, 
            { "auhome", "http://www.news.example/auhome/index.html?ito=app_screensaver" }, 
            { "sport", "http://www.news.example/sport/index.html?ito=app_screensaver" }, 
            { "tvshowbiz", "http://www.news.example/tvshowbiz/index.html?ito=app_screensaver" } 
        };

        /// <summary>
        /// Its three keys map to the same URLs as the matching entries in Homepages, and changing
        /// one table leaves the other unchanged.
        /// </summary>
        public static Dictionary<string, string> RegionalHomepages = new Dictionary<string, string>()
        {
            { "home", "http://www.news.example/home/index.html?ito=app_screensaver" }, 
            { "ushome", "http://www.news.example/ushome/index.html?ito=app_screensaver" }, 
            { "auhome", "http://www.news.example/auhome/index.html?ito=app_screensaver" }
        };
    }
}
