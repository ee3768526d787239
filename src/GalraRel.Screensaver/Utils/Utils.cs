using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Media.Imaging;
using GalraRel.Screensaver.Logging;

namespace GalraRel.Screensaver.Utils
{
    /// <summary>
    /// Helpers shared by the views, the feed handler and the app.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Opens the link in the user's default browser. Failures are logged, never thrown.
        /// </summary>
        public static void LaunchBrowser(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex.Message, false);
                LogWriter.Instance.WriteToLog(ex.StackTrace, false);
            }
        }

        /// <summary>
        /// The encoder that writes an image in the format its file extension names, e.g. a png
        /// encoder for "http://host/a.png"; null for any other extension.
        /// </summary>
        public static BitmapEncoder GetEncoder(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".jpg":
                case ".jpeg":
                    return new JpegBitmapEncoder();
                case ".png":
                    return new PngBitmapEncoder();
                case ".gif":
                    return new GifBitmapEncoder();
                case ".bmp":
                    return new BmpBitmapEncoder();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Copies a response stream into a seekable stream positioned at its start, and closes the
        /// original.
        /// </summary>
        public static Stream CopyAndCloseStream(Stream inputStream)
        {
            var copy = new MemoryStream();
            using (inputStream)
            {
                inputStream.CopyTo(copy);
            }
            copy.Position = 0;
            return copy;
        }
    }
}
