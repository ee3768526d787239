/*
 * Keeps a screensaver's article rotation in two lists: a current queue that feeds the view and a
 * new queue that receives cached or downloaded articles, with an index pair deciding which list
 * plays which role. The first watchdog connection or disconnection runs start-up: it loads the
 * cache, requests a feed and pushes a first batch of articles to the view model through background
 * picking tasks. Initialisation completes once ViewArticleCount articles have been sent, which
 * starts the polling timer. After that, each heartbeat tick picks one more article and schedules a
 * cache save, and each arriving feed replaces the new queue and is swapped in as current when it
 * holds unseen ids.
 */
using GalraRel.Screensaver.Configuration;
using GalraRel.Screensaver.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Collections;
using System.Timers;
using System.Windows;

namespace GalraRel.Screensaver.Model
{
    /// <summary>
    /// Raises article and count events for the view model, and raises PropertyChanged only with the
    /// name "windowPos". Dispose detaches every subscription made in the constructor before tearing
    /// down the timer and queues.
    /// </summary>
    public class Model : IModel, INotifyPropertyChanged, IDisposable
    {
        #region Private Definitions

        /// <summary>
        /// After construction this always holds two lists. Slot 0 starts as current and slot 1 as
        /// new, and SwapQueues only exchanges the indices, never the lists. Dispose clears it,
        /// after which both queue properties throw on access.
        /// </summary>
        private readonly List<List<article>> _queues = new List<List<article>> { };
        /// <summary>
        /// Starts at 1 so that it differs from CurrentQueueIndex, whose default is 0.
        /// </summary>
        private int NewQueueIndex = 1;
        /// <summary>
        /// 300 seconds gives a timer interval of 300000 ms; SetOptions replaces it only with a
        /// positive value.
        /// </summary>
        private int pollIntervalSeconds = 300; //default value unless overridden in downloaded options

        /// <summary>
        /// Lets InitialiseOffline copy cached articles into the current queue once, and only when
        /// no network is available; TryInitialise and Stop also clear it.
        /// </summary>
        private bool FirstRun = true;
        /// <summary>
        /// OnConnected clears this flag and FirstDisconnected together, so a disconnect after the
        /// first connection does not repeat start-up.
        /// </summary>
        private bool FirstConnected = true; // Forces 1st time behaviour when feed is arrived
        private bool FirstDisconnected = true; // Forces 1st time behaviour when feed is arrived
        private object LockObject = new object();
        /// <summary>
        /// The first feed is never counted as new, so it cannot trigger a swap or a count change;
        /// later feeds count ids absent from both queues.
        /// </summary>
        private Boolean IsFirstFeed = true; // set to false on first call to _feedHandler_FeedResponseArrived
        /// <summary>
        /// Guards additions to the tasks list from the heartbeat handler and the feed handler.
        /// </summary>
        private readonly Object lockObj = new object();
        /// <summary>
        /// Guards reads and writes of the two queue indices, both in the queue properties and in
        /// SwapQueues.
        /// </summary>
        private readonly Object queueIndexLockObj = new object();
        /// <summary>
        /// Serialises the article-picking tasks so only one of them moves NextArticlePosition at a
        /// time.
        /// </summary>
        private readonly object getNextArticleLockObj = new object();

        private ICache _cache;
        private IFeedHandler _feedHandler;
        /// <summary>
        /// Defaults to 0, so slot 0 is the current queue until the first swap.
        /// </summary>
        private int CurrentQueueIndex;
        /// <summary>
        /// Cursor into the current queue for the next pick. It wraps to 0 at the end and is reset
        /// by InitialiseNewViewModelQueue, SwapQueues and the feed handler.
        /// </summary>
        private int NextArticlePosition;
        /// <summary>
        /// Created in the constructor but started only when initialisation completes; Stop detaches
        /// its Elapsed handler.
        /// </summary>
        public System.Timers.Timer pollingTimer;
        /// <summary>
        /// Set only by OnViewModelInitialised. While it stays false, every arriving feed reruns
        /// InitialiseNewViewModelQueue.
        /// </summary>
        private bool IsViewModelInitialised;
        /// <summary>
        /// Re-entry guards for the polling and heartbeat handlers; each is reset in a finally
        /// block.
        /// </summary>
        private bool IsPollingTimerRunning;
        private bool IsHeartbeatTimerRunning;
        /// <summary>
        /// Number of articles passed to NewArticleReady handling, capped at ViewArticleCount;
        /// reaching that cap completes initialisation.
        /// </summary>
        private int ViewModelArticleCount;
        /// <summary>
        /// Turned true on the transition that raises OnInitialised, and checked first in every
        /// place that raises it.
        /// </summary>
        private bool IsInitialised;
        
        /// <summary>
        /// Background tasks that Dispose waits on. Completed entries are pruned each time a feed
        /// arrives.
        /// </summary>
        private readonly List<Task> tasks = new List<Task>();
        /// <summary>
        /// Holds the same five keys that SetOptions writes into the homepage dictionaries.
        /// </summary>
        public List<string> ChannelIds = new List<string> { "home", "ushome", "auhome", "sport", "tvshowbiz" };
        
        #endregion

        #region Private Methods

        /// <summary>
        /// Get current Queue.  Main (view bound) Queue
        /// </summary>
        public List<article> CurrentQueue
        {
            // The lock covers only the index read. Callers that lock the returned list lock that
            // list object itself, which can stop being current after a swap.
            get
            {
                lock (queueIndexLockObj)
                {
                    return _queues[CurrentQueueIndex];
                }
            }
            // Replaces the list held in the current slot, leaving the index unchanged.
            set
            {
                lock (queueIndexLockObj)
                {
                    _queues[CurrentQueueIndex] = value;
                }
            }
        }

        /// <summary>
        /// Get the NEW Queue.  Used for housekeeping.
        /// </summary>
        public List<article> NewQueue
        {
            // Returns whichever list is not current; feeds and cache loads are written here.
            get
            {
                lock (queueIndexLockObj)
                {
                    return _queues[NewQueueIndex];
                }
            }
            // The feed handler and InitialiseOffline replace the whole list here rather than
            // filling it.
            set
            {
                lock (queueIndexLockObj)
                {
                    _queues[NewQueueIndex] = value;
                }
            }

        }

        /// <summary>
        /// Set from outside. It is the article count that completes initialisation, the threshold
        /// in TryInitialise and the bound of the start-up loop in InitialiseNewViewModelQueue.
        /// </summary>
        public int ViewArticleCount { get; set; }

        /// <summary>
        /// Event fired when by the model to trigger sending of a new article to all subscribers
        /// </summary>
        public event EventHandler<NewArticleEventArgs> OnNewArticle;

        /// <summary>
        /// Event fired when by the model to trigger sending of the new number of new articles
        /// </summary>
        public event EventHandler<NewArticleCountChangedEventArgs> OnNewArticleCountChanged;

        /// <summary>
        /// Event fired when by the model to trigger sending of resetting the view modelwhen a new feed is arrived
        /// </summary>
        public event EventHandler<EventArgs> OnInitialise;

        /// <summary>
        /// Event fired on each heartbeat to signal a change of the window position
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Event fired when the screensaver model is starting.
        /// </summary>
        public event EventHandler<EventArgs> OnStarting;

        /// <summary>
        /// Event fired when the screensaver model is initialised
        /// </summary>
        public event EventHandler<EventArgs> OnInitialised;

        /// <summary>
        /// Event that signals that a new article is ready to be sent the view.  Will send the article to the model and view. 
        /// </summary>
        private event EventHandler<NewArticleEventArgs> NewArticleReady;
        #endregion

        #region Public Methods

        /// <summary>
        /// Public entry of the dispose pattern; all teardown happens in Dispose(bool).
        /// </summary>
        public void Dispose()
        {
            LogWriter.Instance.WriteToLog("DEBUG: Dispose", true);
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path does work. Order matters: handlers first, then timer, then
        /// waiting on tracked tasks, and only then disposing the articles those tasks may still
        /// use.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Handlers are detached before the timer and tasks are torn down, so no tick,
                // reconnect or feed starts new work mid-dispose. Stop detaches the tick handler
                // again, and removing an absent handler has no effect.
                Heartbeat.Instance.Tick -= OnHeartbeatTick;

                Watchdog.Instance.Connected -= OnConnected;
                Watchdog.Instance.Disconnected -= OnDisconnected;
                _feedHandler.FeedResponseArrived -= _feedHandler_FeedResponseArrived;
                Stop();

                // Runs after Stop has stopped the timer and detached its handler; the field is
                // nulled afterwards.
                pollingTimer.Dispose();
                pollingTimer = null;

                // Waits for the OnStarting, cache-save and cache-update tasks. The article-picking
                // tasks are not added to this list, so they are not awaited.
                Task.WaitAll(tasks.ToArray());

                // Disposes articles in both queues, skipping null entries, before the lists are
                // emptied.
                foreach (article a in CurrentQueue)
                {
                    if (a != null) { a.Dispose(); }
                }
                foreach (article a in NewQueue)
                {
                    if (a != null) { a.Dispose(); }
                }
                CurrentQueue.Clear();
                NewQueue.Clear();
                // After this the queue properties throw ArgumentOutOfRangeException, so nothing
                // may read them once Dispose has run.
                _queues.Clear();

                // Drops the references; pollingTimer_Elapsed checks the feed handler for null and
                // returns.
                _cache = null;
                _feedHandler = null;
            }
        }

        /// <summary>
        /// Public constructor.
        /// </summary>
        /// <param name="settings">Current model settings</param>
        public Model(IScreensaverSettings settings, string channelId, ICache cache, IFeedHandler feedHandler)
        {
            LogWriter.Instance.WriteToLog("DEBUG: Model constructor", true);
            Settings = settings;
            // The heartbeat interval comes from settings, while polling uses its own interval.
            Heartbeat.Instance.RefreshInSeconds = settings.RefreshTimer;

            // 300 seconds times 1000 gives 300000 ms; the timer is not started here.
            pollingTimer = new System.Timers.Timer(pollIntervalSeconds * 1000);

            NewArticleCount = 0;
            // Two empty lists fill slots 0 and 1 so both queue properties work from the start.
            _queues.Add(new List<article>());
            _queues.Add(new List<article>());

            ChannelId = channelId;

            _feedHandler = feedHandler;
            // Subscribed before any feed is requested, so the first response cannot be missed.
            _feedHandler.FeedResponseArrived += _feedHandler_FeedResponseArrived;
            _cache = cache;

            pollingTimer.Elapsed += pollingTimer_Elapsed;
            OnStarting += ScreensaverModelOnStarting;
            OnInitialised += ScreensaverModel_Initialised;
            NewArticleReady += ScreensaverModel_NewArticleReady;
            // Subscribed here, so heartbeat ticks reach the model even without Start.
            Heartbeat.Instance.Tick += OnHeartbeatTick;

            Watchdog.Instance.Connected += OnConnected;
            Watchdog.Instance.Disconnected += OnDisconnected;
        }

        /// <summary>
        /// Called by the view model when it is ready. This stops the feed handler and TryInitialise
        /// from restarting the first batch.
        /// </summary>
        public void OnViewModelInitialised(object sender, EventArgs args)
        {
            IsViewModelInitialised = true;
        }

        /// <summary>
        /// The first connection runs start-up, while later reconnections only poll immediately for
        /// a feed.
        /// </summary>
        private void OnConnected(object sender, EventArgs e)
        {
            LogWriter.Instance.WriteToLog("DEBUG: OnConnected", true);
            LogWriter.Instance.WriteToLog("Connected", false);
            if (FirstConnected)
            {
                // Clearing both flags keeps a later disconnect from running start-up a second
                // time.
                FirstDisconnected = FirstConnected = false;
                TryInitialise();

                // Articles are picked on background tasks, so the count may still be short here;
                // in that case ScreensaverModel_NewArticleReady completes initialisation.
                if (IsInitialised == false && ViewModelArticleCount == ViewArticleCount)
                {
                    IsInitialised = true;
                    if (OnInitialised != null)
                    {
                        OnInitialised(this, new EventArgs());
                    }
                }

                return;
            }

            // Polls through the timer handler with null arguments; that handler ignores its
            // arguments.
            pollingTimer_Elapsed(null, null);
        }

        /// <summary>
        /// Only a disconnect that comes before any connection runs start-up; later disconnects only
        /// log.
        /// </summary>
        private void OnDisconnected(object sender, EventArgs e)
        {
            LogWriter.Instance.WriteToLog("DEBUG: OnDisconnected", true);
            LogWriter.Instance.WriteToLog("Disconnected", false);
            if (FirstDisconnected)
            {
                FirstDisconnected = false;
                TryInitialise();

                if (IsInitialised == false && ViewModelArticleCount == ViewArticleCount)
                {
                    IsInitialised = true;
                    if (OnInitialised != null)
                    {
                        OnInitialised(this, new EventArgs());
                    }
                }
            }
        }

        /// <summary>
        /// Runs when initialisation completes: it polls once at once and then starts the timer with
        /// the current interval. An options value of 120 gives an interval of 120000 ms.
        /// </summary>
        private void ScreensaverModel_Initialised(object sender, EventArgs e)
        {
            LogWriter.Instance.WriteToLog("DEBUG: ScreensaverModel_Initialised", true);
            LogWriter.Instance.WriteToLog("ScreensaverModel is initialised. Starting timers.", true);
            pollingTimer_Elapsed(null, null);

            pollingTimer.Interval = pollIntervalSeconds * 1000;
            pollingTimer.Start();
        }

        /// <summary>
        /// Loads the cache into the new queue and requests a feed, whose reply arrives later
        /// through FeedResponseArrived. If the current queue already holds ViewArticleCount
        /// articles and the view model is not ready, it starts the first batch. For example, 8
        /// cached articles copied offline with ViewArticleCount 5 qualify.
        /// </summary>
        private void TryInitialise()
        {
            LogWriter.Instance.WriteToLog("DEBUG: TryInitialise", true);
            InitialiseOffline();
            InitialiseOnline();
            if (CurrentQueue.Count >= ViewArticleCount && IsViewModelInitialised == false)
            {
                FirstRun = false;
                InitialiseNewViewModelQueue();
            }
        }

        public void Start()
        {
            LogWriter.Instance.WriteToLog("DEBUG: Start", true);
            LogWriter.Instance.WriteToLog("ScreensaverModel Start() called.", true);
            // OnStarting is raised on a thread-pool task, which is tracked so Dispose waits for
            // it.
            tasks.Add(Task.Factory.StartNew(() => {
                if (OnStarting != null)
                {
                    OnStarting(this, new EventArgs());
                }

            }));
        }

        private void ScreensaverModelOnStarting(object sender, EventArgs e)
        {
            LogWriter.Instance.WriteToLog("DEBUG: ScreensaverModelOnStarting", true);
            LogWriter.Instance.WriteToLog("ScreensaverModel is starting. Checking connection.", true);
        }

        /// <summary>
        /// Marks each current article visible when its id is in the list. Visible articles are
        /// skipped by the picker, and the flag is carried into the next feed by id.
        /// </summary>
        public void UpdateVisibleArticles(List<string> visibleIds)
        {
            lock (CurrentQueue)
            {
                foreach (article a in CurrentQueue)
                {
                    a.IsCurrentlyVisible = visibleIds.Contains(a.id);
                }
            }
        }

        /// <summary>
        /// With the first-time flags cleared, a later connection event only polls and never reruns
        /// start-up.
        /// </summary>
        public void Stop()
        {
            LogWriter.Instance.WriteToLog("DEBUG: Stop", true);

            LogWriter.Instance.WriteToLog("ScreensaverModel Stop() called.", true);
            pollingTimer.Stop();
            pollingTimer.Elapsed -= pollingTimer_Elapsed;
            Watchdog.Instance.Stop();
            Heartbeat.Instance.Tick -= OnHeartbeatTick;

            FirstConnected = false;
            FirstDisconnected = false;
            FirstRun = false;
        }

        /// <summary>
        /// Returns false only when loading or copying throws; it also returns true when nothing was
        /// copied.
        /// </summary>
        public bool InitialiseOffline()
        {
            LogWriter.Instance.WriteToLog("DEBUG: InitialiseOffline", true);
            LogWriter.Instance.WriteToLog("ScreensaverModel InitialiseOffline() called.", true);
            try
            {
                // The cache result replaces the new-queue list whether or not it is used below.
                NewQueue = _cache.Load("");
                // Cached articles become the current queue only on the first run while no network
                // is available; otherwise they wait in the new queue.
                if (FirstRun && !Watchdog.Instance.IsNetworkAvailable())
                {
                    FirstRun = false;
                    //add offline articles to current queue
                    if (NewQueue.Count > 0)
                    {
                        foreach (article item in NewQueue)
                        {
                            CurrentQueue.Add(item);
                        }
                    }
                    //this should get things up and running while we wait for a feed.
                    InitialiseNewViewModelQueue();
                }
                return true;
            }
            catch (Exception exception)
            {
                LogWriter.Instance.WriteToLog(exception.Message, false);
                LogWriter.Instance.WriteToLog(exception.StackTrace, false);
                return false;
            }
        }

        /// <summary>
        /// Only starts the request, so true means the call did not throw, not that a feed arrived.
        /// </summary>
        public bool InitialiseOnline()
        {
            LogWriter.Instance.WriteToLog("DEBUG: InitialiseOnline", true);
            LogWriter.Instance.WriteToLog("ScreensaverModel InitialiseOnline() called.", true);
            try
            {
                _feedHandler.BeginGetFeed();
            }
            catch (Exception exception)
            {
                LogWriter.Instance.WriteToLog(exception.Message, false);
                LogWriter.Instance.WriteToLog(exception.StackTrace, false);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Main initialising method.  Intitialises the current and new queues, sends a reset to the viewmodel and sends a number of new articles to the viewmodel.
        /// </summary>
        private void InitialiseNewViewModelQueue()
        {
            LogWriter.Instance.WriteToLog("DEBUG: InitialiseNewViewModelQueue", true);
            LogWriter.Instance.WriteToLog("ScreensaverModel InitialiseNewViewModelQueue() called.", true);
            // Picking restarts from the head of the current queue.
            NextArticlePosition = 0;

            //tell the view model to reset its animations
            if (OnInitialise != null)
            {
                // Handlers are told to reset before any article of the new batch is sent.
                OnInitialise(this, new EventArgs());
            }

            //populate the current queue as soon as possible
            for (int i = 0; i <= ViewArticleCount; i++)
            {
                // The bound is inclusive, so ViewArticleCount 4 starts 5 picking tasks; the lock
                // makes them pick one after another.
                LogWriter.Instance.WriteToLog("ScreensaverModel InitialiseNewViewModelQueue() - BeginGetNextArticle() - " + i, true);
                BeginGetNextArticle();
            }

        }

        /// <summary>
        /// Send a new article count changed event to view model and view
        /// </summary>
        /// <param name="count"></param>
        private void SendNewArticleCountChanged(int count)
        {
            LogWriter.Instance.WriteToLog("DEBUG: SendNewArticleCountChanged", true);
            LogWriter.Instance.WriteToLog("ScreensaverModel SendNewArticleCountChanged() called.", true);
            if (OnNewArticleCountChanged != null)
            {
                OnNewArticleCountChanged(this, new NewArticleCountChangedEventArgs(count));
            }
        }
        /// <summary>
        /// Send a new article to view model and view
        /// </summary>
        /// <param name="ar"></param>
        private void SendNewArticle(article ar)
        {
            // Only validated and cached articles are forwarded. Others are dropped here, yet
            // ScreensaverModel_NewArticleReady still counts them.
            LogWriter.Instance.WriteToLog("DEBUG: SendNewArticle", true);
            if (OnNewArticle != null && ar.IsValidated && ar.IsCached)
            {
                OnNewArticle(this, new NewArticleEventArgs(ar));
            }
        }

        /// <summary>
        /// Swap the new and current queues.  All checks are done before calling this method to check that the new queue has items.
        /// </summary>
        private void SwapQueues()
        {
            // Exchanges the roles of the two lists by swapping indices; the article objects
            // themselves are not moved.
            LogWriter.Instance.WriteToLog("DEBUG: SwapQueues", true);

            // Locks are taken as current list, then new list, then index lock, the order of the
            // article requests, which lock the current list and then read the index.
            lock (CurrentQueue)
            {
                lock (NewQueue)
                {
                    lock (queueIndexLockObj)
                    {
                        int i = CurrentQueueIndex;
                        CurrentQueueIndex = NewQueueIndex;
                        NewQueueIndex = i;
                    }
                }
            }

            // Reset the position when it lies beyond the end of the new current queue.
            if (NextArticlePosition >= CurrentQueue.Count)
            {
                // For example, a cursor of 7 with 5 articles in the new current queue goes back to
                // 0.
                NextArticlePosition = 0;
            }

        }

        /// <summary>
        /// Primary method for getting the next article.  Gets next article in queue assuming it is not the current article.
        /// </summary>
        private void BeginGetNextArticle()
        {
            LogWriter.Instance.WriteToLog("DEBUG: BeginGetNextArticle", true);

            // The picking task is not added to tasks, so Dispose does not wait on it.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    lock (getNextArticleLockObj)
                    {
                        lock (CurrentQueue)
                        {
                            int attempts = 0;
                            article a = null;

                            // An empty queue, or a cursor at or past the end, yields no article.
                            if (CurrentQueue.Count > NextArticlePosition)
                            {
                                do
                                {
                                    article possible = CurrentQueue[NextArticlePosition];
                                    // Articles that are visible or older than
                                    // Globals.ArticleMaximumAge are skipped. Both cases log the
                                    // same duplicate line.
                                    if (!possible.IsCurrentlyVisible && possible.age <= Globals.ArticleMaximumAge)
                                    {
                                        // unless the new article failed validation
                                        if (possible.IsValidated == true)
                                        {
                                            a = possible;
                                        }
                                        else if (_feedHandler.Validate(possible) == true)
                                        {
                                            a = possible;
                                        }
                                    }
                                    else
                                    {
                                        LogWriter.Instance.WriteToLog("************ Duplicate found ************", true);
                                    }
                                    // The cursor moves on after every check, whether or not the
                                    // article was taken, and wraps at the end.
                                    NextArticlePosition++;
                                    if (NextArticlePosition >= CurrentQueue.Count)
                                    {
                                        NextArticlePosition = 0;
                                    }
                                    // The bound is the count of both queues: with 5 current and 5
                                    // new articles, up to 10 checks are made, cycling the current
                                    // queue twice.
                                    attempts++;
                                } while (a == null && attempts < CurrentQueue.Count + NewQueue.Count);
                            }

                            if (a != null)
                            {
                                if (NewArticleReady != null)
                                {
                                    // Raised on the picking task while both locks are still held,
                                    // so handlers run under those locks.
                                    NewArticleReady(this, new NewArticleEventArgs(a));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(ex.Message, false);
                    LogWriter.Instance.WriteToLog(ex.StackTrace, false);
                }
            });
        }

        /// <summary>
        /// Event handler for the new article ready event.  Sends the article to the view and completes initialisation once enough articles were sent.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ScreensaverModel_NewArticleReady(object sender, NewArticleEventArgs e)
        {
            // The headline is cut to at most 20 characters for the log.
            LogWriter.Instance.WriteToLog("DEBUG: ScreensaverModel_NewArticleReady: " + e.Article.headline.Substring(0, Math.Min(20, e.Article.headline.Length)), true);
            if (e.Article != null)
            {
                SendNewArticle(e.Article);
                // The cap keeps the count from passing ViewArticleCount, so the equality test
                // below can only hold on the transition.
                if (ViewModelArticleCount < ViewArticleCount)
                {
                    ViewModelArticleCount++;
                }

                if (IsInitialised == false && ViewModelArticleCount == ViewArticleCount)
                {
                    IsInitialised = true;
                    if (OnInitialised != null)
                    {
                        OnInitialised(this, new EventArgs());
                    }
                }
            }
        }

        /// <summary>
        /// A tick that arrives while the previous one is still running is dropped. Each tick picks
        /// one article, raises PropertyChanged for "windowPos" and, when connected with a non-empty
        /// cache, schedules a save.
        /// </summary>
        private void OnHeartbeatTick(object sender, ElapsedEventArgs e)
        {
            LogWriter.Instance.WriteToLog("DEBUG: OnHeartbeatTick", true);

            if (IsHeartbeatTimerRunning == true) { return; }
            try
            {
                IsHeartbeatTimerRunning = true;

                BeginGetNextArticle();

                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("windowPos"));
                }

                if (_cache.Size > 0 && Watchdog.Instance.IsConnected)
                {
                    lock (lockObj)
                    {
                        tasks.Add(Task.Factory.StartNew(() =>
                        {
                            // The save runs on a tracked task after a 500 ms pause.
                            Thread.Sleep(500);
                            _cache.Save();
                        }));
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex.Message, false);
                LogWriter.Instance.WriteToLog(ex.StackTrace, false);
            }
            finally
            {
                IsHeartbeatTimerRunning = false;
            }
        }
        #region Protected Methods

        /// <summary>
        /// Timer method that asks the feedhandler class to get the latest feed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void pollingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            LogWriter.Instance.WriteToLog("DEBUG: pollingTimer_Elapsed", true);
            // A poll that comes in while another is running is skipped.
            if (IsPollingTimerRunning == false)
            {
                IsPollingTimerRunning = true;
                try
                {
                    // Returning here still runs the finally block, so the guard is always reset.
                    if (!Watchdog.Instance.IsConnected) { return; }
                    if (_feedHandler == null) { return; }
                    _feedHandler.BeginGetFeed();
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(ex.Message, false);
                    LogWriter.Instance.WriteToLog(ex.StackTrace, false);
                }
                finally
                {
                    IsPollingTimerRunning = false;
                }
            }
        }

        /// <summary>
        /// Event handler for feed arrived event.  Calls the initialisation of the screensaver model for first call.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _feedHandler_FeedResponseArrived(object sender, FeedResponseArrivedEventArgs e)
        {
            // Applies options first, carries visibility flags into the feed, refreshes the cache
            // in the background, counts new ids, and realigns the cursor. It then stores the feed
            // as the new queue and swaps it in only when new ids arrived.
            LogWriter.Instance.WriteToLog("DEBUG: _feedHandler_FeedResponseArrived", true);

            LogWriter.Instance.WriteToLog(" ----- New feed arrived with " + e.Feed.channelContent.Count() + " articles - New article count so far: " + NewArticleCount, true);
            int NumberOfNewArticles = 0;
            // Options are applied first, so a new poll interval takes effect on the running timer.
            SetOptions(e.Feed.options);

            List<article> CurrentlyVisibleArticles = new List<article>();
            lock (CurrentQueue)
            {
                // Snapshot of visible articles, taken under the current-list lock before the new
                // list is built.
                CurrentlyVisibleArticles = CurrentQueue.FindAll(a => a.IsCurrentlyVisible); // for setting flag to new queue
            }

            lock (NewQueue)
            {
                List<article> tempQueue = new List<article>();
                foreach (article a in e.Feed.channelContent) // iterate through new feed
                {
                    // Matching is by id, so the flag survives even though the feed brings fresh
                    // article objects.
                    if (CurrentlyVisibleArticles.Find(ar => ar.id == a.id) != null)
                    {
                        a.IsCurrentlyVisible = true;
                    }
                    tempQueue.Add(a);
                }
                lock (lockObj)
                {
                    tasks.RemoveAll(t => t.IsCompleted);
                    tasks.Add(Task.Factory.StartNew(() =>
                    {
                        // The cache update runs in the background; this task is tracked so Dispose
                        // waits for it.
                        App.channelManager.UpdateCache(_cache, tempQueue);

                    }));
                }
                if (IsFirstFeed)
                {
                    IsFirstFeed = false;
                }
                else
                {
                    LogWriter.Instance.WriteToLog(" New articles arrived: -----", true);
                    foreach (article a in tempQueue) // log new headlines
                    {
                        // An article counts as new only if its id is in neither queue. A feed of
                        // 10 where 7 ids are already queued adds 3.
                        if (CurrentQueue.Find(ar => ar.id == a.id) == null && NewQueue.Find(ar => ar.id == a.id) == null)
                        {
                            LogWriter.Instance.WriteToLog("id: " + a.id + " head: " + a.headline.Substring(0, Math.Min(20, a.headline.Length)), true);
                            NumberOfNewArticles++;
                        }
                    }
                }
                if (NumberOfNewArticles>0)
                {
                    LogWriter.Instance.WriteToLog(" ----- Number of new articles arrived: " + NumberOfNewArticles + " -----", true);
                }

                lock (CurrentQueue)
                {
                    // When the current queue is empty, the feed fills it directly and playback
                    // starts there.
                    if (CurrentQueue.Count == 0)
                    {
                        foreach (article a in tempQueue)
                        {
                            CurrentQueue.Add(a);
                        }
                    }
                    else if (NumberOfNewArticles > 0 && NextArticlePosition < CurrentQueue.Count)
                    {
                        // find article position in new feed, use closest to current position. Only
                        // a feed with new stories is swapped in below, so only then does the
                        // position move to the feed's index.
                        int newPos = NextArticlePosition;
                        int ptr = -1;
                        bool found = false;
                        // Scans from the cursor onward for the first current article that also
                        // appears in the feed. For example, with the cursor at 3, id X at
                        // current[3] missing from the feed and id Y at current[4] found at feed
                        // index 1, the cursor becomes 1; if none are found it becomes 0.
                        for (int i = NextArticlePosition; i < CurrentQueue.Count; i++)
                        {
                            article CurrentArticle = CurrentQueue[i];
                            ptr = tempQueue.FindIndex(a => a.id == CurrentArticle.id);
                            if (ptr >= 0)
                            {
                                newPos = ptr;
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            newPos = 0;
                        }
                        if (newPos != NextArticlePosition)
                        {
                            LogWriter.Instance.WriteToLog(" ----- Article position moved from " + NextArticlePosition + " to " + newPos, true);
                            NextArticlePosition = newPos;
                        }
                    }
                }
                // The feed list replaces the new queue. Without new ids it stays there, unshown,
                // until a later feed swaps.
                NewQueue = tempQueue;
            }

            if (NumberOfNewArticles > 0)
            {
                // The count grows with each feed that brings new ids; it is never reset here.
                NewArticleCount += NumberOfNewArticles;

                // After the swap the feed becomes current, and SwapQueues resets a cursor that
                // points past its end.
                SwapQueues();

                SendNewArticleCountChanged(NewArticleCount);

            }

            // call initialise on the model, even when there are no new articles to show. 
            if (IsViewModelInitialised == false)
            {
                // Runs on every feed while the view model has not reported ready, even when no
                // articles are new.
                InitialiseNewViewModelQueue();
            }
        }

        /// <summary>
        /// Set options form downloaded options
        /// </summary>
        /// <param name="ops"></param>
        private void SetOptions(options ops)
        {
            // A feed without options leaves every setting unchanged.
            if (ops == null) return;

            try
            {
                // Each numeric option applies only when positive, and each text option only when
                // non-empty; zero or missing values keep the current setting.
                if (ops.pollIntervalSeconds > 0)
                {
                    pollIntervalSeconds = ops.pollIntervalSeconds;
                    // Setting Interval on a running System.Timers.Timer restarts its count with
                    // the new period.
                    pollingTimer.Interval = pollIntervalSeconds * 1000;
                }
                if (ops.AnimationLengthMs > 0)
                {
                    Globals.AnimationLength = ops.AnimationLengthMs;
                }
                if (ops.WebRequestConnectionTimeoutMs > 0)
                {
                    Globals.WebRequestConnectionTimeout = ops.WebRequestConnectionTimeoutMs;
                }
                if (ops.WatchdogTimeoutMs > 0)
                {
                    Globals.WatchdogTimeout = ops.WatchdogTimeoutMs;
                }
                if (ops.WebRequestResponseTimeoutMs > 0)
                {
                    Globals.WebRequestResponseTimeout = ops.WebRequestResponseTimeoutMs;
                }
                if (ops.WatchdogIntervalMs > 0)
                {
                    Globals.WatchdogInterval = ops.WatchdogIntervalMs;
                }

                if (String.IsNullOrEmpty(ops.HeadCheckUrl) == false)
                {
                    // The HeadCheckUrl option is stored in Globals.LogoUrl.
                    Globals.LogoUrl = ops.HeadCheckUrl;
                }
                if (String.IsNullOrEmpty(ops.BaseUrl) == false)
                {
                    Globals.BaseUrl = ops.BaseUrl;
                }
                if (String.IsNullOrEmpty(ops.UpdateLocation) == false)
                {
                    Globals.UpdateLocation = ops.UpdateLocation;
                }
                if (String.IsNullOrEmpty(ops.FacebookShareUrl) == false)
                {
                    Globals.FacebookShareUrl = ops.FacebookShareUrl;
                }
                if (String.IsNullOrEmpty(ops.TwitterShareUrl) == false)
                {
                    Globals.TwitterShareUrl = ops.TwitterShareUrl;
                }
                if (String.IsNullOrEmpty(ops.GPlusShareUrl) == false)
                {
                    Globals.GPlusShareUrl = ops.GPlusShareUrl;
                }
                if (String.IsNullOrEmpty(ops.EmailShareUrl) == false)
                {
                    Globals.EmailShareUrl = ops.EmailShareUrl;
                }
                // home, ushome and auhome are written to both dictionaries, while sport and
                // tvshowbiz go only to Homepages.
                if (ops.HomePages != null)
                {
                    if (String.IsNullOrEmpty(ops.HomePages.home) == false)
                    {
                        Globals.Homepages["home"] = ops.HomePages.home;
                        Globals.RegionalHomepages["home"] = ops.HomePages.home;
                    }
                    if (String.IsNullOrEmpty(ops.HomePages.ushome) == false)
                    {
                        Globals.Homepages["ushome"] = ops.HomePages.ushome;
                        Globals.RegionalHomepages["ushome"] = ops.HomePages.ushome;
                    }
                    if (String.IsNullOrEmpty(ops.HomePages.auhome) == false)
                    {
                        Globals.Homepages["auhome"] = ops.HomePages.auhome;
                        Globals.RegionalHomepages["auhome"] = ops.HomePages.auhome;
                    }
                    if (String.IsNullOrEmpty(ops.HomePages.sport) == false)
                    {
                        Globals.Homepages["sport"] = ops.HomePages.sport;
                    }
                    if (String.IsNullOrEmpty(ops.HomePages.tvshowbiz) == false)
                    {
                        Globals.Homepages["tvshowbiz"] = ops.HomePages.tvshowbiz;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the options that follow it; those already applied remain in
                // effect.
                LogWriter.Instance.WriteToLog(ex.Message, false);
                LogWriter.Instance.WriteToLog(ex.StackTrace, false);
            }
        }
        #endregion
        #endregion
        /// <summary>
        /// Set to 0 in the constructor and raised by the feed handler; it is the value sent in the
        /// count-changed event.
        /// </summary>
        public int NewArticleCount { get; set; }

        public IScreensaverSettings Settings { get; set; }

        /// <summary>
        /// Set from the constructor argument.
        /// </summary>
        public string ChannelId { get; set; }
    }
}
