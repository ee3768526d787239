using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Xml;
using GalraRel.Screensaver.Configuration;
using GalraRel.Screensaver.Logging;
using GalraRel.Screensaver.Model;
using GalraRel.Screensaver.Update;
using GalraRel.Screensaver.Utils;
using GalraRel.Screensaver.View;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Screen = System.Windows.Forms.Screen;

namespace GalraRel.Screensaver  
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private bool trackCalled;
        private static Channel PrimaryChannel;
        private static bool CloseHandlerRunning = false;
        
        /// <summary>
        /// Static so the static Close() can read and save it.
        /// </summary>
        internal static IScreensaverSettings settings = null;
        


        #region Fields

        /// <summary>
        /// Compared against the screen count, so each model must raise its event exactly once.
        /// </summary>
        private int InitialisedModelCount;
        private int StartedModelCount;

        private PreviewForm previewWindow;


        /// <summary>
        /// Source that holds preview WPF content
        /// </summary>
        private HwndSource winWPFContent;

        /// <summary>
        /// Programmatically built preview window
        /// </summary>
        private PreviewForm previewForm;


        private bool IsDiskCacheCleanedUp;

        /// <summary>
        /// Counted per cache update event, compared against the screen count.
        /// </summary>
        private int CachesInitialised;


        #endregion

        #region Properties
        
        /// <summary>
        /// Sorted by channel id and then screen number, not by screen order. Read from the cache
        /// cleanup task as well as the UI thread.
        /// </summary>
        readonly SortedList<string,Channel> channels = new SortedList<string, Channel>();
        public static ChannelManager channelManager;
        private object lockObj = new object();

        #endregion

        #region Event handlers

        /// <summary>
        /// Start up the app 
        /// </summary> 
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // set the first arg based on how the application was started
            firstArgs = "s";

            // Add the event handler for handling UI thread exceptions to the 
            // event. 
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            try
            {

                // validate server certificates
                ServicePointManager.ServerCertificateValidationCallback = CheckCertificate;

                Assembly assembly = Assembly.GetExecutingAssembly();
                var fileVersion = FileVersionInfo.GetVersionInfo(assembly.Location);
                var version = fileVersion.ProductVersion;

                LogWriter.Instance.WriteToLog("************************************************",false);
                LogWriter.Instance.WriteToLog("*** Starting GalraRel Screensaver " + version + " ***",false);
                LogWriter.Instance.WriteToLog("************************************************",false);

                // log the identity of this process. If running as a windows service this should ne LocalSystem
                var processIdentity = WindowsIdentity.GetCurrent().Name;
                LogWriter.Instance.WriteToLog("Current identity is: " + processIdentity,false);

                // Launched with no arguments. Close() runs before settings are loaded, so settings
                // is still null and the update prompt is skipped.
                if (e.Args.Length == 0)
                {
                    Close();
                    return;
                }
                

                // subscribe to this event so we can first close the channels and window down nicely
                Exit += App_Exit;

                if (e.Args.Length > 0)
                {
                    // Takes the second character of the first argument, so "/s" gives "s" and
                    // "/c:1234" gives "c". A one-character argument makes Substring throw, and the
                    // outer catch logs it and ends startup.
                    firstArgs = e.Args[0].Substring(1,1);
                }

                // was this restarted by the watchdog
                try
                {
                    var first = "";
                    int pid = 0;
                    // A watchdog restart arrives as "/s /w <pid>", the form Restart() builds. The
                    // new instance waits here until the crashed process has fully exited before it
                    // opens its own windows; one that has already exited is not found and not waited
                    // for.
                    if (e.Args.Length > 1 && firstArgs.ToLower().Equals("s"))
                    {
                        first = e.Args[1].Substring(1,1);
                        if (first.ToLower().Equals("w") && e.Args.Length > 2)
                        {
                            if (int.TryParse(e.Args[2], out pid))
                            {
                                LogWriter.Instance.WriteToLog("Process was restarted from a crash. Waiting for PID " + pid.ToString() + " to quit.",false);
                                var p = Process.GetProcesses().FirstOrDefault(running => running.Id == pid);
                                if (p != null)
                                {
                                    p.WaitForExit();
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    Close();
                    return;
                }

                channelManager = new ChannelManager();
                settings = ScreensaverSettings.Load(ScreensaverSettings.SettingsFile);

                Globals.BaseUrl = settings.BaseUrl;
                Globals.IsExtensiveLoggingEnabled = settings.DetailedLogging;

                settings.Save(ScreensaverSettings.SettingsFile);
                            
                if (firstArgs.ToLower().Equals("p"))
                {
                    // "/p <handle>" passes the preview pane's window handle as a decimal number in
                    // the second argument.
                    var hwndPreview = Convert.ToInt32(e.Args[1]);

                    // instance preview form
                    // This will not be null when a preview window is needed.
                    previewForm = new PreviewForm(new IntPtr(hwndPreview));

                    // add the handler so that the app and the preview window closes when dialog closes 
                    previewForm.Closed += previewForm_Closed;

                    // Blocks until the preview form closes.
                    System.Windows.Forms.Application.Run(previewForm);

                 }
                 else if (firstArgs.ToLower().Equals("s"))
                 {
                    // start tracking but on another thread
                    // this means that Analytics can time out quickly but the screensaver will be up and running
                    BeginTracking();

                    // close the screensaver when the monitors change
                    DisplayInformation.Instance.DisplayConfigurationChanged += OnDisplayConfigurationChanged;
                    DisplayInformation.Instance.Start();

                    // The first non-primary screen gets the configured secondary channel. Every
                    // further screen gets secondaryTile2, which is "sport", or "tvshowbiz" when
                    // the secondary channel is already "sport". For example, with three screens
                    // and secondary "sport": primary gets ChannelId, the second gets "sport" and
                    // the third gets "tvshowbiz".
                    var secondaryCount = 0;
                    var secondaryTile1 = settings.SecondaryChannelId;
                    var secondaryTile2 = "sport";
                    if (secondaryTile2.Equals(secondaryTile1))
                    {
                        secondaryTile2 = "tvshowbiz";
                    }

                    // map exe args to screens
                    var channelMap = new Dictionary<Screen, string>();
                    // work out what to show on each screen
                    foreach (var screen in Screen.AllScreens)
                    {                        
                        if (screen.Primary)
                        {
                            // primary screen needs to show channel
                            channelMap[screen] = settings.ChannelId;
                        }
                        else
                        {                       
                            if (secondaryCount == 0)
                            {
                                channelMap[screen] = secondaryTile1;
                            }
                            else
                            {
                                channelMap[screen] = secondaryTile2;
                            }
                            secondaryCount++;
                        }
                    }

                    // Set before any model can initialise, because Heartbeat.Start() is only
                    // called from the OnInitialised handler below.
                    Heartbeat.Instance.RefreshInSeconds = settings.RefreshTimer;

                    // Then create the channels
                    foreach (var screen in Screen.AllScreens)
                    {
                        // channel param passed to this exe
                        var channelId = channelMap[screen];

                        var isPortrait = false;
                        // A square working area counts as landscape.
                        if (screen.WorkingArea.Width < screen.WorkingArea.Height)
                        {
                            isPortrait = true;
                        }

                        // Using a factory create our required channels
                        var channel = Channel.Create(settings, channelId, isPortrait);
                        // Keyed by channel id and screen number, since from the third secondary
                        // screen on several screens show the same channel.
                        channels.Add(channelId + " " + channels.Count, channel);

                        // if this is a primary screen i.e. the screen that would be shown in the
                        // control panel preview window, mark it as so
                        if (screen.Primary)
                        {
                            // Kept so the static Close() can use this window as owner of the
                            // update dialog.
                            PrimaryChannel = channel;

                            // set this as the primary window so other window wont close when preview completes
                            (channel.Window as IScreensaverWindow).IsPrimaryWindow = true;
                        }

                        // Once we know that all models are initialised - in this app we do this asynchronously
                        // so that the app is as responsive as it can be to the user - we know that it is ok to start all models. At that point the whole
                        // app comes alive
                        channel.Model.OnStarting += (o, args) =>
                                                        {
                                                            StartedModelCount++;

                                                            // One model per screen, so the count reaches the
                                                            // screen count only when the last model has started.
                                                            // Because the check is for equality, the watchdog
                                                            // starts at most once.
                                                            if (StartedModelCount == Screen.AllScreens.Count())
                                                            {
                                                                // all the models have started, kick off the connection watchdog
                                                                Watchdog.Instance.BeginCheckConnectionOnce();
                                                            }
                                                };


                        // Once we know that all models are initialised - in this app we do this asynchronously
                        // so that the app is as responsive as it can be to the user - we know that it is ok to start all models. At that point the whole
                        // app comes alive
                        channel.Model.OnInitialised += (o,args) =>
                                                        {
                                                            InitialisedModelCount++;

                                                            // The heartbeat passes objects between models, so it
                                                            // must not start until every screen's model has
                                                            // initialised.
                                                            if (InitialisedModelCount == Screen.AllScreens.Count())
                                                            {
                                                                // all the models have initialised, we can now start kick off the heatbeat
                                                                // Models are coupled on non-existent events.
                                                                // All models need to have have started before heatbeat sends object between models
                                                                Heartbeat.Instance.Start();
                                                            }
                                                        };

                        var cache = channel.Cache as Cache;
                        var cacheCounted = false;
                        cache.CacheUpdatedEventHandler += (o,args) =>
                                                        {
                                                            // Each screen's cache counts once, however often
                                                            // it updates.
                                                            if (cacheCounted)
                                                            {
                                                                return;
                                                            }
                                                            cacheCounted = true;
                                                            CachesInitialised++;

                                                            // CleanupDiskCache() needs every channel's current
                                                            // content to decide what to keep, so it waits until
                                                            // each screen's cache has reported an update.
                                                            if (CachesInitialised == Screen.AllScreens.Count())
                                                            {
                                                                CleanupDiskCache();
                                                            }
                                                        };


                        // Manual placement is needed for Top and Left to take effect. WorkingArea
                        // excludes the taskbar.
                        channel.Window.WindowStartupLocation = WindowStartupLocation.Manual;
                        channel.Window.Topmost = false;

                        // dispay the window for now position and sizing
                        channel.Window.Top = screen.WorkingArea.Top;
                        channel.Window.Left = screen.WorkingArea.Left;
                        channel.Window.Width = screen.WorkingArea.Width;
                        channel.Window.Height = screen.WorkingArea.Height;
                        channel.Window.Show();

                        channelManager.Add(channel);

                        // Started only after the window is shown and registered, so the OnStarting
                        // and OnInitialised handlers above are already attached.
                        channel.Model.Start();
                    }

                }
                else if (firstArgs.ToLower().Equals("c"))
                {
                    var parent = e.Args[0].ToLower().Trim();
                    var settingsWindow = new SettingsWindow();

                    var interopHelper = new WindowInteropHelper(settingsWindow);
                    // The argument has the form "/c:<handle>", and Substring(3) drops "/c:". The
                    // dialog is owned by the parent of that window, so it stays modal over the
                    // caller. A bare "/c" names no window, and the dialog then has no owner.
                    if (parent.Length > 3)
                    {
                        interopHelper.Owner = NativeMethods.GetParent(new IntPtr(long.Parse(parent.Substring(3))));
                    }

                    settingsWindow.ShowDialog();

                
                }
                else
                {
                    // show no GUI, close app
                    if (Current != null)
                        Current.Shutdown();
                }

            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex.Message,false);
                LogWriter.Instance.WriteToLog(ex.StackTrace,false);
            }
            

        }


        /// <summary>
        /// Restart this app
        /// </summary>
        private void Restart()
        {
            LogWriter.Instance.WriteToLog(" ****************** Restarting Screensaver ****************** ",false);
            try
            {
                // start a new process and close the old one

                // we need to pass the current pid to the new process if its running as a windows service
                // because we cant create a new window with context this process has to stay active while the new one initialises

                var pid = Process.GetCurrentProcess().Id;

                LogWriter.Instance.WriteToLog(" Restarting process",false);
                LogWriter.Instance.WriteToLog(" \tCurrent pid = " + pid.ToString(),false);
                LogWriter.Instance.WriteToLog(" \tCurrent exe = " + ResourceAssembly.Location,false);

                // Must match the "/s /w <pid>" parsing in Application_Startup. The current process
                // stays alive while the new one starts and waits on this pid.
                Process.Start(ResourceAssembly.Location, "/s /w " + pid.ToString());

            }
            catch (Exception e)
            {
                LogWriter.Instance.WriteToLog(e.Message,false);
                LogWriter.Instance.WriteToLog(e.StackTrace,false);
            }
        }


        /// <summary>
        /// This is called if an unhandled exception occurs in the app
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var ex = e.ExceptionObject as Exception;
            
            LogWriter.Instance.WriteToLog(" ****************** Unhandled Exception ****************** ",false);

            LogWriter.Instance.WriteToLog(ex.Message,false);
            LogWriter.Instance.WriteToLog(ex.StackTrace,false);


            // Only screensaver mode restarts itself. Preview and settings modes just shut down.
            if (firstArgs.ToLower().Equals("s"))
            {
                Restart();
            }

            // close te app
            Current.Shutdown();
        }


        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            LogWriter.Instance.WriteToLog(" ****************** Unhandled Dispatcher Exception ****************** ",false);
            


            LogWriter.Instance.WriteToLog(e.Exception.Message,false);
            LogWriter.Instance.WriteToLog(e.Exception.StackTrace,false);

            if (firstArgs.ToLower().Equals("s"))
            {
                Restart();
            }

            // close te app
            e.Handled = true;
            Current.Shutdown();
        }

        #endregion



        #region Methods

        /// <summary>
        /// Handler for the OnDisplayConfigurationChanged event. When a user changes their config, 
        /// close the dialog.
        /// </summary>
        private void OnDisplayConfigurationChanged()
        {
            // Close the app on another thread (typically to prevent a threadstate exception - the event is triggers as a result
            // of an action on another UI thread
            Dispatcher.BeginInvoke(
                new Action(() =>
                              {
                                  // Exceptions from Shutdown are ignored, since the app is closing
                                  // anyway.
                                  try
                                  {

                                      // close the app
                                      Current.Shutdown();
                                  }
                                  catch (Exception ex)
                                  {

                                  }
                              }));
        }


        /// <summary>
        /// Removes all cached image files which aren't referenced by the current cache.
        /// This prevents our Cache folder growing forever
        /// </summary>
        private void CleanupDiskCache()
        {
            // The flag is only set when the background task ends, so calls arriving earlier start
            // further tasks. lockObj makes those tasks run one after another.
            if (IsDiskCacheCleanedUp)
            {
                // we should only have to do this once per runtime session
                return;
            }

            // this is done on another thread so that we don't slow everything down.
            Task.Factory.StartNew(
                () =>
                    {
                        // IN a multimonitor setup multiple instance of this object will try and clear out the folders
                        // we dont want that.
                        lock (lockObj)
                        {
                            try
                            {
                                // first go through all the files and 
                                string largeFolder = ScreensaverSettings.CacheFolder + "Large\\";
                                string smallFolder = ScreensaverSettings.CacheFolder + "Small\\";
                                var largeFiles = Directory.GetFiles(largeFolder).ToList<string>();
                                var smallFiles = Directory.GetFiles(smallFolder).ToList<string>();

                                // We don't want to trash any images for the current cache or the last cache 
                                var filesToDelete = new List<string>();
                                var currentCache = new List<article>();
                                foreach (var channel in channels)
                                {
                                    currentCache.AddRange(channel.Value.Cache.GetCurrentContent());
                                }

                                foreach (var largeImage in largeFiles)
                                {
                                    // Note Path.GetFileName(new Uri("d:/test/test2.jpg")) returns d:/test/test2.jpg and not d:/test/ - thats why this is needed
                                    var matchingArticleImage = currentCache.Find(article => Path.GetFileName(new Uri(article.largeImage).AbsolutePath).Equals(Path.GetFileName(largeImage))); 
                                    if (matchingArticleImage == null)
                                    {
                                        // this image is not listed in the current cache so mark it for deletion
                                        filesToDelete.Add(largeImage);

                                    }
                                }

                                foreach (var smallImage in smallFiles)
                                {
                                    var matchingArticleImage = currentCache.Find(article => Path.GetFileName(new Uri(article.smallImage).AbsolutePath).Equals(Path.GetFileName(smallImage)));
                                    if (matchingArticleImage == null)
                                    {
                                        // this image is not listed in the current cache so mark it for deletion
                                        filesToDelete.Add(smallImage);
                                    }
                                }


                                // Deletion happens only after both lists are built, so a failure
                                // while matching deletes nothing.
                                foreach (var file in filesToDelete)
                                {
                                    if (!string.IsNullOrEmpty(file))
                                    {
                                        if (File.Exists(file))
                                        {
                                            // A file that cannot be deleted is skipped, and the
                                            // logged count still includes it, since it counts
                                            // files marked rather than files removed.
                                            try
                                            {
                                                File.Delete(file);
                                            }
                                            catch (Exception)
                                            {
                                            }
                                        }
                                    }
                                }

                                LogWriter.Instance.WriteToLog(filesToDelete.Count() + " images deleted successfully", true);
                            }
                            catch (Exception e)
                            {
                                LogWriter.Instance.WriteToLog(e.Message,false);
                                LogWriter.Instance.WriteToLog(e.StackTrace,false);
                            }
                        }


                        LogWriter.Instance.WriteToLog("Cache Clean() finished asynchronously", true);

                        // subsequent changes to the numer of cache images will be done in the cache partitioning itself.
                        IsDiskCacheCleanedUp = true;
                    });

        }


        /// <summary>
        /// Start tracking on another thread
        /// and fire and forget
        /// </summary>
        public void BeginTracking()
        {
            try
            {
                var url = "http://ssapi.newsfeed.example/feed";
                var webReq = (HttpWebRequest)WebRequest.Create(url);
                webReq.Method = "GET";
                webReq.UserAgent = "GalraRel Screensaver";
                webReq.Timeout = 10000;

                // Fire and forget: RespCallback reads the feed switches and then decides whether
                // to send the startup tracking.
                webReq.BeginGetResponse(RespCallback, webReq);

            }
            catch (Exception)
            {
                // track 
                TrackStartup();
            }
                

            
        }

        /// <summary>
        /// Should not be called directly, this uses double locking to ensure that we only send this tracking event once during the runtime of the app
        /// </summary>
        private void TrackStartup()
        {
            // lockObj is shared with the disk cache cleanup, so that cleanup waits while this
            // synchronous request is in flight. The trackCalled flag ensures the event is sent at
            // most once per run.
            lock (lockObj)
            {
                if (!trackCalled)
                {
                    trackCalled = true;
                    // track this app
                    try
                    {
                        var random = new Random();

                        // setup tracking request
                        // All params are important!
                        var url = "http://newspublisher.analytics.example/b/ss/newsaddonsprod/0/CS-1.4.2-DN2/" + random.Next().ToString() +
                                  "?AQB=1&ce=UTF-8&ns=newspublisher&cdp=3&pccr=1&pageName=NewsScreensaver%20Open&g=http%3A%2F%2Fwww.news.example&cc=GBP&ch=screensaver&events=event2&c1=screensaver&v1=D%3Dc1&c4=screensaver&v4=D%3Dc4&v11=NewsScreensaver%20Open&v12=D%3Dch&pe=lnk_o&pev1=http%3A%2F%2Fwww.news.example&pev2=NewsScreensaver%20Launched&AQE=1";
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                        request.UserAgent = "NewsScreensaver/1.0 (Windows NT 6.1; WOW64) AdobeAppMeasurement/CS-1.4.2 (KHTML, like Gecko) NewsScreensaver";

                        var response = (HttpWebResponse)request.GetResponse();

                        response.Close();
                    }
                    catch (Exception e)
                    {
                        LogWriter.Instance.WriteToLog(e.Message,false);
                        LogWriter.Instance.WriteToLog(e.StackTrace,false);
                    }

                }
            }
        }
        
        /// <summary>
        /// Asynchronous callback to the request to get updates 
        /// </summary>
        private void RespCallback(IAsyncResult asynchronousResult)
        {
            // Tracking is on by default. It is skipped only when the feed explicitly says
            // TrackingEnabled is "false" in any case. Timeouts, HTTP errors and bad XML all still
            // send it.
            bool trackStartup = true;
            try 
            {
                if (asynchronousResult != null)
                {
                    HttpWebResponse response = (asynchronousResult.AsyncState as HttpWebRequest).EndGetResponse(asynchronousResult) as HttpWebResponse;

                    // The response is read by two separate XmlReaders, so this stream must support
                    // seeking for the Position reset below.
                    var stream = Utils.Utils.CopyAndCloseStream(response.GetResponseStream());
                    using (XmlReader reader = XmlReader.Create(stream)) 
                    {
                        if (reader.ReadToDescendant("TrackingEnabled"))
                        {
                            // Moves from the element to its text node. An empty element gives an
                            // empty value and leaves the defaults unchanged.
                            reader.Read();
                            var value = reader.Value;
                            if (!string.IsNullOrEmpty(value))
                            {
                                if (value.ToLower().Equals("false"))
                                {
                                    // we can't track
                                    trackStartup = false;
                                }
                            }

                        }
                    }


                    stream.Position = 0;
                    using (XmlReader reader = XmlReader.Create(stream)) 
                    {
                        if (reader.ReadToDescendant("UpdatingEnabled"))
                        {
                            reader.Read();

                            var value = reader.Value;
                            if (!string.IsNullOrEmpty(value))
                            {
                                // Updating is only ever switched on here, never off, and the match
                                // is case-insensitive.
                                if (value.ToLower().Equals("true"))
                                {
                                    Globals.IsUpdateEnabled = true;

                                    // This callback runs on a pool thread; the windows, and the
                                    // channels list that startup fills, belong to the UI thread.
                                    Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        foreach (var pair in channels)
                                        {
                                            if (pair.Value.Window as IScreensaverWindow != null)
                                            {
                                                (pair.Value.Window as IScreensaverWindow).UpdatingEnabled = true;
                                            }
                                        }
                                    }));
                                }
                            }
                        }                   
                    }

                }

                
            }
            catch (Exception )
            {
            }

            if (trackStartup)
            {
                TrackStartup();
            }
            
        }


        private void previewForm_Closed(object sender, EventArgs e)
        {
            // close the preview pane
            System.Windows.Forms.Application.Exit();

            if (Current != null)
                Current.Shutdown();
        }

        private void App_Exit(object sender, ExitEventArgs e)
        {
            
            try
            {
                LogWriter.Instance.FlushLog();
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex.Message,false);
                LogWriter.Instance.WriteToLog(ex.StackTrace,false);
            }
        }


        internal static void Close()
        {
            try
            {
                // Guards against re-entry, since Close() can be reached from startup failures and
                // from windows. Later calls do nothing; the first one shuts down even when the
                // update check or dialog fails.
                if (!CloseHandlerRunning)
                {
                    CloseHandlerRunning = true;
                    try
                    {
                        LogWriter.Instance.WriteToLog("Close() called", true);

                        // settings is null when Close() runs before it is loaded, for example with
                        // no arguments or after a failed watchdog wait.
                        if (Globals.IsUpdateEnabled && settings != null && settings.AutoUpdates)
                        {
                            if (Updater.IsUpdateAvailable())
                            {
                                var updateDialog = new UpdateFound()
                                                           {
                                                               Owner = PrimaryChannel == null ? null : PrimaryChannel.Window,
                                                               Topmost = true
                                                           };
                                var res = updateDialog.ShowDialog();

                                // ShowDialog returns null or false when the user does not accept.
                                // Both count as declining.
                                if (res.HasValue && res.Value == true)
                                {
                                    LogWriter.Instance.WriteToLog("Checking for updates", true);
                                    Updater.CheckForUpdates();
                                    LogWriter.Instance.WriteToLog("Update checking finished",true);
                                }
                                else
                                {
                                    if (settings != null)
                                    {
                                        // Declining turns automatic updates off and saves that, so
                                        // the prompt does not appear on later runs.
                                        settings.AutoUpdates = false; // annoying each run
                                        settings.Save(ScreensaverSettings.SettingsFile);
                                    }
                                }


                            }
                            
                        }
                    }
                    finally
                    {
                        if (Current != null)
                        {
                            Current.Shutdown();    
                        }
                    }
                }
            }
            catch(Exception e)
            {
                LogWriter.Instance.WriteToLog(e.Message,false);
                LogWriter.Instance.WriteToLog(e.StackTrace,false);
            }
        }

        #endregion

        /// <summary>
        /// Defaults to screensaver mode, so an unhandled exception before the arguments are parsed
        /// still triggers Restart().
        /// </summary>
        private static string firstArgs = "s";

        private void winWPFContent_Disposed(object sender, EventArgs e)
        {
            // Closing either preview host closes the other and then the app.
            if (previewForm != null)
            {
                previewForm.Close();
            }

            // close everything if the preview window is closed - this will occur when setting up the screensaver
            if (previewWindow != null)
            {
                previewWindow.Close();
            }

            // close the app
            if (Current != null)
                Current.Shutdown();
            
        }

        /// <summary>
        /// Validates server certificates
        /// </summary>
        /// <returns>true if the certificate has no policy errors, false to treat as error</returns>
        private bool CheckCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // ServicePointManager applies this callback process-wide, so every HTTPS request made
            // by the app accepts only certificates with no policy errors.
            return sslPolicyErrors == SslPolicyErrors.None;
        }




    }
}
