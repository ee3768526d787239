using System;
using System.Collections.Generic;
using GalraRel.Screensaver.Configuration;

namespace GalraRel.Screensaver.Model
{
    /// <summary>
    /// The model of one channel: it owns the article queues and hands articles to its view model.
    /// </summary>
    public interface IModel : IDisposable
    {
        IScreensaverSettings Settings { get; set; }

        string ChannelId { get; set; }

        /// <summary>
        /// Number of articles the channel's window shows at once.
        /// </summary>
        int ViewArticleCount { get; set; }

        event EventHandler<EventArgs> OnStarting;

        event EventHandler<EventArgs> OnInitialised;

        event EventHandler<EventArgs> OnInitialise;

        event EventHandler<NewArticleEventArgs> OnNewArticle;

        event EventHandler<NewArticleCountChangedEventArgs> OnNewArticleCountChanged;

        void Start();

        /// <summary>
        /// Tells the model which article ids are on screen now.
        /// </summary>
        void UpdateVisibleArticles(List<string> visibleIds);

        void OnViewModelInitialised(object sender, EventArgs args);
    }
}
