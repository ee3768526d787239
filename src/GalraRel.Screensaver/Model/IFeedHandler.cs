using System;

namespace GalraRel.Screensaver.Model
{
    /// <summary>
    /// Fetches a channel's feed and validates its articles.
    /// </summary>
    public interface IFeedHandler
    {
        /// <summary>
        /// Raised with the whole feed once a response has been read.
        /// </summary>
        event EventHandler<FeedResponseArrivedEventArgs> FeedResponseArrived;

        /// <summary>
        /// Requests the feed asynchronously; the answer arrives through FeedResponseArrived.
        /// </summary>
        void BeginGetFeed();

        /// <summary>
        /// Loads or downloads both images of the article; true when both are there.
        /// </summary>
        bool Validate(article ar);
    }
}
