/*
 * Defines event argument types that carry a feed response, a new-article count or a single article
 * to event handlers.
 */
using System;

namespace GalraRel.Screensaver.Model
{
    public class FeedResponseArrivedEventArgs : System.EventArgs
    {
        public FeedResponseArrivedEventArgs( screensaver feed )
        {
            Feed = feed;
        }

        /// <summary>
        /// The private setter fixes the value at construction, so handlers can read it but not
        /// replace it.
        /// </summary>
        public screensaver Feed { get; private set; }
    }

    public class NewArticleCountChangedEventArgs : System.EventArgs
    {
        public NewArticleCountChangedEventArgs( int count )
        {
            Count = count;
        }

        public int Count { get; private set; }
    }

    public class NewArticleEventArgs : System.EventArgs
    {
        public NewArticleEventArgs( article ar )
        {
            Article = ar;
        }

        public article Article { get; private set; }
    }
}
