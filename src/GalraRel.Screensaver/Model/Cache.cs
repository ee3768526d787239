using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using GalraRel.Screensaver.Configuration;
using GalraRel.Screensaver.Logging;

namespace GalraRel.Screensaver.Model
{
    /// <summary>
    /// The article store of one channel, keyed by article id. Save() keeps the articles in a file
    /// of the channel's own in ScreensaverSettings.CacheFolder, and Load() reads them back, so the
    /// screensaver can start without a network. The store is locked on every use, since the cache
    /// update task and the heartbeat's background save reach it from different threads.
    /// </summary>
    public class Cache : ICache
    {
        #region Private Fields

        private readonly Dictionary<string, article> articles = new Dictionary<string, article>();
        private readonly object lockObj = new object();
        private readonly string channelName;

        #endregion

        #region C'tor

        /// <summary>
        /// Creates the cache folder and its Large\ and Small\ image folders, which the feed handler
        /// writes into and the app's disk cleanup lists.
        /// </summary>
        public Cache(string channelName)
        {
            this.channelName = channelName;
            try
            {
                Directory.CreateDirectory(ScreensaverSettings.CacheFolder + @"Large\");
                Directory.CreateDirectory(ScreensaverSettings.CacheFolder + @"Small\");
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex.Message, false);
                LogWriter.Instance.WriteToLog(ex.StackTrace, false);
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised by the channel manager after each update of this cache.
        /// </summary>
        public EventHandler CacheUpdatedEventHandler;

        /// <summary>
        /// Asks whether an article that has grown too old may be removed.
        /// </summary>
        public event CanDeleteArticleDelegate CanDeleteArticle;

        #endregion

        #region ICache

        /// <summary>
        /// The channel's own cache file.
        /// </summary>
        private string CacheFile
        {
            get { return ScreensaverSettings.CacheFolder + "Cache_" + channelName + ".xml"; }
        }

        /// <summary>
        /// The article with this id; null when there is none. Setting replaces any article with
        /// the same id.
        /// </summary>
        public article this[string id]
        {
            get { return Find(id); }
            set
            {
                lock (lockObj)
                {
                    articles[id] = value;
                }
            }
        }

        public int Size
        {
            get
            {
                lock (lockObj)
                {
                    return articles.Count;
                }
            }
        }

        public void Remove(string id)
        {
            lock (lockObj)
            {
                articles.Remove(id);
            }
        }

        public article Find(string id)
        {
            lock (lockObj)
            {
                article ar;
                return articles.TryGetValue(id, out ar) ? ar : null;
            }
        }

        public List<article> GetCurrentContent()
        {
            lock (lockObj)
            {
                return articles.Values.ToList();
            }
        }

        /// <summary>
        /// Writes all articles to the cache file, replacing it. Failures are logged.
        /// </summary>
        public void Save()
        {
            lock (lockObj)
            {
                try
                {
                    var serializer = new XmlSerializer(typeof(List<article>));
                    using (var fs = new FileStream(CacheFile, FileMode.Create))
                    {
                        serializer.Serialize(fs, articles.Values.ToList());
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(ex.Message, false);
                    LogWriter.Instance.WriteToLog(ex.StackTrace, false);
                }
            }
        }

        /// <summary>
        /// Reads the articles of a cache file (an empty name reads this channel's own file) into
        /// the store, marked as cached and loaded from cache, and returns them. With no file, or
        /// one that cannot be read, the list is empty.
        /// </summary>
        public List<article> Load(string fileName)
        {
            string path = string.IsNullOrEmpty(fileName) ? CacheFile : fileName;
            var loaded = new List<article>();
            lock (lockObj)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        var serializer = new XmlSerializer(typeof(List<article>));
                        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                        {
                            loaded = (List<article>)serializer.Deserialize(fs);
                        }
                        foreach (article a in loaded)
                        {
                            a.IsCached = true;
                            a.IsLoadedFromCache = true;
                            articles[a.id] = a;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(ex.Message, false);
                    LogWriter.Instance.WriteToLog(ex.StackTrace, false);
                }
            }
            return loaded;
        }

        #endregion

        #region IEnumerable

        /// <summary>
        /// Enumerates a copy, so the store may change while the caller walks it.
        /// </summary>
        public IEnumerator<KeyValuePair<string, article>> GetEnumerator()
        {
            lock (lockObj)
            {
                return articles.ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            lock (lockObj)
            {
                articles.Clear();
            }
            CacheUpdatedEventHandler = null;
            CanDeleteArticle = null;
        }

        #endregion
    }
}
