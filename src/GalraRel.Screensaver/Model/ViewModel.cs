using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows;
using System;

namespace GalraRel.Screensaver.Model
{
    /// <summary>
    /// Implementation of a view model
    /// </summary>
    public class ViewModel : IViewModel, IDisposable, INotifyPropertyChanged
    {
        // BGColors - defaults to SYTATOR red
        private Brush _BGColorDark;
        private Brush _BGColorLight;
        private Brush _CounterColorDark;
        private Brush _CounterColorLight;
        private Brush _FGColorDark;
        private Brush _ShareHoverColor;

        private IModel Model;
        private object lockObj = new object();

        /// <summary>
        /// Constructor
        /// </summary>
        public ViewModel(IModel model)
        {
            this.viewArticles = new List<article>();
            this.Model = model;
            this.Model.OnNewArticle += Model_OnNewArticle;
            this.Model.OnInitialise += Model_OnInitialise;
            this.Model.OnNewArticleCountChanged += new EventHandler<NewArticleCountChangedEventArgs>(Model_OnNewArticleCountChanged);

            // Determine colours
            if (this.Model.ChannelId.Equals("sport"))
            {
                // Both branches must assign all six brushes, because every getter clones its
                // backing field with no null check. Each brush is frozen so it can be read from
                // threads other than the one that created it.
                ShareHoverColor = new SolidColorBrush((Color)(ColorConverter.ConvertFromString("#FF0CAC0C")));
                ShareHoverColor.Freeze();

                BGColorDark = new SolidColorBrush((Color)(ColorConverter.ConvertFromString("#FF076707")));
                BGColorDark.Freeze();

                BGColorLight = new SolidColorBrush((Color)(ColorConverter.ConvertFromString("#FF0CAC0C")));
                BGColorLight.Freeze();

                FGColorDark = new SolidColorBrush((Color)(ColorConverter.ConvertFromString("#FF004DB3")));
                FGColorDark.Freeze();

                CounterColorDark = new SolidColorBrush((Color)(ColorConverter.ConvertFromString("#FFEF2020")));
                CounterColorDark.Freeze();

                CounterColorLight = new SolidColorBrush((Color)(ColorConverter.ConvertFromString("#FFF24848")));
                CounterColorLight.Freeze();
            }
            else
            {
                ShareHoverColor = new SolidColorBrush((Color)(ColorConverter.ConvertFromString("#FFE01C44")));
                ShareHoverColor.Freeze();

                BGColorDark = new SolidColorBrush((Color)(ColorConverter.ConvertFromString("#FF9C142F")));
                BGColorDark.Freeze();

                BGColorLight = new SolidColorBrush((Color)(ColorConverter.ConvertFromString("#FFE01C44")));
                BGColorLight.Freeze();

                FGColorDark = new SolidColorBrush((Color)(ColorConverter.ConvertFromString("#FF004DB3")));
                FGColorDark.Freeze();

                CounterColorDark = new SolidColorBrush((Color)(ColorConverter.ConvertFromString("#FFEF2020")));
                CounterColorDark.Freeze();

                CounterColorLight = new SolidColorBrush((Color)(ColorConverter.ConvertFromString("#FFF24848")));
                CounterColorLight.Freeze();
            }
        }

        /// <summary>
        /// IViewModel implementation
        /// </summary>
        #region "IViewModel"
        /// <summary>
        /// Clears the list of articles in the view
        /// </summary>
        public void Clear()
        {
            // This only empties the list. The removed articles keep IsCurrentlyVisible, are not
            // disposed, and the Model is not sent a new visible-id list.
            this.viewArticles.Clear();
        }

        /// <summary>
        /// Implementation of IDisposable
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region "INotifyPropertyChanged"
        /// <summary>
        /// Change property
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        /// <summary>
        /// A list of articles visible on the Ui
        /// </summary>
        public List<article> viewArticles { get; set; }

        /// <summary>
        /// A new article count changed has occurred. This event is fired on a new articles arrival
        /// and is sent onto the Ui.
        /// </summary>
        public event EventHandler<NewArticleCountChangedEventArgs> OnNewArticleCountChanged;

        /// <summary>
        /// A new article has arrived. This event will occur on a background thread, so care
        /// should be taken when dealing with the returned data.
        /// </summary>
        public event EventHandler<NewArticleEventArgs> OnNewArticle;

        /// <summary>
        /// Fires when the initial Ui has been populated, and is ready for display
        /// </summary>
        public event EventHandler ViewModelInitialised;
        
        /// <summary>
        /// Returns the url of the correct homepage for the regional screensaver
        /// </summary>
        public string PageUrl
        {
            get
            {
                // This throws KeyNotFoundException if the channel has no entry in
                // Globals.Homepages. It reads Model.ChannelId, while HomeUrl reads
                // Model.Settings.ChannelId.
                return Globals.Homepages[this.Model.ChannelId];
            }
        }

        /// <summary>
        /// Returns the url of the correct regional homepage 
        /// </summary>
        public string HomeUrl
        {
            get
            {
                // This throws KeyNotFoundException when the settings' channel id has no entry in
                // Globals.RegionalHomepages.
                return Globals.RegionalHomepages[this.Model.Settings.ChannelId];
            }
        }

        /// <summary>
        /// Returns the background color of the logo, based on
        /// its gif equivalent
        /// </summary>
        public SolidColorBrush LogoBackground
        {
            get
            {
                // A new frozen brush is built on every read, so bindings never share an instance.
                switch (this.Model.Settings.ChannelId)
                {
                    case "home": // UK
                        SolidColorBrush UkBrush = new SolidColorBrush((Color)(ColorConverter.ConvertFromString("#FF004DB3")));
                        UkBrush.Freeze();
                        return UkBrush;
                    case "ushome":
                        SolidColorBrush UsBrush = new SolidColorBrush((Color)(ColorConverter.ConvertFromString("#FF004DB3")));
                        UsBrush.Freeze();
                        return UsBrush;
                    case "auhome":
                        SolidColorBrush AuBrush = new SolidColorBrush((Color)(ColorConverter.ConvertFromString("#FF004DB3")));
                        AuBrush.Freeze();
                        return AuBrush;
                    default:
                        SolidColorBrush DefaultBrush = new SolidColorBrush((Color)(ColorConverter.ConvertFromString("#FF004DB3")));
                        DefaultBrush.Freeze();
                        return DefaultBrush;
                }
            }
        }

        /// <summary>
        /// Returns the url of the regional splash logo
        /// </summary>
        public string SplashLogoUrl
        {
            get
            {
                // Unknown channel ids fall back to the UK image, here and in LogoUrl.
                switch (this.Model.Settings.ChannelId)
                {
                    case "home": // UK
                        return "pack://application:,,,/Images/uklogo.png";
                    case "ushome":
                        return "pack://application:,,,/Images/uslogo.png";
                    case "auhome":
                        return "pack://application:,,,/Images/aulogo.png";
                    default:
                        return "pack://application:,,,/Images/uklogo.png";
                }
            }
        }

        /// <summary>
        /// Returns the url of the regional corner logo
        /// </summary>
        public string LogoUrl
        {
            get
            {
                switch (this.Model.Settings.ChannelId)
                {
                    case "home": // UK
                        return "pack://application:,,,/Images/corner_uklogo.png";
                    case "ushome":
                        return "pack://application:,,,/Images/corner_uslogo.png";
                    case "auhome":
                        return "pack://application:,,,/Images/corner_aulogo.png";
                    default:
                        return "pack://application:,,,/Images/corner_uklogo.png";
                }
            }
        }

        /// <summary>
        /// Returns the list of grid widths - methodology to allow for differences in
        /// SYTATOR and regional logo widths
        /// </summary>
        public List<string> TopGridWidths
        {
            get
            {
                // Star widths share the row proportionally and each set totals 100, e.g. 31 + 37 +
                // 32. The middle column keeps 37 parts while the outer columns trade width.
                switch (this.Model.Settings.ChannelId)
                {
                    case "home":
                        return new List<string>() { "31*", "37*", "32*" };
                    case "auhome":
                        return new List<string>() { "40*", "37*", "23*" };
                    default:
                        return new List<string>() { "33*", "37*", "30*" };
                }
            }
        }

        /// <summary>
        /// Exposes the Model's Channel Id
        /// </summary>
        public String ChannelId
        {
            get
            {
                return this.Model.ChannelId;
            }
        }

        /// <summary>
        /// Returns the current ShareHover colour (thread safe)
        /// </summary>
        public Brush ShareHoverColor
        {
            get
            {
                // This returns a frozen copy rather than the stored brush, so each caller gets an
                // instance usable on any thread that cannot alter the stored one.
                Brush ShareHover = _ShareHoverColor.Clone();
                ShareHover.Freeze();
                return ShareHover;
            }

            set
            {
                _ShareHoverColor = value;
                OnPropertyChanged("ShareHoverColor");
            }
        }

        /// <summary>
        /// Returns the light background colour (thread safe)
        /// </summary>
        public Brush BGColorLight
        {
            get
            {
                Brush BackgroundLight = _BGColorLight.Clone();
                BackgroundLight.Freeze();
                return BackgroundLight;
            }

            set
            {
                _BGColorLight = value;
                OnPropertyChanged("BGColorLight");
            }
        }

        /// <summary>
        /// Returns the dark background colour (thread safe)
        /// </summary>
        public Brush BGColorDark
        {
            get
            {
                Brush BackgroundDark = _BGColorDark.Clone();
                BackgroundDark.Freeze();
                return BackgroundDark;
            }

            set
            {
                _BGColorDark = value;
                OnPropertyChanged("BGColorDark");
            }
        }

        /// <summary>
        /// Returns the dark foreground colour (thread safe)
        /// </summary>
        public Brush FGColorDark
        {
            get
            {
                Brush ForegroundDark = _FGColorDark.Clone();
                ForegroundDark.Freeze();
                return ForegroundDark;
            }

            set
            {
                _FGColorDark = value;
                OnPropertyChanged("FGColorDark");
            }
        }

        /// <summary>
        /// Returns the light background counter colour (thread safe)
        /// </summary>
        public Brush CounterColorLight
        {
            get
            {
                Brush CounterLight = _CounterColorLight.Clone();
                CounterLight.Freeze();
                return CounterLight;
            }

            set
            {
                _CounterColorLight = value;
                OnPropertyChanged("CounterColorLight");
            }
        }

        /// <summary>
        /// Returns the dark background counter colour (thread safe)
        /// </summary>
        public Brush CounterColorDark
        {
            get
            {
                Brush CounterDark = _CounterColorDark.Clone();
                CounterDark.Freeze();
                return CounterDark;
            }

            set
            {
                _CounterColorDark = value;
                OnPropertyChanged("CounterColorDark");
            }
        }

        /// <summary>
        /// The number of articles held on the UI for display
        /// </summary>
        public int ViewArticleCount
        {
            // This must be at least 1 before the first article arrives. With 0, AddNewViewArticle
            // takes the full-list branch and writes to index -1.
            get;
            set;
        }

        #region Events

        /// <summary>
        /// Sends a notification to the UI of a new article count change
        /// </summary>
        /// <param name="count">The number of new articles</param>
        private void SendNewArticleCountChanged(int count)
        {
            // No dispatching happens here, so the event is raised on whichever thread the Model
            // used and the UI handler must marshal to its own thread.
            if (this.OnNewArticleCountChanged != null)
            {
                OnNewArticleCountChanged(this, new NewArticleCountChangedEventArgs(count));
            }
        }

        /// <summary>
        /// New article count has been changed in the model. Send a notification that the Ui handles
        /// onto the dispatcher thread.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Model_OnNewArticleCountChanged(object sender, NewArticleCountChangedEventArgs e)
        {
            SendNewArticleCountChanged(e.Count);
        }

        /// <summary>
        /// Model has been initialised. Clear out the UI.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Model_OnInitialise(object sender, EventArgs e)
        {
            viewArticles.Clear();
        }

        /// <summary>
        /// A new article has arrived. Add it to the list and send a notification that the Ui handles
        /// onto the dispatcher thread.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Model_OnNewArticle(object sender, NewArticleEventArgs e)
        {
            // The article is added before listeners hear of it, so handlers already see it in
            // viewArticles.
            AddNewViewArticle(e.Article);
            if (OnNewArticle != null)
            {
                OnNewArticle(this, new NewArticleEventArgs(e.Article));
            }
            // This is true on every arrival once the list is full, not only the first, so
            // ViewModelInitialised handlers must tolerate repeated calls.
            if (viewArticles.Count >= ViewArticleCount)
            {
                if (ViewModelInitialised != null)
                {
                    // Sender and args are both null, so handlers must not rely on them.
                    ViewModelInitialised(null, null);
                }
            }
        }
        #endregion

        /// <summary>
        /// Keeps viewArticles as a rolling window of at most ViewArticleCount articles, oldest
        /// first, and reports the visible ids to the Model after each change.
        /// </summary>
        private void AddNewViewArticle(article ar)
        {
            if (viewArticles.Count < ViewArticleCount)
            {
                ar.IsCurrentlyVisible = true;
                viewArticles.Add(ar);
            }
            else
            {
                // When the list is full, every item shifts one place left, the oldest at index 0
                // drops out and the new article goes last. With a count of 3 and [A, B, C], adding
                // D gives [B, C, D], and A is marked invisible and disposed.
                ar.IsCurrentlyVisible = true;
                article oldest = viewArticles[0];
                for (int i = 1; i < viewArticles.Count; i++)
                {
                    viewArticles[i - 1] = viewArticles[i];
                }
                // Writing at ViewArticleCount - 1 assumes the list already holds exactly
                // ViewArticleCount items.
                viewArticles[ViewArticleCount - 1] = ar;
                oldest.IsCurrentlyVisible = false;
                oldest.Dispose();
            }

            // Ids are sent in display order, oldest first, after every arrival, so the Model
            // always gets the full visible set rather than a change.
            List<string> articleIds = new List<string>();
            foreach (article articleItem in viewArticles)
            {
                articleIds.Add(articleItem.id);
            }
            this.Model.UpdateVisibleArticles(articleIds);

            // If the video demo setting is true, one video is shown along with the normal
            // articles. If the feed does not return video content, add one
            // for the demo.
            if (Globals.IsVideoDemo)
            {
                // The search covers the whole visible list, the new article included, and only
                // when none has a video is the newest one given the demo clip. The stored article
                // is changed, so it keeps the clip while it stays visible.
                if (viewArticles.Find(a => !String.IsNullOrEmpty(a.video)) == null)
                {
                    ar.video = "http://media.example/big_buck_bunny.mp4";
                }
            }
        }

        private void OnPropertyChanged(string name)
        {
            // Copying the delegate first means a handler removed on another thread between the
            // null check and the call cannot cause a NullReferenceException.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Model.OnNewArticle -= Model_OnNewArticle;
                this.Model.OnInitialise -= Model_OnInitialise;
                this.Model.OnNewArticleCountChanged -= Model_OnNewArticleCountChanged;
                this.Model = null;
                viewArticles.Clear();
            }
        }
    }

    /// <summary>
    /// This is a single shared connectivity monitor. While disconnected it polls Globals.LogoUrl
    /// every Globals.WatchdogInterval, and once a check succeeds it raises Connected and stops
    /// polling.
    /// </summary>
    public class Watchdog
    {
        private static bool _isConnected;

        private Watchdog() { }
        private static Watchdog instance;

        private System.Timers.Timer watchdogTimer;
        private bool FirstRun = true;

        private readonly object lockObj = new object();
        private EventHandler connectedHandler;
        private EventHandler disconnectedHandler;

        public bool IsConnected
        {
            get
            {
                return _isConnected;
            }
            set
            {
                // Only a change of state does anything, so assigning the current value raises
                // nothing. Going offline raises Disconnected first and then starts polling, and
                // coming online stops polling before raising Connected.
                if (_isConnected && !value)
                {
                    _isConnected = value;

                    if (disconnectedHandler != null)
                    {
                        disconnectedHandler(this, new EventArgs());
                    }

                    Start();
                }
                else if (!_isConnected && value)
                {
                    Stop();

                    _isConnected = value;

                    if (connectedHandler != null)
                    {
                        connectedHandler(this, new EventArgs());
                    }
                }
            }
        }

        public static Watchdog Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Watchdog();
                }

                return instance;
            }
        }

        public event EventHandler Connected
        {
            add
            {
                EventHandler origHandler;
                EventHandler newHandler;

                // This subscribes without a lock. If another thread swaps the delegate between the
                // read and CompareExchange, the exchange fails and the loop retries with the new
                // value, so no subscription is lost.
                do
                {
                    origHandler = connectedHandler;
                    newHandler = (EventHandler)Delegate.Combine(origHandler, value);
                } while (origHandler != System.Threading.Interlocked.CompareExchange(ref connectedHandler, newHandler, origHandler));
            }

            remove
            {
                EventHandler origHandler;
                EventHandler newHandler;

                do
                {
                    origHandler = connectedHandler;
                    newHandler = (EventHandler)Delegate.Remove(origHandler, value);
                } while (origHandler != System.Threading.Interlocked.CompareExchange(ref connectedHandler, newHandler, origHandler));
            }
        }

        public event EventHandler Disconnected
        {
            add
            {
                EventHandler origHandler;
                EventHandler newHandler;

                do
                {
                    origHandler = disconnectedHandler;
                    newHandler = (EventHandler)Delegate.Combine(origHandler, value);
                } while (origHandler != System.Threading.Interlocked.CompareExchange(ref disconnectedHandler, newHandler, origHandler));
            }

            remove
            {
                EventHandler origHandler;
                EventHandler newHandler;

                do
                {
                    origHandler = disconnectedHandler;
                    newHandler = (EventHandler)Delegate.Remove(origHandler, value);
                } while (origHandler != System.Threading.Interlocked.CompareExchange(ref disconnectedHandler, newHandler, origHandler));
            }
        }

        /// <summary>
        /// Checks network immediately to ensure that the link is available.
        /// 
        /// Watchdog handlers do not fire if CheckConnection is called immediately following
        /// Watchdog construction.
        /// </summary>
        public bool IsNetworkAvailable()
        {
            // This runs a blocking HEAD request on the caller's thread for up to
            // Globals.WatchdogTimeout. It neither changes IsConnected nor starts polling.
            return CheckConnection(Globals.LogoUrl);
        }

        /// <summary>
        /// checks the connection
        /// </summary>
        public void BeginCheckConnectionOnce()
        {
            // The check runs synchronously on the caller's thread, and it raises events and starts
            // polling just as a timer tick would.
            watchdogTimer_Elapsed(null, null);
        }

        private bool CheckConnection(string URL)
        {
            try
            {
                // The lock serialises checks so a timer tick and a direct call never have requests
                // in flight at the same time.
                lock (lockObj)
                {
                    System.Net.HttpWebRequest request = System.Net.WebRequest.Create(URL) as System.Net.HttpWebRequest;

                    // User agent MUST be specified - we do not use any identifiable infomation,
                    // such as product version or host details.
                    request.UserAgent = "GalraRel Screensaver";
                    // HEAD fetches headers only, which is enough to show the server answers.
                    request.Method = "HEAD";
                    // HttpWebRequest.Timeout is in milliseconds.
                    request.Timeout = Globals.WatchdogTimeout;
                    request.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
                    using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse())
                    {
                        // Only 200 counts as connected. GetResponse throws for error statuses and
                        // timeouts, and the catch turns those into false.
                        if (response.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // If there is any error connecting, assumed that
                // connection is not available
                return false;
            }
        }

        public void Start()
        {
            Logging.LogWriter.Instance.WriteToLog("WATCHDOG: Starting.", true);
            if (this.watchdogTimer == null)
            {
                this.watchdogTimer = new System.Timers.Timer(Globals.WatchdogInterval);
                // The timer fires once per start and is re-armed in the handler's finally block
                // only while disconnected.
                this.watchdogTimer.AutoReset = false;
                this.watchdogTimer.Elapsed += new System.Timers.ElapsedEventHandler(watchdogTimer_Elapsed);
            }

            if (!watchdogTimer.Enabled)
            {
                // The first check runs synchronously before the timer is armed. If it reports a
                // loss it calls Start again, and that nested call checks once more but cannot
                // recurse further because _isConnected and FirstRun are both false by then.
                watchdogTimer_Elapsed(this, null); // Run once, immediately.
                watchdogTimer.Start();
            }
        }

        public void Stop()
        {
            Logging.LogWriter.Instance.WriteToLog("WATCHDOG: Stopping.", true);
            if (this.watchdogTimer != null)
                this.watchdogTimer.Stop();
        }

        private void watchdogTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                if (CheckConnection(Globals.LogoUrl))
                {
                    // FirstRun lets the very first failed check raise Disconnected even though
                    // _isConnected starts false. A first success raises Connected for the same
                    // reason.
                    FirstRun = false;
                    if (_isConnected == false)
                    {
                        _isConnected = true;

                        if (connectedHandler != null)
                        {
                            connectedHandler(this, new EventArgs());
                        }

                        Stop(); // Connection restored, cease watchdog.
                    }
                }
                else
                {
                    // After the first check, Disconnected is raised only on a change from
                    // connected.
                    if (_isConnected == true || FirstRun == true)
                    {
                        _isConnected = false;
                        FirstRun = false;

                        if (disconnectedHandler != null)
                        {
                            disconnectedHandler(this, new EventArgs());
                        }
                        this.Start();
                    }
                }
            }
            catch (Exception)
            {
                // CheckConnection catches its own errors, so exceptions here come from event
                // handlers. One thrown by a Connected handler arrives with _isConnected already
                // true and is handled as a disconnect.
                if (_isConnected == true || FirstRun == true)
                {
                    _isConnected = false;
                    FirstRun = false;

                    if (disconnectedHandler != null)
                    {
                        disconnectedHandler(this, new EventArgs());
                    }
                    this.Start();
                }
            }
            finally
            {
                // This re-arms the timer while offline. Once connected it stays stopped until the
                // next Start.
                if (!_isConnected)
                {
                    watchdogTimer.Enabled = true;
                }
            }
        }
    }
}
