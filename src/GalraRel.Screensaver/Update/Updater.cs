using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Xml.Serialization;
using GalraRel.Screensaver.Logging;
using GalraRel.Screensaver.Model;

namespace GalraRel.Screensaver.Update
{
    /// <summary>
    /// Checks Globals.UpdateLocation for a newer version of the screensaver and starts its
    /// installer. Failures are logged, never thrown.
    /// </summary>
    public static class Updater
    {
        /// <summary>
        /// True when the update information names a version newer than the running one.
        /// </summary>
        public static bool IsUpdateAvailable()
        {
            return GetNewerUpdate() != null;
        }

        /// <summary>
        /// Downloads the newer version's installer into the temp folder and starts it. True when
        /// the installer was started, so the caller can close the screensaver; false when there is
        /// no update or a step failed.
        /// </summary>
        public static bool CheckForUpdates()
        {
            try
            {
                VisualInstallerUpdateInfo info = GetNewerUpdate();
                if (info == null)
                {
                    return false;
                }

                string fileName = Path.GetFileName(new Uri(info.DownloadUrl).LocalPath);
                if (string.IsNullOrEmpty(fileName))
                {
                    fileName = "RenbeVanUpdate.exe";
                }
                string localPath = Path.Combine(Path.GetTempPath(), fileName);

                LogWriter.Instance.WriteToLog("Downloading update " + info.Version + " from " + info.DownloadUrl, true);
                using (var client = new WebClient())
                {
                    client.DownloadFile(info.DownloadUrl, localPath);
                }

                Process.Start(localPath);
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex.Message, false);
                LogWriter.Instance.WriteToLog(ex.StackTrace, false);
                return false;
            }
        }

        /// <summary>
        /// Reads the update information; null when it names no newer version or cannot be read.
        /// </summary>
        private static VisualInstallerUpdateInfo GetNewerUpdate()
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(Globals.UpdateLocation);
                request.UserAgent = "GalraRel Screensaver";
                request.Timeout = Globals.WebRequestResponseTimeout;
                using (WebResponse response = request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                {
                    var serializer = new XmlSerializer(typeof(VisualInstallerUpdateInfo));
                    var info = (VisualInstallerUpdateInfo)serializer.Deserialize(stream);
                    Version running = typeof(Updater).Assembly.GetName().Version;
                    return new Version(info.Version) > running ? info : null;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex.Message, false);
                LogWriter.Instance.WriteToLog(ex.StackTrace, false);
                return null;
            }
        }
    }
}
