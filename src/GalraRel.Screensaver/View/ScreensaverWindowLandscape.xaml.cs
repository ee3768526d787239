/*
 * Shows a rolling set of news articles in a landscape layout: one large "A" area, bottom "B"
 * panels and right-hand "C" panels, with a banner on top until the first full set appears. The
 * view model raises new-article events; each valid article is cloned into a fixed-size buffer that
 * drops its oldest entry when full. On every later article the buffer is redrawn through a chain
 * of animations in which each step's completion callback starts the next: A slides, then B, then
 * C. The net effect is that each article moves one slot along A → B1 → B2 → C1 → … → C5 and then
 * fades out. Key presses, clicks and, once loaded, losing the foreground close the application
 * through App.Close, unless IsTesting is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using GalraRel.Screensaver.Logging;
using GalraRel.Screensaver.Model;
using GalraRel.Screensaver.Utils;

namespace GalraRel.Screensaver.View
{
    /// <summary>
    /// Interaction logic for ScreensaverWindowLandscape.xaml
    /// </summary>
    public partial class ScreensaverWindowLandscape : System.Windows.Window, IScreensaverWindow
    {
        #region Private Members

        /// <summary>
        /// Set at the end of Window_Loaded; until then a deactivation does not close the
        /// screensaver.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Becomes true only after the first static display and the banner fade have been queued;
        /// until then new articles redraw without animation.
        /// </summary>
        private bool CanAnimate;
        private bool _updatingEnabled;
        /// <summary>
        /// Buffer of cloned articles, oldest at index 0 and newest at the last index, capped at
        /// Globals.ViewArticleCountLandscape. The display code reads indices 0 through 7, so it
        /// needs eight entries.
        /// </summary>
        private readonly List<article> localArticles = new List<article>();
        /// <summary>
        /// Guards localArticles between AddNewLocalArticle and the methods that read entries to
        /// build panels.
        /// </summary>
        private readonly Object LocalArticlesLock = new Object();
        /// <summary>
        /// True until the buffer first reaches its cap; that event triggers the one-time static
        /// layout and banner fade.
        /// </summary>
        private bool FirstRun = true;

        private List<StackPanel> rightPanelList = new List<StackPanel>();

        #endregion

        #region Constructors

        /// <summary>
        /// isPrimaryWindow is only stored in IsPrimaryWindow; nothing else in this class reads it.
        /// </summary>
        public ScreensaverWindowLandscape(IViewModel viewModel, bool isPrimaryWindow = false)
        {
            IsPrimaryWindow = isPrimaryWindow;
            // Must run before any named element such as BannerImage or LocalMiscPanel is touched
            // below, since it creates them.
            InitializeComponent();

            BannerImage.Opacity = 1;
            // Has to be assigned before the brush properties are used in the next statements,
            // because each one reads straight through ViewModel.
            ViewModel = viewModel;

            // Screensaver window
            MainScreensaverWindow.MiscPanelBorder.BorderBrush = BGColorDark;

            // MiscPanel
            LocalMiscPanel.MainGrid.Background = BGColorDark;

            // the container for the right panels.
            RightGrid.Background = BGColorDark;

            // NewArticleCount panel
            NewArticleCountPanel.CounterBorder.Background = CounterColorDark;
            NewArticleCountPanel.MessageBorder.Background = CounterColorLight;

            // Both handlers marshal onto this window's dispatcher, because the events can arrive
            // on any thread.
            ViewModel.OnNewArticleCountChanged += ViewModel_OnNewArticleCountChanged;
            ViewModel.OnNewArticle += ViewModel_OnNewArticle;


            if (Globals.IsShowingVersion)
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                Version verInfo = asm.GetName().Version;
                VersionTextBlock.Text = string.Format("V{0}.{1}", verInfo.Major, verInfo.Minor);
            }
            else
            {
                VersionTextBlock.Visibility = Visibility.Hidden;
            }

            // Input and focus handlers are attached here, but KeyDown is attached later, in
            // Window_Loaded.
            SetWindowEvents();
            SetPageEvents();
        }

        #endregion

        #region Public Methods and Fields

        /// <summary>
        /// When true, focus, maximize and splash loading are skipped, and window clicks, focus loss
        /// and deactivation do not close the app.
        /// </summary>
        public bool IsTesting { get; set; }

        public IViewModel ViewModel { get; set; }

        /// <summary>
        /// These brush properties hold no state; each read returns the view model's current value.
        /// </summary>
        public Brush BGColorLight
        {
            get { return ViewModel.BGColorLight; }
        }

        public Brush BGColorDark
        {
            get { return ViewModel.BGColorDark; }
        }

        public Brush FGColorDark
        {
            get { return ViewModel.FGColorDark; }
        }

        public Brush CounterColorLight
        {
            get { return ViewModel.CounterColorLight; }
        }

        public Brush CounterColorDark
        {
            get { return ViewModel.CounterColorDark; }
        }

        /// <summary>
        /// Only stored; nothing in this class changes behaviour based on it.
        /// </summary>
        public bool IsPrimaryWindow { get; set; }
        #endregion


        #region Private Methods

        /// <summary>
        /// Close-on-interaction handlers: a mouse down anywhere closes; focus loss, capture loss
        /// and deactivation close only when no window of this app is in the foreground.
        /// </summary>
        private void SetWindowEvents()
        {
            MouseDown += new MouseButtonEventHandler(Window_MouseDown);

            Loaded += Window_Loaded;

            LostFocus += new RoutedEventHandler(MainScreensaverWindow_LostFocus);
            LostMouseCapture += new MouseEventHandler(MainScreensaverWindow_LostMouseCapture);
            Deactivated += new EventHandler(MainScreensaverWindow_Deactivated);
            Closing += new CancelEventHandler(MainScreensaverWindow_Closing);
        }

        /// <summary>
        /// Clicks on the logo or on the new-article counter open the home URL before closing.
        /// </summary>
        private void SetPageEvents()
        {
            LogoGrid.MouseDown += Image_MouseDown;
            NewArticleCountGrid.MouseDown += new MouseButtonEventHandler(NewArticleCountPanel_MouseDown);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// The setter passes the value on to LocalMiscPanel so both stay in step.
        /// </summary>
        public bool UpdatingEnabled
        {
            get { return _updatingEnabled; }
            set
            {
                _updatingEnabled = value;
                LocalMiscPanel.UpdatingEnabled = value;
            }
        }

        /// <summary>
        /// Disposes every NewsPanelA, NewsPanelB or NewsPanelC child before removing all children.
        /// Children of any other type are removed without disposal.
        /// </summary>
        private void ClearPanel(StackPanel panel)
        {
            foreach (object o in panel.Children)
            {
                if (o as NewsPanelA != null)
                {
                    (o as NewsPanelA).Dispose();
                }
                else if (o as NewsPanelB != null)
                {
                    (o as NewsPanelB).Dispose();
                }
                else if (o as NewsPanelC != null)
                {
                    (o as NewsPanelC).Dispose();
                }
            }
            panel.Children.Clear();
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Focus, maximize and the splash image are skipped in testing. The logo, colours and
        /// column widths are applied in every case.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LogWriter.Instance.WriteToLog("DEBUG: Window Loaded", true);
            if (!IsTesting)
            {
                Focus();
                WindowState = WindowState.Maximized;
                SplashImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(ViewModel.SplashLogoUrl));
            }

            LogoImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(ViewModel.LogoUrl));
            LocalMiscPanel.ShareButtonHoverColor = ViewModel.ShareHoverColor;

            var gridWidthConverter = new GridLengthConverter();
            // Applies only as many widths as both lists allow. With three configured widths and
            // five columns, only columns 0–2 change. Each string goes through GridLengthConverter,
            // so values like "Auto" or "2*" work.
            for (int i = 0; i < (ViewModel.TopGridWidths.Count < TopGrid.ColumnDefinitions.Count ? ViewModel.TopGridWidths.Count : TopGrid.ColumnDefinitions.Count); i++)
            {
                TopGrid.ColumnDefinitions[i].Width = (GridLength)gridWidthConverter.ConvertFrom(ViewModel.TopGridWidths[i]);
            }

            LogoGrid.Background = ViewModel.LogoBackground;
            // Raises the banner above the panels and makes it fully opaque. It stays until
            // FadeOutBanner removes it after the first full set of articles.
            BannerImage.SetValue(Grid.ZIndexProperty, 2);
            BannerImage.Visibility = Visibility.Visible;
            BannerImage.Opacity = 1;

            // Need to set window focus to allow KeyDown functionality
            KeyDown += new System.Windows.Input.KeyEventHandler(MainWindow_KeyDown);

            // Set last, so a deactivation during the setup above cannot close the window.
            _loaded = true;
        }

        /// <summary>
        /// While the buffer is below the cap the article is appended. Once full, entries shift one
        /// slot toward index 0, the new article takes the last slot and the evicted oldest one is
        /// disposed. With a cap of 8 and [a0..a7], adding x gives [a1..a7, x] and disposes a0.
        /// </summary>
        private void AddNewLocalArticle(article ar)
        {
            lock (LocalArticlesLock)
            {
                if (localArticles.Count < Globals.ViewArticleCountLandscape)
                {
                    localArticles.Add(ar);
                    return;
                }

                article oldestArticle = localArticles[0];
                for (int i = 1; i < localArticles.Count; ++i)
                {
                    localArticles[i - 1] = localArticles[i];
                }

                localArticles[Globals.ViewArticleCountLandscape - 1] = ar;
                oldestArticle.Dispose();
            }
        }

        /// <summary>
        /// Acts only on the panel's first child, and only if it implements INewsPanel; empty panels
        /// are skipped.
        /// </summary>
        private void RecordVideoPosition(StackPanel containerPanel)
        {
            if (containerPanel.Children.Count > 0)
            {
                if (containerPanel.Children[0] is INewsPanel)
                {
                    (containerPanel.Children[0] as INewsPanel).RecordVideoPosition();
                }
            }
        }

        private void RestoreVideoPosition(StackPanel containerPanel)
        {
            if (containerPanel.Children.Count > 0)
            {
                if (containerPanel.Children[0] is INewsPanel)
                {
                    (containerPanel.Children[0] as INewsPanel).RestoreVideoPosition();
                }
            }
        }

        /// <summary>
        /// Walks every article slot, including the C6 and B0 slots used for fade-outs, and asks
        /// each one to record its video position; RestoreVideoPositions mirrors the same order.
        /// </summary>
        private void RecordVideoPositions()
        {
            RecordVideoPosition(PanelC5);
            RecordVideoPosition(PanelC4);
            RecordVideoPosition(PanelC3);
            RecordVideoPosition(PanelC2);
            RecordVideoPosition(PanelC1);
            RecordVideoPosition(PanelC6);
            RecordVideoPosition(PanelB0);
            RecordVideoPosition(PanelB1);
            RecordVideoPosition(PanelB2);
            RecordVideoPosition(PanelA1);
            RecordVideoPosition(PanelA2);
        }

        private void RestoreVideoPositions()
        {
            RestoreVideoPosition(PanelC5);
            RestoreVideoPosition(PanelC4);
            RestoreVideoPosition(PanelC3);
            RestoreVideoPosition(PanelC2);
            RestoreVideoPosition(PanelC1);
            RestoreVideoPosition(PanelC6);
            RestoreVideoPosition(PanelB0);
            RestoreVideoPosition(PanelB1);
            RestoreVideoPosition(PanelB2);
            RestoreVideoPosition(PanelA1);
            RestoreVideoPosition(PanelA2);
        }

        private void ViewModel_OnNewArticle(object sender, NewArticleEventArgs e)
        {
            // Invoke (not BeginInvoke) blocks the raising thread until the buffer and panels are
            // updated on the UI thread.
            Dispatcher.Invoke(new Action(
                () =>
                {
                    try
                    {
                        // Only validated articles are cloned into the buffer. The redraw below
                        // still runs when the article was skipped or the clone is not an article.
                        if (e.Article.IsValidated)
                        {
                            article art = e.Article.Clone() as article;

                            if (art != null)
                            {
                                AddNewLocalArticle(art);
                            }
                        }

                        if (FirstRun)
                        {
                            // The first time the buffer is full, the static layout and banner fade
                            // are queued. FirstRun is cleared at once, so later articles take the
                            // else branch even before CanAnimate is set.
                            if(localArticles.Count >= Globals.ViewArticleCountLandscape)
                            {
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    DisplayWithoutAnimations();
                                    FadeOutBanner();
                                    CanAnimate = true;
                                }));

                                FirstRun = false;
                            }
                        }
                        else
                        {
                            if (localArticles.Count >= Globals.ViewArticleCountLandscape)
                            {
                                // Articles that arrive before the queued first display has run set
                                // CanAnimate, so they get a static redraw instead of an animation.
                                if (CanAnimate)
                                {
                                    AnimatePanelA();
                                }
                                else
                                {
                                    DisplayWithoutAnimations();
                                }
                            }
                            else
                            {
                                DisplayWithoutAnimations();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Instance.WriteToLog(ex.Message);
                        LogWriter.Instance.WriteToLog(ex.StackTrace);
                    }
                }));
        }

        private void ViewModel_OnNewArticleCountChanged(object sender, NewArticleCountChangedEventArgs e)
        {
            try
            {
                // Counts above 99 are capped in the label: 42 shows "42", while 100 or more shows
                // "99+".
                if (e.Count <= 99)
                {
                    Dispatcher.Invoke(new Action(
                    () =>
                    {
                        NewArticleCountPanel.CounterTextBlock.Text = e.Count.ToString();
                    }));

                }
                else
                {
                    Dispatcher.Invoke(new Action(
                    () =>
                    {
                        NewArticleCountPanel.CounterTextBlock.Text = "99+";
                    }));
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex.Message);
                LogWriter.Instance.WriteToLog(ex.StackTrace);
            }
        }

        /// <summary>
        /// H opens the home URL and then closes; every other key just closes.
        /// </summary>
        private void MainWindow_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            bool bthrowException = false;
            try
            {
                LogWriter.Instance.WriteToLog("Key Pressed: " + e.Key);
                switch (e.Key)
                {
                    case System.Windows.Input.Key.H:
                        // Launch Browser
                        Utils.Utils.LaunchBrowser(ViewModel.HomeUrl);
                        App.Close();
                        break;
                    default:
                        // Exit Screensaver
                        App.Close();
                        break;
                }
            }

            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex.Message);
                LogWriter.Instance.WriteToLog(ex.StackTrace);
            }

            if (bthrowException)
            {
                throw new OutOfMemoryException("Whoooops!");
            }
        }

        #endregion


        /// <summary>
        /// Fades BannerImage from opacity 1 to 0 over one second; when the storyboard completes,
        /// fadeOutBanner_Completed takes the banner out of MainGrid.
        /// </summary>
        private void FadeOutBanner()
        {
            var da = new DoubleAnimation();
            da.From = 1;
            da.To = 0;
            da.Duration = TimeSpan.FromMilliseconds(1000);
            Storyboard.SetTarget(da, BannerImage);
            Storyboard.SetTargetProperty(da, new PropertyPath(OpacityProperty));
            var storyboard = new Storyboard();
            storyboard.Children.Add(da);
            storyboard.Completed += fadeOutBanner_Completed;
            storyboard.Begin();
        }

        /// <summary>
        /// Displays the stuff before any animations are done.
        /// </summary>
        private void DisplayWithoutAnimations()
        {
            // Uses the same article-to-slot mapping as the animated path: [7] to A, [6] to B1, [5]
            // to B2, [4] to C1, [3] to C2, [2] to C3, [1] to C4 and [0] to C5. Each panel has
            // Animate off and no animations. Below the cap nothing is drawn; exceptions are
            // logged, not rethrown.
            try
            {
                lock (LocalArticlesLock)
                {
                    if(localArticles.Count >= Globals.ViewArticleCountLandscape)
                    {
                        PanelA1.BeginInit();
                        PanelA2.BeginInit();

                        // The static path always puts the front panel in PanelA2 and any previous
                        // front panel in PanelA1, whatever their z-order.
                        var container = PanelA2;
                        var parent = PanelA1;

                        if (container.Children.Count > 0)
                        {
                            if (container.Children[0] is NewsPanelA)
                            {
                                var node = container.Children[0] as NewsPanelA;

                                node.Name = "backPanel";

                                node.Animate = false;
                                node.Animations.Clear();
                                ClearPanel(container);

                                ClearPanel(parent);
                                parent.Children.Add(node);
                            }
                        }



                        // create a new front panel
                        ClearPanel(container);
                        // Index 7 is the newest article once the buffer holds eight, so the large
                        // A area always shows the latest one.
                        var newPanel = new NewsPanelA(ViewModel, localArticles[7]);


                        // Sizes come from the container's current ActualWidth/ActualHeight, so
                        // this relies on layout having run; a panel not yet laid out gives zero.
                        newPanel.Width = container.ActualWidth;
                        newPanel.Height = container.ActualHeight;
                        newPanel.Name = "frontPanel";
                        newPanel.Animate = false;
                        newPanel.Animations.Clear();

                        // add to the container
                        container.Children.Add(newPanel);


                        PanelA1.EndInit();
                        PanelA2.EndInit();

                        // Puts the B slots on the same z-level as each other.
                        PanelB1.SetValue(Panel.ZIndexProperty, 1);
                        PanelB2.SetValue(Panel.ZIndexProperty, 1);
                        PanelB0.SetValue(Panel.ZIndexProperty, 1);


                        PanelB1.BeginInit();
                        ClearPanel(PanelB1);
                        NewsPanelB newB1 = new NewsPanelB(ViewModel, localArticles[6]);


                        newB1.Name = "bottomPanel1";
                        newB1.Animate = false;
                        newB1.Animations.Clear();

                        // add to the container
                        newB1.Width = PanelB1.ActualWidth;
                        newB1.Height = PanelB1.ActualHeight;
                        PanelB1.Children.Add(newB1);
                        PanelB1.EndInit();

                        PanelB2.BeginInit();
                        ClearPanel(PanelB2);
                        NewsPanelB newB2 = new NewsPanelB(ViewModel, localArticles[5]);

                        newB2.Name = "bottomPanel2";
                        newB2.Animate = false;
                        newB2.Animations.Clear();

                        // add to the container
                        newB2.Width = PanelB2.ActualWidth;
                        newB2.Height = PanelB2.ActualHeight;
                        PanelB2.Children.Add(newB2);
                        PanelB2.EndInit();




                        PanelC1.SetValue(Panel.ZIndexProperty, 1);
                        PanelC2.SetValue(Panel.ZIndexProperty, 1);
                        PanelC3.SetValue(Panel.ZIndexProperty, 1);
                        PanelC4.SetValue(Panel.ZIndexProperty, 1);
                        PanelC5.SetValue(Panel.ZIndexProperty, 1);
                        // C6 sits below C1–C5 (0 against 1). It only hosts the copy of C5's
                        // article that fades out during the animated path.
                        PanelC6.SetValue(Panel.ZIndexProperty, 0);



                        PanelC1.BeginInit();
                        ClearPanel(PanelC1);
                        NewsPanelC newC1 = new NewsPanelC(ViewModel, localArticles[4]);


                        newC1.Name = "rightPanel1";
                        newC1.Animate = false;
                        newC1.Animations.Clear();

                        // add to the container
                        newC1.Width = PanelC1.ActualWidth;
                        newC1.Height = PanelC1.ActualHeight;
                        PanelC1.Children.Add(newC1);
                        PanelC1.EndInit();

                        PanelC2.BeginInit();
                        ClearPanel(PanelC2);
                        NewsPanelC newC2 = new NewsPanelC(ViewModel, localArticles[3]);

                        newC2.Name = "rightPanel2";
                        newC2.Animate = false;
                        newC2.Animations.Clear();

                        // add to the container
                        newC2.Width = PanelC2.ActualWidth;
                        newC2.Height = PanelC2.ActualHeight;
                        PanelC2.Children.Add(newC2);
                        PanelC2.EndInit();




                        PanelC3.BeginInit();
                        ClearPanel(PanelC3);
                        NewsPanelC newC3 = new NewsPanelC(ViewModel, localArticles[2]);

                        newC3.Name = "rightPanel3";
                        newC3.Animate = false;
                        newC3.Animations.Clear();

                        // add to the container
                        newC3.Width = PanelC3.ActualWidth;
                        newC3.Height = PanelC3.ActualHeight;
                        PanelC3.Children.Add(newC3);
                        PanelC3.EndInit();


                        PanelC4.BeginInit();
                        ClearPanel(PanelC4);
                        NewsPanelC newC4 = new NewsPanelC(ViewModel, localArticles[1]);

                        newC4.Name = "rightPanel4";
                        newC4.Animate = false;
                        newC4.Animations.Clear();

                        // add to the container
                        newC4.Width = PanelC4.ActualWidth;
                        newC4.Height = PanelC4.ActualHeight;
                        PanelC4.Children.Add(newC4);
                        PanelC4.EndInit();


                        PanelC5.BeginInit();
                        ClearPanel(PanelC5);
                        NewsPanelC newC5 = new NewsPanelC(ViewModel, localArticles[0]);

                        newC5.Name = "rightPanel5";
                        newC5.Animate = false;
                        newC5.Animations.Clear();

                        // add to the container
                        newC5.Width = PanelC5.ActualWidth;
                        newC5.Height = PanelC5.ActualHeight;
                        PanelC5.Children.Add(newC5);
                        PanelC5.EndInit();
                    }
                }
            }
            catch (Exception exception)
            {
                LogWriter.Instance.WriteToLog(exception.Message);
                LogWriter.Instance.WriteToLog(exception.StackTrace);
            }
        }

    /// <summary>
    /// Starts the animation chain. A's new front panel calls OnPanelAAnimationFinished when its
    /// animation ends, which sets off the B and then C steps. Nothing happens if the buffer is
    /// below the cap.
    /// </summary>
    private void AnimatePanelA()
        {
            lock (LocalArticlesLock)
            {
                if(localArticles.Count >= Globals.ViewArticleCountLandscape)
                {
                    PanelA1.BeginInit();
                    PanelA2.BeginInit();

                    SwitchPanelA(PanelA1, PanelA2, localArticles[7]);

                    PanelA2.EndInit();
                    PanelA1.EndInit();
                }

            }
        }

        private void AnimatePanelB()
        {
            // The B sequence has three steps, each started by the previous panel's completion
            // callback: fade out, slide right, fade in.
            AnimatePanelB_First();
        }

        /// <summary>
        /// After the buffer shift, index 4 holds the article B2 was showing, so B0 shows that
        /// article fading out while B2 is emptied. If B2 is empty, the second step runs at once. If
        /// B2's first child is not a NewsPanelB, nothing happens and the chain stops.
        /// </summary>
        private void AnimatePanelB_First()
        {
            if (PanelB2.Children.Count > 0)
            {
                if (PanelB2.Children[0] is NewsPanelB)
                {
                    lock (LocalArticlesLock)
                    {
                        if(localArticles.Count >= Globals.ViewArticleCountLandscape)
                        {
                            PanelB0.BeginInit();
                            PanelB2.BeginInit();

                            NewsPanelB newB0 = new NewsPanelB(ViewModel, localArticles[4]);
                    

                            newB0.Name = "bottomPanel0";
                            newB0.Animations.Add(NewsPanelB.AnimationEnum.FadeOut);
                            newB0.OnFirstAnimationFinished = OnPanelBFirstAnimationFinished;

                            newB0.Width = PanelB2.ActualWidth;
                            newB0.Height = PanelB2.ActualHeight;
                            ClearPanel(PanelB2);

                            ClearPanel(PanelB0);
                            PanelB0.Children.Add(newB0);
                            PanelB2.EndInit();
                            PanelB0.EndInit();
                        }
                    }
                }
            }
            else
            {
                OnPanelBFirstAnimationFinished(null, null);
            }
        }

        private void AnimatePanelB_Second()
        {
            // B1 is hidden rather than cleared here; AnimatePanelB_Third replaces it after the
            // slide.
            if (PanelB1.Children.Count > 0)
            {
                if (PanelB1.Children[0] is NewsPanelB)
                {
                    PanelB1.BeginInit();
                    (PanelB1.Children[0] as NewsPanelB).Visibility = Visibility.Hidden;
                    PanelB1.EndInit();
                }
            }

            NewsPanelB newB2 = null;
            lock (LocalArticlesLock)
            {
                if(localArticles.Count >= Globals.ViewArticleCountLandscape)
                {

                    PanelB2.BeginInit();
                    ClearPanel(PanelB2);
                    // Index 5 is the article B1 showed before the shift, so it slides into B2. Its
                    // completion starts both the final B step and the C sequence.
                    newB2 = new NewsPanelB(ViewModel, localArticles[5]);
                    newB2.Name = "bottomPanel2";
                    newB2.Animations.Add(NewsPanelB.AnimationEnum.SlideRight);

                    newB2.Width = PanelB2.ActualWidth;
                    newB2.Height = PanelB2.ActualHeight;

                    newB2.OnSecondAnimationFinished = OnPanelBSecondAnimationFinished;
                    PanelB2.Children.Add(newB2);
                    PanelB2.EndInit();
                }
            }
        }

        private void AnimatePanelB_Third()
        {
            lock (LocalArticlesLock)
            {
                if(localArticles.Count >= Globals.ViewArticleCountLandscape)
                {

                    PanelB1.BeginInit();
                    ClearPanel(PanelB1);
                    // Index 6 is the article A showed before the shift, so it now fades into B1.
                    // The completion handler is empty, which ends the B chain.
                    NewsPanelB newB1 = new NewsPanelB(ViewModel, localArticles[6]);
                    newB1.Name = "bottomPanel1";
                    newB1.Animations.Add(NewsPanelB.AnimationEnum.FadeIn);

                    newB1.Width = PanelB1.ActualWidth;
                    newB1.Height = PanelB1.ActualHeight;

                    newB1.OnThirdAnimationFinished = OnPanelBThirdAnimationFinished;
                    PanelB1.Children.Add(newB1);
                    PanelB1.EndInit();

                }
            }
        }

        /// <summary>
        /// Copies the article still shown in C5 into C6 and clears C5, so the oldest article fades
        /// out underneath. The fade-out's completion starts the slide step. If C5 is empty or [1]
        /// is null, the slide step runs at once. If C5 holds something other than a NewsPanelC, the
        /// chain stops.
        /// </summary>
        private void AnimatePanelC_First()
        {
            if (PanelC5.Children.Count > 0 && localArticles[1] != null)
            {
                // if it is static and not animating just
                if (PanelC5.Children[0] is NewsPanelC)
                {
                    PanelC5.BeginInit();
                    PanelC6.BeginInit();

                    NewsPanelC newC6 = new NewsPanelC(ViewModel, (PanelC5.Children[0] as NewsPanelC)._article);

                    newC6.Name = "rightPanel6";
                    newC6.Animations.Add(NewsPanelC.AnimationEnum.FadeOut);
                    newC6.OnFadeOutCompleted = OnPanelCFirstAnimationFinished;

                    newC6.Width = PanelC6.ActualWidth;
                    newC6.Height = PanelC6.ActualHeight;

                    ClearPanel(PanelC5);
                    ClearPanel(PanelC6);
                    PanelC6.Children.Add(newC6);
                    PanelC5.EndInit();
                    PanelC6.EndInit();


                    return;
                }
            }
            else
            {
                OnPanelCFirstAnimationFinished(null, null);
            }
        }

        private void AnimatePanelC_Second()
        {
            lock (LocalArticlesLock)
            {
                if(localArticles.Count>= Globals.ViewArticleCountLandscape)
                {

                    // C1 is hidden, not cleared, so its slot stays blank until AnimatePanelC_Third
                    // fades in its replacement.
                    PanelC1.BeginInit();
                    if (PanelC1.Children.Count > 0)
                    {
                        if (PanelC1.Children[0] is NewsPanelC)
                        {
                            (PanelC1.Children[0] as NewsPanelC).Visibility = Visibility.Hidden;
                        }
                    }
                    PanelC1.EndInit();



                    PanelC2.BeginInit();
                    PanelC3.BeginInit();
                    PanelC4.BeginInit();
                    PanelC5.BeginInit();

                    ClearPanel(PanelC2);
                    // Indices 3 down to 0 hold what C1 to C4 showed before the shift, so each
                    // article slides down one slot. Only C5's panel carries the callback that
                    // starts the next step.
                    NewsPanelC newC2 = new NewsPanelC(ViewModel, localArticles[3]);

                    newC2.Name = "rightPanel2";
                    newC2.Animations.Add(NewsPanelC.AnimationEnum.SlideDown);

                    newC2.Width = PanelC2.ActualWidth;
                    newC2.Height = PanelC2.ActualHeight;

                    PanelC2.Children.Add(newC2);




                    ClearPanel(PanelC3);
                    NewsPanelC newC3 = new NewsPanelC(ViewModel, localArticles[2]);
                    newC3.Name = "rightPanel3";
                    newC3.Animations.Add(NewsPanelC.AnimationEnum.SlideDown);

                    newC3.Width = PanelC3.ActualWidth;
                    newC3.Height = PanelC3.ActualHeight;

                    PanelC3.Children.Add(newC3);




                    ClearPanel(PanelC4);
                    NewsPanelC newC4 = new NewsPanelC(ViewModel, localArticles[1]);
                    newC4.Name = "rightPanel4";
                    newC4.Animations.Add(NewsPanelC.AnimationEnum.SlideDown);

                    newC4.Width = PanelC4.ActualWidth;
                    newC4.Height = PanelC4.ActualHeight;

                    PanelC4.Children.Add(newC4);



                    ClearPanel(PanelC5);
                    NewsPanelC newC5 = new NewsPanelC(ViewModel, localArticles[0]);
                    newC5.Name = "rightPanel5";
                    newC5.Animations.Add(NewsPanelC.AnimationEnum.SlideDown);
                    newC5.OnSlideDownCompleted = OnPanelCSecondAnimationFinished;

                    newC5.Width = PanelC5.ActualWidth;
                    newC5.Height = PanelC5.ActualHeight;

                    PanelC5.Children.Add(newC5);


                    PanelC2.EndInit();
                    PanelC3.EndInit();
                    PanelC4.EndInit();
                    PanelC5.EndInit();
                }
            }
        }

        private void AnimatePanelC_Third()
        {
            lock (LocalArticlesLock)
            {
                if (localArticles.Count >=  Globals.ViewArticleCountLandscape)
                {
                    PanelC1.BeginInit();
                    ClearPanel(PanelC1);
                    // Index 4 is the article B2 showed before the shift, so it fades into C1. The
                    // completion handler is empty, which ends the whole chain until the next
                    // article.
                    NewsPanelC newC1 = new NewsPanelC(ViewModel, localArticles[4]);
                    newC1.Name = "rightPanel1";
                    newC1.Animations.Add(NewsPanelC.AnimationEnum.FadeIn);

                    newC1.OnFadeInCompleted = OnPanelCThirdAnimationFinished;

                    newC1.Width = PanelC1.ActualWidth;
                    newC1.Height = PanelC1.ActualHeight;

                    PanelC1.Children.Add(newC1);
                    PanelC1.EndInit();
                }
            }
        }

        private void AnimatePanelC()
        {
            AnimatePanelC_First();
        }

        #region Animation

        /// <summary>
        /// The completion handlers only start the next step. Each one catches and logs exceptions,
        /// so a failing step stops the chain without reaching the dispatcher.
        /// </summary>
        private void OnPanelAAnimationFinished(object sender, EventArgs e)
        {
            try
            {
                AnimatePanelB();
            }
            catch (Exception exception)
            {
                LogWriter.Instance.WriteToLog(exception.Message);
                LogWriter.Instance.WriteToLog(exception.StackTrace);
            }
        }

        private void OnPanelBFirstAnimationFinished(object sender, EventArgs e)
        {
            try
            {
                AnimatePanelB_Second();
            }
            catch (Exception exception)
            {
                LogWriter.Instance.WriteToLog(exception.Message);
                LogWriter.Instance.WriteToLog(exception.StackTrace);
            }
        }

        private void OnPanelBSecondAnimationFinished(object sender, EventArgs e)
        {
            try
            {
                AnimatePanelB_Third();
                AnimatePanelC();
            }
            catch (Exception exception)
            {
                LogWriter.Instance.WriteToLog(exception.Message);
                LogWriter.Instance.WriteToLog(exception.StackTrace);
            }
        }

        /// <summary>
        /// Last B step; no further action.
        /// </summary>
        private void OnPanelBThirdAnimationFinished(object sender, EventArgs e)
        {
        }

        private void OnPanelCFirstAnimationFinished(object sender, EventArgs e)
        {
            try
            {
                AnimatePanelC_Second();
            }
            catch (Exception exception)
            {
                LogWriter.Instance.WriteToLog(exception.Message);
                LogWriter.Instance.WriteToLog(exception.StackTrace);
            }
        }

        private void OnPanelCSecondAnimationFinished(object sender, EventArgs e)
        {
            try
            {
                AnimatePanelC_Third();
            }
            catch (Exception exception)
            {
                LogWriter.Instance.WriteToLog(exception.Message);
                LogWriter.Instance.WriteToLog(exception.StackTrace);
            }
        }

        /// <summary>
        /// Last C step; no further action.
        /// </summary>
        private void OnPanelCThirdAnimationFinished(object sender, EventArgs e)
        {
        }
        #endregion

        /// <summary>
        /// The panel with the higher ZIndex gets the new front panel; ties and unset values make
        /// panel1 the container. The old front panel is re-added to the other panel with a SlideOut
        /// animation. Only the new front panel reports completion, through OnAnimationFinished.
        /// </summary>
        private void SwitchPanelA(StackPanel panel1, StackPanel panel2, article art)
        {
            StackPanel container;
            StackPanel parent;
            if ((panel2.GetValue(Panel.ZIndexProperty) as int?) > (panel1.GetValue(Panel.ZIndexProperty) as int?))
            {
                container = panel2;
                parent = panel1;
            }
            else
            {
                container = panel1;
                parent = panel2;
            }



            if (container.Children.Count > 0)
            {
                if (container.Children[0] is NewsPanelA)
                {
                    var node = container.Children[0] as NewsPanelA;

                    node.Name = "backPanel";
                    node.Animations.Clear();
                    node.Animations.Add(NewsPanelA.AnimationEnum.SlideOut);
                    ClearPanel(container);

                    ClearPanel(parent);
                    parent.Children.Add(node);
                }
            }

            // create a new front panel
            ClearPanel(container);
            var newPanel = new NewsPanelA(ViewModel, art);
            newPanel.OnAnimationFinished = OnPanelAAnimationFinished;
            newPanel.Width = container.ActualWidth;
            newPanel.Height = container.ActualHeight;
            newPanel.Name = "frontPanel";
            newPanel.Animations.Add(NewsPanelA.AnimationEnum.SlideIn);

            // add to the container
            container.Children.Add(newPanel);
        }


        private void fadeOutBanner_Completed(object sender, EventArgs e)
        {
            // Invoke keeps the removal on the window's dispatcher. Once removed, the banner cannot
            // be faded again by later code.
            Dispatcher.Invoke(new Action(() => MainGrid.Children.Remove(BannerImage)));
        }


        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (IsTesting) return;

            // Close if user clicks anywhere on screen
            App.Close();
        }

        /// <summary>
        /// Losing focus or mouse capture closes the screensaver only when none of its windows is
        /// in the foreground.
        /// </summary>
        void MainScreensaverWindow_LostFocus(object sender, RoutedEventArgs e)
        {
            if (IsTesting) return;

            if (!IsApplicationActive())
            {
                App.Close();
            }
        }

        void MainScreensaverWindow_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (IsTesting) return;

            if (!IsApplicationActive())
            {
                App.Close();
            }
        }

        /// <summary>
        /// The logo and counter clicks both open HomeUrl and close, even when IsTesting is set.
        /// </summary>
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Utils.Utils.LaunchBrowser(ViewModel.HomeUrl);
            App.Close();
        }

        void NewArticleCountPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Utils.Utils.LaunchBrowser(ViewModel.HomeUrl);
            App.Close();
        }

        /// <summary>
        /// Compares the window's Win32 handle from WindowInteropHelper with the handle returned by
        /// NativeMethods.GetForegroundWindow. A null window is never the foreground.
        /// </summary>
        bool IsForegroundWindow(Window wnd)
        {
            if (wnd == null) return false;

            if (NativeMethods.GetForegroundWindow() == new WindowInteropHelper(wnd).Handle)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Returns true when a window of this application is the foreground window.
        /// </summary>
        bool IsApplicationActive()
        {
            // Checks every open window of the application, so focus moving between this app's own
            // screens does not close it.
            foreach (var wnd in Application.Current.Windows.OfType<Window>())
            {
                if (IsForegroundWindow(wnd))
                    return true;
            }
            return false;
        }

        void MainScreensaverWindow_Deactivated(object sender, EventArgs e)
        {
            if (IsTesting) return;

            // _loaded stops a deactivation during startup, before Window_Loaded has run, from
            // closing the screensaver.
            if (_loaded && !IsApplicationActive())
            {
                App.Close();
            }
        }

        /// <summary>
        /// Attached in SetWindowEvents; leaves e.Cancel untouched, so closing goes ahead.
        /// </summary>
        void MainScreensaverWindow_Closing(object sender, CancelEventArgs e)
        {
        }
    }
}
