using System;
using GalraRel.Screensaver.Model;
using GalraRel.Screensaver.Configuration;
using GalraRel.Screensaver.View;

namespace GalraRel.Screensaver
{
    /// <summary>
    /// Represents a single screensaver channel, e.g. US, UK etc...
    /// </summary>
    public class Channel : IDisposable
    {
        /// <summary>
        /// Private default constructor
        /// Forces users to use static factory method to create Channel
        /// </summary>
        private Channel() { }

        /// <summary>
        /// Name of channel
        /// </summary>
        public String Name { get; set; }

        /// <summary>
        /// Associated feed handler
        /// </summary>
        public IFeedHandler FeedHandler { get; set; }

        /// <summary>
        /// Associated cache
        /// </summary>
        public ICache Cache { get; set; }

        /// <summary>
        /// Associated model
        /// </summary>
        public IModel Model { get; set; }

        /// <summary>
        /// Associated view model
        /// </summary>
        public IViewModel ViewModel { get; set; }

        /// <summary>
        /// Associated window
        /// </summary>
        public System.Windows.Window Window { get; set; }

        /// <summary>
        /// Disposes the channel
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Factory method to instantiate a new Channel
        /// </summary>
        /// <param name="settings">Settings object</param>
        /// <param name="name">Channel name</param>
        /// <param name="IsPortrait">Whether the portrait window is used</param>
        /// <returns></returns>
        public static Channel Create(IScreensaverSettings settings, String name, Boolean IsPortrait)
        {
            // Each part is built after what it depends on. The Model needs the cache and feed
            // handler, and the ViewModel subscribes to the Model in its own constructor.
            Channel channel = new Channel();

            channel.Name = name;
            channel.FeedHandler = new FeedHandler(channel.Name);
            channel.Cache = new Cache(channel.Name);
            channel.Model = new Model.Model(settings, channel.Name, channel.Cache, channel.FeedHandler);
            channel.ViewModel = new ViewModel(channel.Model);
            // This lets the Model learn when the view holds a full set of articles. The handler
            // can also run on every later arrival.
            channel.ViewModel.ViewModelInitialised += channel.Model.OnViewModelInitialised;

            if (IsPortrait)
            {
                channel.Window = new ScreensaverWindowPortrait(channel.ViewModel, false);
                // Model and ViewModel get the same count for the chosen layout. The counts are
                // assigned after the window is built, so the window must not rely on them during
                // its construction.
                channel.Model.ViewArticleCount = Globals.ViewArticleCountPortrait;
                channel.ViewModel.ViewArticleCount = Globals.ViewArticleCountPortrait;
            }
            else
            {
                channel.Window = new ScreensaverWindowLandscape(channel.ViewModel, false);
                channel.Model.ViewArticleCount = Globals.ViewArticleCountLandscape;
                channel.ViewModel.ViewArticleCount = Globals.ViewArticleCountLandscape;
            }

            return channel;
        }

        /// <summary>
        /// Stops the channel
        /// </summary>
        private void Stop()
        {
            // The window is closed before the Model and ViewModel it shows are disposed.
            // FeedHandler is only released, not disposed.
            this.Window.Close();
            this.Window = null;
            this.Model.Dispose();
            this.Model = null;
            this.ViewModel.Dispose();
            this.ViewModel = null;
            this.Cache.Dispose();
            this.Cache = null;
            this.FeedHandler = null;
        }

        /// <summary>
        /// Releases resources
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                this.Stop();
            }
        }
    }
}
