/*
 * Holds the screensaver's preferences and stores them as XML in a per-user local application data
 * folder. A new instance takes culture-based defaults from SetDefaults. Load deserializes a named
 * file from SettingsFolder, and XmlSerializer runs the constructor first, so any element missing
 * from the file keeps its default. BaseUrl and DetailedLogging share backing fields with the
 * XML-mapped BaseUrlSetting and DetailedLoggingSetting, whose setters also record that the value
 * came from XML, and Save reads those flags to decide which of the two elements to write.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace GalraRel.Screensaver.Configuration
{
    public class ScreensaverSettings : IScreensaverSettings
    {
        #region Statics
        /// <summary>
        /// Both folder paths end in a backslash because Save and Load append the file name
        /// directly.
        /// </summary>
        public static string SettingsFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
            @"\GalraRel\Screensaver\";
        public static string CacheFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
            @"\GalraRel\Screensaver\Cache\";
        #endregion

        #region Constants
        public const string SettingsFile = "RenbeVan.xml";
        #endregion

        #region Private Fields

        /// <summary>
        /// Set only by the setters of the *Setting properties, which the serializer calls when the
        /// matching element is in the file; SetDefaults goes through the plain properties and
        /// leaves both flags false.
        /// </summary>
        private bool IsDetailedLoggingSetFromXml;
        private bool IsBaseUrlSetFromXml;
        private bool _detailedLogging;
        private string _baseUrl = Model.Globals.BaseUrl;

        #endregion

        #region Constructors
        public ScreensaverSettings()
        {
            SetDefaults();
        }
        #endregion

        #region IScreensaverSettings Members

        public int RefreshTimer { get; set; }
        public string ChannelId { get; set; }
        public string SecondaryChannelId { get; set; }
        public bool AutoUpdates { get; set; }

        /// <summary>
        /// Maps to the "BaseUrl" element; the plain BaseUrl property is XmlIgnore, so the value is
        /// written under one name only.
        /// </summary>
        [XmlElement("BaseUrl")]
        public string BaseUrlSetting
        {
            get { return _baseUrl; }
            set
            {
                _baseUrl = value;
                IsBaseUrlSetFromXml = true;
            }
        }
        [XmlElement("DetailedLogging")]
        public bool DetailedLoggingSetting
        {
            get { return _detailedLogging; }
            set
            {
                _detailedLogging = value;
                IsDetailedLoggingSetFromXml = true;
            }
        }

        /// <summary>
        /// Reads and writes the same field as BaseUrlSetting but does not mark it as set from XML,
        /// so a value assigned only here is left out on Save.
        /// </summary>
        [XmlIgnore]
        public string BaseUrl
        {
            get { return _baseUrl; }
            set
            {
                _baseUrl = value;
            }
        }
        [XmlIgnore]
        public bool DetailedLogging
        {
            get { return _detailedLogging; }
            set
            {
                _detailedLogging = value;
            }
        }

        public void SetDefaults()
        {
            RefreshTimer = 15;
            // Picks the primary channel from the current culture name: en-CA gives "ushome", en-NZ
            // gives "auhome", and any unlisted name such as en-GB falls to "home".
            switch (CultureInfo.CurrentCulture.Name)
            {
                case "en-029": // English (Caribbean)
                case "en-US": // English (United States)
                case "en-CA": // English (Canada)
                case "en-JM": // English (Jamaica)
                    ChannelId = "ushome";
                    break;
                case "en-AU": // English (Australia)
                case "en-NZ": // English (New Zealand)
                case "en-PH": // English (Republic of the Philippines)
                case "en-TT": // English (Trinidad and Tobago)
                    ChannelId = "auhome";
                    break;
                default:
                    ChannelId = "home";
                    break;
            }
            SecondaryChannelId = "sport";
            AutoUpdates = false;
            DetailedLogging = false;
            BaseUrl = Model.Globals.BaseUrl;
        }

        public void Save(string sSettingsFilename)
        {
            try
            {

                // There's currently a bug in .NET for Alt- interface implementation for serialization,
                // so we need to do some nastiness here before saving our settings file.
                XmlAttributeOverrides overrides = new XmlAttributeOverrides();
                XmlAttributes attribs = new XmlAttributes();
                attribs.XmlIgnore = true;

                // When a value did not come from the loaded file, its *Setting member gets an
                // override with XmlIgnore set, so it is left out of the written XML and a later
                // Load falls back to the default.
                if (!IsDetailedLoggingSetFromXml)
                {
                    attribs.XmlElements.Add(new XmlElementAttribute("DetailedLoggingSetting"));
                    overrides.Add(typeof(ScreensaverSettings), "DetailedLoggingSetting", attribs);
                }

                if (!IsBaseUrlSetFromXml)
                {
                    attribs.XmlElements.Add(new XmlElementAttribute("BaseUrlSetting"));
                    overrides.Add(typeof(ScreensaverSettings), "BaseUrlSetting", attribs);
                }

                XmlSerializer xs = new XmlSerializer(typeof(ScreensaverSettings), overrides);
                // The folder is created first because FileStream cannot create a file in a missing
                // directory.
                if (!Directory.Exists(SettingsFolder))
                {
                    Directory.CreateDirectory(SettingsFolder);
                }
                // FileMode.Create truncates any existing file, and new UTF8Encoding() writes UTF-8
                // without a byte order mark.
                using (FileStream fs = new FileStream(SettingsFolder + sSettingsFilename,
                    FileMode.Create))
                {
                    using (TextWriter tw = new StreamWriter(fs, new UTF8Encoding()))
                    {
                        xs.Serialize(tw, this);
                    }
                }
            } catch { } // NOTE: If our settings file can't save - do nothing - don't want to crash entire screensaver.
        }

        /// <summary>
        /// Returns the deserialized object, or a fresh default instance when any step of the read
        /// throws.
        /// </summary>
        public static IScreensaverSettings Load(string sSettingsFilename)
        {
            ScreensaverSettings scrSettings = null;
            try
            {
                XmlSerializer xs = new XmlSerializer(typeof(ScreensaverSettings));
                if (!Directory.Exists(SettingsFolder))
                {
                    Directory.CreateDirectory(SettingsFolder);
                }
                // OpenOrCreate leaves an empty file behind when none exists; deserializing that
                // empty stream throws, so control reaches the catch and the defaults are returned.
                using (FileStream fs = new FileStream(SettingsFolder + sSettingsFilename,
                    FileMode.OpenOrCreate))
                {
                    using (TextReader tr = new StreamReader(fs))
                    {
                        scrSettings = ((ScreensaverSettings)(xs.Deserialize(tr)));
                    }
                }
            }
            catch {
                scrSettings = new ScreensaverSettings(); // NOTE: Settings file probably not found, create default.
            }
            return scrSettings;
        }
        #endregion
    }
}
