/*
 * Fetches one channel's feed over HTTP and prepares each article's small and large images for
 * display. BeginGetFeed builds a query from the channel id and the last server timestamp and sends
 * an asynchronous GET. RespCallback then deserializes the XML reply into a screensaver object,
 * keeps its timestamp for the next request and raises FeedResponseArrived. Validate runs per
 * article: for each image size it uses an on-disk cache copy when one exists, otherwise probes the
 * address with a HEAD request, downloads the bytes, decodes a frozen bitmap and writes it to the
 * cache folder. Network failures clear Watchdog.Instance.IsConnected, which Validate reads before
 * any download.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Serialization;
using GalraRel.Screensaver.Configuration;
using GalraRel.Screensaver.Logging;
using GalraRel.Screensaver.Utils;

namespace GalraRel.Screensaver.Model
{
    /// <summary>
    /// Each instance is bound to one channel and carries the last server timestamp between
    /// requests, so successive BeginGetFeed calls send it back as startTime.
    /// </summary>
    public class FeedHandler : IFeedHandler, IDisposable, INotifyPropertyChanged
    {
        #region Private Fields

        /// <summary>
        /// This is an object we use with lock. We cannot lock bindable properties such as 'LocalQueue' because PropertyChanged won't work if lock is aquired.
        /// <remark>It seems as if the UI thread must be able to set bindable properties at any time, even in a lock.</remark>
        /// </summary>
        readonly object lockObj = new object();
        /// <summary>
        /// Held for the whole of RespCallback, so two overlapping responses cannot deserialize,
        /// update startTime and raise FeedResponseArrived at the same time. It is a separate object
        /// from lockObj, so feed handling and validation never wait on each other.
        /// </summary>
        readonly object lockFeedObj = new object();

        /// <summary>
        /// Sent as channelId in the query string only when not empty; Dispose resets it to empty.
        /// </summary>
        string ChannelId = "";
        List<article> localQueue = new List<article>();

        /// <summary>
        /// Server timestamp from the last parsed feed. It starts empty, so the first request
        /// carries no startTime. A feed with an empty timestamp leaves the previous value in place.
        /// </summary>
        string startTime = "";

        #endregion

        #region C'tor

        /// <summary>
        /// A null or empty channel is allowed; BeginGetFeed then leaves channelId out of the URL.
        /// </summary>
        public FeedHandler(String channel)
        {
            ChannelId = channel;
        }

        #endregion

        #region Events

        /// <summary>
        /// Implementing INotifyPropertyChanged
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Used to notify subscribers about new feed response
        /// </summary>
        public event EventHandler<FeedResponseArrivedEventArgs> FeedResponseArrived;

        #endregion

        #region Public Methods

        /// <summary>
        /// Checks for internet connection by establishing a Web client connection on GalraRel
        /// </summary>
        public bool CheckForConnection()
        {
            // Any exception from creating the client or opening the stream counts as no
            // connection.
            try
            {
                using (WebClient wc = new WebClient())
                {
                    // The stream is disposed unread; a successful open alone returns true.
                    using (wc.OpenRead(Globals.BaseUrl))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Call service and get feed!
        /// </summary>
        public void BeginGetFeed()
        {
            try
            {
                string url = Globals.BaseUrl;

                // Parameters follow a single '?' and are joined with '&'. For example, channel abc
                // and startTime T1 give BaseUrl?channelId=abc&startTime=T1, while with neither set
                // the bare BaseUrl is used. Values are appended as they are, without URL encoding.
                List<string> parameters = new List<string>();
                if (!string.IsNullOrEmpty(ChannelId))
                {
                    parameters.Add("channelId=" + ChannelId);
                }
                if (!string.IsNullOrEmpty(startTime))
                {
                    parameters.Add("startTime=" + startTime);
                }
                if (parameters.Count > 0)
                {
                    url += "?";
                    foreach (string p in parameters)
                    {
                        url += p + "&";
                    }
                    // Removes the '&' left after the last parameter.
                    url = url.TrimEnd(new char[] { '&' });
                }

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.UserAgent = "GalraRel Screensaver";
                request.Timeout = Globals.WebRequestResponseTimeout;

                // The request is passed as state so RespCallback can call EndGetResponse on it.
                // Failures before this point are only logged and no event follows. Timeout does not
                // apply to an asynchronous request, so a stalled one is aborted after that time and
                // RespCallback gets a WebException.
                IAsyncResult result = request.BeginGetResponse(RespCallback, request);
                // The wait is registered once, because the last argument is true. A response that
                // completes first signals the handle, and the callback then sees timedOut false
                // and does nothing.
                ThreadPool.RegisterWaitForSingleObject(result.AsyncWaitHandle, (state, timedOut) => { if (timedOut) request.Abort(); }, null, request.Timeout, true);
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex.Message, false);
                LogWriter.Instance.WriteToLog(ex.StackTrace, false);
            }
        }

        /// <summary>
        /// Loads the article's small image, then its large one, and returns true only when both
        /// bitmaps end up set. Each size takes the same steps: an earlier cache flag, then a cache
        /// file named after the image's file name, then, if Watchdog reports a connection, a HEAD
        /// probe and a GET download that is written to the cache. A null article, or any exception
        /// outside the inner handlers, is logged and gives false.
        /// </summary>
        public bool Validate(article ar)
        {
            try
            {
                // Articles without a headline are rejected before any image work, and IsValidated
                // is left as it was.
                if (String.IsNullOrEmpty(ar.headline))
                {
                    return false;
                }

                if (ar.IsSmallImageCached)
                {
                    // This is may be already cached
                    ar.smallImage = ar.SmallImageCachePath;
                    ar.SmallBitmap = new BitmapImage(new Uri(ar.SmallImageCachePath, UriKind.RelativeOrAbsolute));
                    // Freeze makes the bitmap read-only, so it can be read from threads other than
                    // the one that created it.
                    ar.SmallBitmap.Freeze();
                }
                else
                {
                    // Temporary set 
                    ar.SmallImageCachePath = ScreensaverSettings.CacheFolder + @"Small\" + Path.GetFileName(ar.smallImage);
                    // The cache path is plain concatenation, so CacheFolder needs a trailing
                    // backslash. For smallImage ending in /img/a.jpg the path is CacheFolder +
                    // Small\a.jpg, so entries are keyed by file name alone.
                    if (File.Exists(ar.SmallImageCachePath))
                    {
                        ar.smallImage = ar.SmallImageCachePath;
                        ar.SmallBitmap = new BitmapImage(new Uri(ar.SmallImageCachePath, UriKind.RelativeOrAbsolute));
                        ar.SmallBitmap.Freeze();
                        ar.IsSmallImageCached = true;
                    }
                    else
                    {
                        // Without a connection no download is tried and SmallBitmap is left
                        // unchanged.
                        if (Watchdog.Instance.IsConnected)
                        {
                            try
                            {
                                // Avoid using the cached image when it's local
                                if (!string.IsNullOrEmpty(ar.SmallImageUrl))
                                {
                                    // If an earlier pass pointed smallImage at a local cache file,
                                    // the remote address kept in SmallImageUrl is restored, so the
                                    // download targets the server. A relative path makes new Uri
                                    // throw, which lands in the general catch below.
                                    if (new Uri(ar.smallImage).IsFile && !new Uri(ar.SmallImageUrl).IsFile)
                                    {
                                        ar.smallImage = ar.SmallImageUrl;
                                    }
                                }

                                // A failed HEAD check also marks the connection as down inside
                                // CheckImageHeader. Then one missing image stops further downloads
                                // until IsConnected becomes true again.
                                if (CheckImageHeader(ar.smallImage))
                                {
                                    WebRequest req = WebRequest.CreateDefault(new Uri(ar.smallImage));
                                    req.ContentType = "image/jpeg";
                                    req.Timeout = Globals.WebRequestResponseTimeout;
                                    using (WebResponse res = req.GetResponse())
                                    using (Stream s = res.GetResponseStream())
                                    using (MemoryStream ms = new MemoryStream())
                                    {
                                        // The whole body is buffered in memory before decoding.
                                        s.CopyTo(ms);
                                        if (ms.CanRead)
                                        {
                                            ms.Seek(0, SeekOrigin.Begin);

                                            // An empty body may come, even though status code is
                                            // 200 OK. The bytes read are counted, since a server
                                            // may send no length header.
                                            if (ms.Length > 0)
                                            {
                                                // The bytes are copied into a new stream that the
                                                // bitmap owns, so the bitmap's source does not
                                                // depend on ms, which is disposed when this block
                                                // ends.
                                                byte[] imageData = ms.ToArray();

                                                ar.SmallBitmap = new BitmapImage();
                                                ar.SmallBitmap.BeginInit();
                                                ar.SmallBitmap.StreamSource = new System.IO.MemoryStream(imageData);
                                                // IgnoreColorProfile skips any embedded color
                                                // profile while decoding.
                                                ar.SmallBitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                                                ar.SmallBitmap.EndInit();
                                                ar.SmallBitmap.Freeze();

                                                // Chache image
                                                var encoder = Utils.Utils.GetEncoder(ar.smallImage);
                                                // The encoder is chosen from the image address. When
                                                // it is null, the bitmap is still used but nothing
                                                // is written and the cache flag stays false, so the
                                                // next call downloads again.
                                                if (encoder != null)
                                                {
                                                    encoder.Frames.Add(BitmapFrame.Create(ar.SmallBitmap));
                                                    // FileMode.Create overwrites any existing file at
                                                    // the cache path.
                                                    using (var fileStream = new System.IO.FileStream(ar.SmallImageCachePath, FileMode.Create))
                                                    {
                                                        encoder.Save(fileStream);
                                                    }
                                                    // The remote address is saved before smallImage is
                                                    // switched to the cache file, so later passes can
                                                    // restore it at the check above.
                                                    ar.SmallImageUrl = ar.smallImage;
                                                    ar.smallImage = ar.SmallImageCachePath;
                                                    ar.IsSmallImageCached = true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch (WebException)
                            {
                                // A web error marks the connection as down and clears the bitmap,
                                // which makes this article fail validation.
                                Watchdog.Instance.IsConnected = false;
                                ar.SmallBitmap = null;
                            }
                            catch (Exception ex)
                            {
                                // Other errors, such as a decode failure or a bad address, are
                                // logged and clear the bitmap. The connection flag is left as it
                                // is.
                                LogWriter.Instance.WriteToLog(ex.Message, false);
                                LogWriter.Instance.WriteToLog(ex.StackTrace, false);
                                ar.SmallBitmap = null;
                            }
                        }
                    }
                }

                // Same steps as for the small image, using the Large cache folder and the
                // large-image properties.
                if (ar.IsLargeImageCached)
                {
                    // This is may be already cached
                    ar.largeImage = ar.LargeImageCachePath;
                    ar.LargeBitmap = new BitmapImage(new Uri(ar.largeImage, UriKind.RelativeOrAbsolute));
                    ar.LargeBitmap.Freeze();
                }
                else
                {
                    // Temporary set 
                    ar.LargeImageCachePath = ScreensaverSettings.CacheFolder + @"Large\" + Path.GetFileName(ar.largeImage);
                    if (File.Exists(ar.LargeImageCachePath))
                    {
                        ar.largeImage = ar.LargeImageCachePath;
                        ar.LargeBitmap = new BitmapImage(new Uri(ar.largeImage, UriKind.RelativeOrAbsolute));
                        ar.LargeBitmap.Freeze();
                        ar.IsLargeImageCached = true;
                    }
                    else
                    {
                        if (Watchdog.Instance.IsConnected)
                        {
                            try
                            {
                                // Avoid using the cached image when it's local
                                if (!string.IsNullOrEmpty(ar.LargeImageUrl))
                                {
                                    if (new Uri(ar.largeImage).IsFile && !new Uri(ar.LargeImageUrl).IsFile)
                                    {
                                        ar.largeImage = ar.LargeImageUrl;
                                    }
                                }

                                if (CheckImageHeader(ar.largeImage))
                                {
                                    WebRequest req = WebRequest.CreateDefault(new Uri(ar.largeImage));
                                    req.ContentType = "image/jpeg";
                                    req.Timeout = Globals.WebRequestResponseTimeout;
                                    using (WebResponse res = req.GetResponse())
                                    using (Stream s = res.GetResponseStream())
                                    using (MemoryStream ms = new MemoryStream())
                                    {
                                        s.CopyTo(ms);
                                        if (ms.CanRead)
                                        {
                                            ms.Seek(0, SeekOrigin.Begin);

                                            // An empty body may come, even though status code is
                                            // 200 OK; a body sent without a length counts too.
                                            if (ms.Length > 0)
                                            {
                                                byte[] imageData = ms.ToArray();

                                                ar.LargeBitmap = new BitmapImage();
                                                ar.LargeBitmap.BeginInit();
                                                ar.LargeBitmap.StreamSource = new System.IO.MemoryStream(imageData);
                                                ar.LargeBitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                                                ar.LargeBitmap.EndInit();
                                                ar.LargeBitmap.Freeze();

                                                // Chache image
                                                var encoder = Utils.Utils.GetEncoder(ar.largeImage);
                                                if (encoder != null)
                                                {
                                                    encoder.Frames.Add(BitmapFrame.Create(ar.LargeBitmap));
                                                    using (var fileStream = new System.IO.FileStream(ar.LargeImageCachePath, FileMode.Create))
                                                    {
                                                        encoder.Save(fileStream);
                                                    }
                                                    ar.LargeImageUrl = ar.largeImage;
                                                    ar.largeImage = ar.LargeImageCachePath;
                                                    ar.IsLargeImageCached = true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch (WebException)
                            {
                                Watchdog.Instance.IsConnected = false;
                                ar.LargeBitmap = null;
                            }
                            catch (Exception ex)
                            {
                                // Unlike the small-image branch, any other error here is logged
                                // with true as the second argument and also marks the connection
                                // as down.
                                LogWriter.Instance.WriteToLog(ex.Message, true);
                                LogWriter.Instance.WriteToLog(ex.StackTrace, true);
                                ar.LargeBitmap = null;
                                Watchdog.Instance.IsConnected = false;
                            }
                        }
                    }
                }

                lock (lockObj)
                {
                    // Only non-null matters, so a bitmap left from an earlier call also counts
                    // toward validation.
                    if (ar.LargeBitmap != null && ar.SmallBitmap != null)
                    {
                        ar.IsValidated = true;
                    }
                    else
                    {
                        ar.IsValidated = false;
                    }
                }
                return ar.IsValidated;
            }
            catch (WebException ex)
            {
                LogWriter.Instance.WriteToLog(ex.Message, false);
                LogWriter.Instance.WriteToLog(ex.StackTrace, false);
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex.Message, false);
                LogWriter.Instance.WriteToLog(ex.StackTrace, false);
            }
            // Reached only after a logged exception; in that case IsValidated keeps whatever value
            // it had before.
            return false;
        }

        #endregion

        #region Response Callback

        /// <summary>
        /// Callback
        /// </summary>
        void RespCallback(IAsyncResult asynchronousResult)
        {
            // Runs on a thread-pool thread when the response arrives, fails, or is aborted by the
            // timeout set in BeginGetFeed. EndGetResponse rethrows such failures as WebException.
            try
            {
                lock (lockFeedObj)
                {
                    if (asynchronousResult != null)
                    {
                        // Set result
                        HttpWebResponse res = ((HttpWebRequest)asynchronousResult.AsyncState).EndGetResponse(asynchronousResult) as HttpWebResponse;
                        var serializer = new XmlSerializer(typeof(screensaver));
                        // The body is read through the stream returned by CopyAndCloseStream,
                        // which is rewound further down so it can be read a second time.
                        using (System.IO.Stream s = Utils.Utils.CopyAndCloseStream(res.GetResponseStream()))
                        {
                            if (Globals.IsExtensiveLoggingEnabled)
                            {
                                // With extensive logging, the raw XML is saved as
                                // Feed_channel_yyyy-MM-dd_hhmmss.xml under the local application
                                // data log folder before parsing; hh is a 12-hour clock. If that
                                // folder does not exist, the write throws and the whole response
                                // goes to the general catch, with no event raised.
                                using (XmlReader xmlReader = XmlReader.Create(s))
                                {
                                    string fileFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\GalraRel\Screensaver\Log\";
                                    string day = DateTime.Now.ToString("yyyy-MM-dd");
                                    string time = DateTime.Now.ToString("hhmmss");
                                    if (xmlReader != null)
                                    {
                                        var doc = new XmlDocument();
                                        doc.Load(xmlReader);
                                        using (XmlWriter writer = XmlWriter.Create((fileFolder + "Feed_" + ChannelId + "_" + day + "_" + time + ".xml")))
                                        {
                                            doc.WriteTo(writer);
                                        }
                                    }
                                }
                            }

                            // Needed after the logging pass has consumed the stream, so
                            // deserialization starts from the first byte.
                            s.Position = 0;
                            using (XmlReader xmlReader2 = XmlReader.Create(s))
                            {
                                var feed = (screensaver)serializer.Deserialize(xmlReader2);

                                // A feed without a meta element throws here and is only logged, so
                                // no event is raised for it.
                                if (!string.IsNullOrEmpty(feed.meta.serverTimestamp))
                                {
                                    startTime = feed.meta.serverTimestamp;
                                }

                                // Handlers run on the callback's thread while lockFeedObj is held,
                                // so a slow handler delays the handling of the next response.
                                if (FeedResponseArrived != null)
                                {
                                    FeedResponseArrived(this, new FeedResponseArrivedEventArgs(feed));
                                }
                            }
                        }
                    }
                }
            }
            catch (WebException)
            {
                // Failures from EndGetResponse, including the abort after a timeout, mark the
                // connection as down. No event is raised and startTime stays as it was.
                Watchdog.Instance.IsConnected = false;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex.Message, false);
                LogWriter.Instance.WriteToLog(ex.StackTrace, false);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Only clears the channel id and the timestamp; event subscriptions stay in place.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Raises PropertyChanged for the given name when there is at least one subscriber.
        /// </summary>
        private void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Sends a HEAD request and returns true only for status 200. Error statuses throw from
        /// GetResponse and end in the catch, and a success status other than 200, such as 204, also
        /// gives false. Because of the cast, a non-HTTP address such as a file path throws and
        /// counts as a failure. Every false result, even one missing image on a working network,
        /// sets IsConnected to false.
        /// </summary>
        private bool CheckImageHeader(string url)
        {
            bool headerResult = false;
            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.Method = "HEAD";
                // Uses the connection timeout, not the response timeout that the downloads use.
                httpWebRequest.Timeout = Globals.WebRequestConnectionTimeout;
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    if (httpWebResponse.StatusCode == HttpStatusCode.OK)
                    {
                        headerResult = true;
                    }
                }
            }
            catch (Exception)
            {
                headerResult = false;
            }
            finally
            {
                if (!headerResult)
                {
                    Watchdog.Instance.IsConnected = false;
                }
            }
            return headerResult;
        }

        /// <summary>
        /// With disposing false, nothing is reset.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                startTime = "";
                ChannelId = "";
            }
        }

        #endregion

        #region Private Class

        /// <summary>
        /// Pairs a web request with the article it belongs to.
        /// </summary>
        private class AsyncRequestState
        {
            public WebRequest request;
            public article ar;
        }

        #endregion
    }
}
