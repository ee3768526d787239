using System;
using System.Collections.Generic;
using System.Linq;
using GalraRel.Screensaver.Model;
using GalraRel.Screensaver.Logging;



namespace GalraRel.Screensaver
{
    public class ChannelManager
    {
        private List<Channel> channels = new List<Channel>();
        private readonly object lockObj = new Object();

        public string LogObjectName { get; set; }


        public void Add(Channel ch)
        {
            ch.Cache.CanDeleteArticle += new CanDeleteArticleDelegate(OnCanDeleteArticle);
            channels.Add(ch);
        }

        public void Clear()
        {
            channels.Clear();
        }

        public void UpdateCache(ICache cache, List<article> NewQueue)
        {
            lock (lockObj)
            {
                // Add the new article from NewQueue
                //
                foreach (article a in NewQueue)
                {
                    // A story that arrives again is reset to age 0 and overwrites the entry with
                    // the same id.
                    a.IsCached = true;
                    a.age = 0;
                    cache[a.id] = a;
                }
                // Remove all old articles that need to be deleted
                //


                List<article> articlesToRemove = new List<article>();

                foreach (KeyValuePair<string, article> ar in cache)
                {
                    // Every cached article passes through here on each update, visible or not,
                    // because this call also ages it.
                    bool canDelete = OnCanDeleteArticle(cache, ar.Value);
                    if (ar.Value.age > Globals.ArticleMaximumAge
                        && !(ar.Value.IsCurrentlyVisible))
                    {
                        if (canDelete)
                        {
                           
                            // Removal waits until after the loop so the store is not changed while
                            // it is being enumerated.
                            articlesToRemove.Add(ar.Value);
                        }
                    }
                }
            
                LogWriter.Instance.WriteToLog(" ----- Articles that are too old and will be removed (" + articlesToRemove.Count + ") : -----", true);
                foreach (article ar in articlesToRemove)
                {
                    if (!String.IsNullOrEmpty(ar.SmallImageCachePath)
                        && System.IO.File.Exists(ar.SmallImageCachePath))
                        System.IO.File.Delete(ar.SmallImageCachePath);
                    if (!String.IsNullOrEmpty(ar.LargeImageCachePath)
                        && System.IO.File.Exists(ar.LargeImageCachePath))
                        System.IO.File.Delete(ar.LargeImageCachePath);

                    cache.Remove(ar.id);
                    // The headline is cut to at most 20 characters, so an 8-character headline is
                    // logged whole.
                    LogWriter.Instance.WriteToLog("id: " + ar.id + " head: " +
                        ar.headline.Substring(0, Math.Min(20, ar.headline.Length)), true);
                }
            }
            // Saving and notifying listeners happen after the lock is released.
            cache.Save();
            LogWriter.Instance.WriteToLog("Cache Replace() finished asynchronously",
                true);
            if ((cache as Cache).CacheUpdatedEventHandler != null)
                (cache as Cache).CacheUpdatedEventHandler(this, new EventArgs());

        }

        private bool OnCanDeleteArticle(object sender, article ar)
        {
            lock (lockObj)
            {
                bool canDelete = false;
                // Age rises once per call. A story stored in this update ends it at 1, so with a
                // maximum of 5 it first qualifies on its sixth update without arriving again.
                ar.age++; // increment .age, in Cache.Replace() it's what takes us to ArticleMaximumAge and then the article gets removed
                
                // Here steels the scope to allow article id's being repeated throghout sections (but we HAVE to be careful with this)
                // Looking into Cache.Replace the for enumerator 'foreach (KeyValuePair<string, article> ar in cache)' enumerates this
                // channel manager lifting up anoother level (if we find the same id in any other channel we prohibit removal of the article)
                if (ar.age > Globals.ArticleMaximumAge)
                {
                    // Senders that are not a Cache never get permission to delete.
                    if (sender is Cache)
                    {
                        canDelete = true;
                        foreach (Channel ch in channels)
                        {
                            // The asking store is skipped, so only the same id in another
                            // channel's store blocks removal.
                            if (!Object.ReferenceEquals(ch.Cache, sender))
                            {
                                article test = ch.Cache.Find(ar.id);
                                if (test != null)
                                {
                                    canDelete = false;
                                    LogWriter.Instance.WriteToLog("CacheOnCanDeleteArticle: article id duplicated in another channel, won't allow deleting: " + ar.id, true);
                                }
                            }
                        }
                    }
                }

                return canDelete;
            }
        }
    }
}
