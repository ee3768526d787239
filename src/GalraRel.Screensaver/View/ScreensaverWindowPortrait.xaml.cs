/*
 * Runs a full-screen portrait screensaver window that fills a grid of news panels from a rolling
 * buffer of cloned articles, and closes the application on user input or when it loses the
 * foreground. Articles raised by the view model are handled on the UI thread and cloned into the
 * buffer. Once the buffer reaches Globals.ViewArticleCountPortrait, every panel is filled at once
 * and the banner fades out. After that, each arriving article starts a chain of animations: panel
 * A slides in, its completion runs three steps on row B, B's second step starts column C, and C's
 * second step starts column D. Each step is begun by the completion callback of the previous one,
 * so the callbacks alone set the order. The buffer and the panels are shared state, and buffer
 * changes and panel builds take LocalArticlesLock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Reflection;
using GalraRel.Screensaver.Logging;
using GalraRel.Screensaver.Model;
using GalraRel.Screensaver.Utils;
using System.Linq;
using Application = System.Windows.Application;
using Window = System.Windows.Window;
using Image = System.Windows.Controls.Image;
using Orientation = System.Windows.Controls.Orientation;

namespace GalraRel.Screensaver.View
{
    /// <summary>
    /// Interaction logic for ScreensaverWindowPortrait.xaml
    /// </summary>
    public partial class ScreensaverWindowPortrait : Window, IScreensaverWindow
    {

    #region Public Properties
        /// <summary>
        /// Rolling buffer of cloned articles, oldest at index 0 and newest at the end. Buffer
        /// indexes map to fixed grid slots, so the order of this list decides what each panel
        /// shows.
        /// </summary>
        readonly List<article> localArticles = new List<article>();
        /// <summary>
        /// Held around buffer changes and around the reads that build panels from buffer indexes.
        /// Monitor locks are reentrant, so the nested locks on this object in the panel D and C
        /// steps do not deadlock on the same thread.
        /// </summary>
        readonly object LocalArticlesLock = new object();
        /// <summary>
        /// Stays true until the buffer first fills. The first full buffer is shown without
        /// animation; every later article goes through the animated or static refresh path.
        /// </summary>
        private bool FirstRun = true;
        /// <summary>
        /// Set at the end of Window_Loaded; until then the Deactivated handler does not close the
        /// application.
        /// </summary>
        private bool _loaded = false;
        /// <summary>
        /// Becomes true only after the first static display and the banner fade have been queued.
        /// Articles that arrive before that get a static refresh instead of the panel A animation.
        /// </summary>
        private bool CanAnimate = false;
        private bool _updatingEnabled = false;
        private List<StackPanel> rightPanelList = new List<StackPanel>();

        /// <summary>
        /// When true, Window_Loaded skips focusing, maximizing and the splash image, and the
        /// mouse-down, focus, capture and deactivation handlers do not close the application. Key
        /// presses and clicks on the logo or counter still close it.
        /// </summary>
        public bool IsTesting { get; set; }
        public IViewModel ViewModel { get; set; }

        /// <summary>
        /// The setter also pushes the value into LocalMiscPanel, so the two stay in step only when
        /// the value is changed through this property.
        /// </summary>
        public bool UpdatingEnabled 
        {
            get
            {
                return _updatingEnabled;
            }
            set
            {
                _updatingEnabled = value;
                LocalMiscPanel.UpdatingEnabled = value;
            }
        }
        /// <summary>
        /// The colour properties read through ViewModel on every access, so they can be used only
        /// after the constructor has assigned ViewModel.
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
    #endregion Public Properties

    #region Constructor
        /// <summary>
        /// InitializeComponent must run before any named element is touched, and ViewModel must be
        /// assigned before the brush properties are read, because each of them dereferences it.
        /// </summary>
        public ScreensaverWindowPortrait(IViewModel viewModel, bool isPrimaryWindow = false)
        {
            IsPrimaryWindow = isPrimaryWindow;

            InitializeComponent();
            BannerImage.Opacity = 1;

            ViewModel = viewModel;

            MainScreensaverWindowPortrait.MiscPanelBorder.BorderBrush = BGColorDark;
            BottomGrid.Background = BGColorDark;
            LocalMiscPanel.MainGrid.Background = BGColorDark;

            RightGrid.Background = BGColorDark;
            NewArticleCountPanel.CounterBorder.Background = CounterColorDark;
            NewArticleCountPanel.MessageBorder.Background = CounterColorLight;
            LocalMiscPanel.ShareButtonHoverColor = ViewModel.ShareHoverColor;

            // View model events can be raised from any thread; both handlers marshal their work
            // onto the window's dispatcher.
            ViewModel.OnNewArticleCountChanged += ViewModel_OnNewArticleCountChanged;
            ViewModel.OnNewArticle += ViewModel_OnNewArticle;

            // Only the major and minor parts of the executing assembly's version are shown, as "V"
            // followed by major, a dot and minor. The build and revision parts are dropped.
            if (Globals.IsShowingVersion)
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                Version version = assembly.GetName().Version;
                VersionTextBlock.Text = string.Format("V{0}.{1}", version.Major, version.Minor);
            }
            else
            {
                VersionTextBlock.Visibility = Visibility.Hidden;
            }

            // The window-level close handlers and the logo and counter click handlers are wired
            // here. KeyDown is wired only later, in Window_Loaded.
            SetWindowEvents();
            SetPageEvents();
        }

        public bool IsPrimaryWindow { get; set; }

    #endregion Constructor

    #region Private support methods
        private void SetWindowEvents()
        {
            MouseDown += Window_MouseDown;
            Loaded += Window_Loaded;
            LostFocus += MainScreensaverWindow_LostFocus;
            LostMouseCapture += MainScreensaverWindow_LostMouseCapture;
            Deactivated += MainScreensaverWindow_Deactivated;
            Closing +=MainScreensaverWindow_Closing;
        }

        private void SetPageEvents()
        {
            LogoGrid.MouseDown += Image_MouseDown;
            NewArticleCountGrid.MouseDown += NewArticleCountPanel_MouseDown;
        }

        /// <summary>
        /// Runs once the window's visual tree is ready. It applies the view model's logo, layout
        /// widths and background, then enables key handling.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

            // Focus, maximizing and the splash image are skipped under test. The logo and column
            // widths are applied in both modes.
            if (!IsTesting)
            {

                Focus();
                WindowState = WindowState.Maximized;
                SplashImage.Source = new BitmapImage(new Uri(ViewModel.SplashLogoUrl));
            }

            LogoImage.Source = new BitmapImage(new Uri(ViewModel.LogoUrl));

            GridLengthConverter gridLengthConverter = new GridLengthConverter();
            // Only as many columns as both lists have are set. For example, four widths and three
            // columns set columns 0 to 2 and ignore the fourth width; two widths and three columns
            // leave column 2 as declared.
            for (int i=0; i < (ViewModel.TopGridWidths.Count < TopGrid.ColumnDefinitions.Count ? ViewModel.TopGridWidths.Count : TopGrid.ColumnDefinitions.Count); i++)
            {
                // Each entry goes through GridLengthConverter, so it must be a form that converter
                // accepts, such as "Auto", "2*" or a pixel value; anything else throws here.
                TopGrid.ColumnDefinitions[i].Width = (GridLength)gridLengthConverter.ConvertFrom(ViewModel.TopGridWidths[i]);
            }

            LogoGrid.Background = ViewModel.LogoBackground;

            BannerImage.Visibility = Visibility.Visible;
            BannerImage.Opacity = 1;

            // Attaching the key handler only after load means key presses during startup do not
            // close the window.
            KeyDown += MainWindow_KeyDown;

            _loaded = true;
        }


        /// <summary>
        /// Appends a clone while the buffer is below Globals.ViewArticleCountPortrait. Otherwise it
        /// shifts every entry one place left, writes the new article into the last slot and
        /// disposes the evicted one. With nine slots, [a0..a8] plus n becomes [a1..a8, n], and a0
        /// is disposed.
        /// </summary>
        private void AddNewLocalArticle(article ar)
        {
            lock (LocalArticlesLock)
            {
                if (localArticles.Count < Globals.ViewArticleCountPortrait)
                {
                    localArticles.Add(ar);
                }
                else
                {
                    // The evicted entry is kept until the shift and overwrite are done, then
                    // disposed, so nothing in the list still refers to it.
                    article toRemove = localArticles[0];
                    for (int i = 1; i < localArticles.Count; i++)
                    {
                        localArticles[i - 1] = localArticles[i];
                    }
                    localArticles[Globals.ViewArticleCountPortrait - 1] = ar;
                    toRemove.Dispose();
                }
            }
        }

        /// <summary>
        /// Only the first child is checked, since each container holds at most one news panel after
        /// the display and animation code has run. An empty panel or a non-news child is skipped.
        /// </summary>
        private void RecordVideoPosition(StackPanel containerPanel)
        {
            if (containerPanel.Children.Count > 0 && containerPanel.Children[0] is INewsPanel)
            {
                (containerPanel.Children[0] as INewsPanel).RecordVideoPosition();
            }
        }

        private void RestoreVideoPosition(StackPanel containerPanel)
        {
            if (containerPanel.Children.Count > 0 && containerPanel.Children[0] is INewsPanel)
            {
                (containerPanel.Children[0] as INewsPanel).RestoreVideoPosition();
            }
        }

        /// <summary>
        /// Asks every panel's news control to save its video position before panels are rebuilt.
        /// Columns C and D are visited from bottom slot to top, then row B, then the two A slots.
        /// </summary>
        private void RecordVideoPositions()
        {
            RecordVideoPosition(PanelC4);
            RecordVideoPosition(PanelC3);
            RecordVideoPosition(PanelC2);
            RecordVideoPosition(PanelC1);
            RecordVideoPosition(PanelD4);
            RecordVideoPosition(PanelD3);
            RecordVideoPosition(PanelD2);
            RecordVideoPosition(PanelD1);
            RecordVideoPosition(PanelB0);
            RecordVideoPosition(PanelB1);
            RecordVideoPosition(PanelB2);
            RecordVideoPosition(PanelA1);
            RecordVideoPosition(PanelA2);
        }

        /// <summary>
        /// Restores video positions in the same panel order used by RecordVideoPositions.
        /// </summary>
        private void RestoreVideoPositions()
        {
            RestoreVideoPosition(PanelC4);
            RestoreVideoPosition(PanelC3);
            RestoreVideoPosition(PanelC2);
            RestoreVideoPosition(PanelC1);
            RestoreVideoPosition(PanelD4);
            RestoreVideoPosition(PanelD3);
            RestoreVideoPosition(PanelD2);
            RestoreVideoPosition(PanelD1);
            RestoreVideoPosition(PanelB0);
            RestoreVideoPosition(PanelB1);
            RestoreVideoPosition(PanelB2);
            RestoreVideoPosition(PanelA1);
            RestoreVideoPosition(PanelA2);
        }

        /// <summary>
        /// Handles each new article from the view model on the UI thread through a synchronous
        /// Invoke. Any exception is logged, not rethrown, so the view model's raise call is not
        /// interrupted.
        /// </summary>
        private void ViewModel_OnNewArticle(object sender, NewArticleEventArgs e)
        {
            Dispatcher.Invoke((Action)(() =>
            {
                try
                {
                    // Unvalidated articles are not buffered, but the display step below still
                    // runs, so a refresh or animation can start with the existing buffer contents.
                    if (e.Article.IsValidated)
                    {
                        var ar = e.Article.Clone() as article;
                        if (ar != null)
                        {
                            AddNewLocalArticle(ar);
                        }
                    }

                    // On the first full buffer, the static fill, banner fade and enabling of
                    // animation are queued with BeginInvoke, so they run after this handler
                    // returns rather than inside it.
                    if (FirstRun)
                    {
                        if (localArticles.Count >=
                            Globals.ViewArticleCountPortrait)
                        {
                            Dispatcher.BeginInvoke((Action)(() =>
                            {
                                DisplayWithoutAnimations();
                                FadeOutBanner();
                                CanAnimate = true;
                            }));
                            // FirstRun is cleared at once, before the queued work runs. An article
                            // arriving in between therefore takes the later branch and, with
                            // CanAnimate still false, gets a static refresh.
                            FirstRun = false;
                        }
                    }
                    else
                    {
                        // Nothing in the shown code removes entries, so once the buffer has filled
                        // this test stays true. The static call in the inner else then finds the
                        // buffer below threshold and changes nothing.
                        if (localArticles.Count >=
                            Globals.ViewArticleCountPortrait)
                        {
                            // Video positions are saved before panel A is rebuilt, since the
                            // animation path replaces the panels' news controls.
                            RecordVideoPositions();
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

        /// <summary>
        /// Writes the unread count into the counter badge on the UI thread. Values above 99 are
        /// capped, so 150 shows as "99+", while 99 and below show as is.
        /// </summary>
        private void ViewModel_OnNewArticleCountChanged(object sender, NewArticleCountChangedEventArgs e)
        {
            try
            {
                if (e.Count <= 99)
                {
                    Dispatcher.Invoke((Action)(() =>
                        {
                            NewArticleCountPanel.CounterTextBlock.Text = e.Count.ToString();
                        }));
                }
                else
                {
                    Dispatcher.Invoke((Action)(() =>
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
        /// Exits on any key press except NumLock, which is ignored. H first opens the view model's
        /// home URL in a browser and then closes.
        /// </summary>
        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                LogWriter.Instance.WriteToLog("Key Pressed: " + e.Key, true);
                switch (e.Key)
                {
                    case Key.H:
                        Utils.Utils.LaunchBrowser(ViewModel.HomeUrl);
                        App.Close();
                        break;
                    case Key.NumLock:
                        break;
                    default:
                        App.Close();
                        break;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex.Message);
                LogWriter.Instance.WriteToLog(ex.StackTrace);
            }
        }

        /// <summary>
        /// Fades the banner image's opacity from 1 to 0 over one second. The storyboard's Completed
        /// handler then removes the banner from MainGrid.
        /// </summary>
        private void FadeOutBanner()
        {
            DoubleAnimation fadeOut = new DoubleAnimation();
            fadeOut.From = 1;
            fadeOut.To = 0;
            fadeOut.Duration = TimeSpan.FromMilliseconds(1000);
            Storyboard.SetTarget(fadeOut, BannerImage);
            Storyboard.SetTargetProperty(fadeOut, new PropertyPath(UIElement.OpacityProperty));

            Storyboard storyboard = new Storyboard();
            storyboard.Children.Add(fadeOut);
            storyboard.Completed += fadeOutBanner_Completed;
            storyboard.Begin();
        }

        /// <summary>
        /// Fills every panel at once from the buffer with animations turned off. It is used for the
        /// first display and whenever animation is not yet allowed. Exceptions are logged and
        /// swallowed.
        /// </summary>
        private void DisplayWithoutAnimations()
        {
            try
            {
                lock (LocalArticlesLock)
                {
                    // Buffer indexes 0 to 8 are read, so at least nine entries are needed. Panel A
                    // gets index 8, B1 and B2 get 7 and 6, C1 to C3 get 5 to 3, and D1 to D3 get 2
                    // to 0.
                    if (localArticles.Count >= Globals.ViewArticleCountPortrait)
                    {
                        PanelA1.BeginInit();
                        PanelA2.BeginInit();

                        // Assign current panel properties to next panel
                        var containerPanel = PanelA2;
                        var nextPanel = PanelA1;

                        // The panel currently showing in A2 is moved to A1 as the back panel. It
                        // must be detached from A2 before being added to A1, because a WPF element
                        // can have only one parent.
                        if (containerPanel.Children.Count > 0 && containerPanel.Children[0] is NewsPanelA)
                        {
                            var newsPanelA = containerPanel.Children[0] as NewsPanelA;
                            newsPanelA.Name = "backPanel";
                            newsPanelA.Animate = false;
                            newsPanelA.Animations.Clear();
                            ClearPanel(containerPanel);
                            ClearPanel(nextPanel);
                            nextPanel.Children.Add(newsPanelA);
                        }

                        ClearPanel(containerPanel);

                        // Create new panel to display
                        var newPanel = new NewsPanelA(ViewModel, localArticles[8]);
                        // Each news control is sized from its container's ActualWidth and
                        // ActualHeight. These are zero until layout has run, so sizes depend on
                        // the containers having been laid out first.
                        newPanel.Width = containerPanel.ActualWidth;
                        newPanel.Height = containerPanel.ActualHeight;
                        newPanel.Name = "frontPanel";
                        newPanel.Animate = false;
                        newPanel.Animations.Clear();
                        containerPanel.Children.Add(newPanel);

                        PanelA1.EndInit();
                        PanelA2.EndInit();

                        // The B slots are put on the same z level, which the later B animation
                        // steps rely on when stacking B0 over B2.
                        Panel.SetZIndex(PanelB1, 1);
                        Panel.SetZIndex(PanelB2, 1);
                        Panel.SetZIndex(PanelB0, 1);
                        PanelB1.BeginInit();
                        ClearPanel(PanelB1);
                        NewsPanelB newB1 = new NewsPanelB(ViewModel, localArticles[7]);
                        newB1.Name = "bottomPanel1";
                        newB1.Animate = false;
                        newB1.Animations.Clear();
                        newB1.Width = PanelB1.ActualWidth;
                        newB1.Height = PanelB1.ActualHeight;
                        PanelB1.Children.Add(newB1);
                        PanelB1.EndInit();

                        PanelB2.BeginInit();
                        ClearPanel(PanelB2);
                        NewsPanelB newB2 = new NewsPanelB(ViewModel, localArticles[6]);
                        newB2.Name = "bottomPanel2";
                        newB2.Animate = false;
                        newB2.Animations.Clear();
                        newB2.Width = PanelB2.ActualWidth;
                        newB2.Height = PanelB2.ActualHeight;
                        PanelB2.Children.Add(newB2);
                        PanelB2.EndInit();

                        // C4 and D4 sit below the other slots in their columns. The first C and D
                        // animation steps put a fading copy of the bottom panel there.
                        Panel.SetZIndex(PanelC1, 1);
                        Panel.SetZIndex(PanelC2, 1);
                        Panel.SetZIndex(PanelC3, 1);
                        Panel.SetZIndex(PanelC4, 0);
                        PanelC1.BeginInit();
                        ClearPanel(PanelC1);
                        NewsPanelC newC1 = new NewsPanelC(ViewModel, localArticles[5]);
                        newC1.Name = "leftPanel1";
                        newC1.Animate = false;
                        newC1.Animations.Clear();
                        newC1.Width = PanelC1.ActualWidth;
                        newC1.Height = PanelC1.ActualHeight;
                        PanelC1.Children.Add(newC1);
                        PanelC1.EndInit();

                        PanelC2.BeginInit();
                        ClearPanel(PanelC2);
                        NewsPanelC newC2 = new NewsPanelC(ViewModel, localArticles[4]);
                        newC2.Name = "leftPanel2";
                        newC2.Animate = false;
                        newC2.Animations.Clear();
                        newC2.Width = PanelC2.ActualWidth;
                        newC2.Height = PanelC2.ActualHeight;
                        PanelC2.Children.Add(newC2);
                        PanelC2.EndInit();

                        PanelC3.BeginInit();
                        ClearPanel(PanelC3);
                        NewsPanelC newC3 = new NewsPanelC(ViewModel, localArticles[3]);
                        newC3.Name = "leftPanel3";
                        newC3.Animate = false;
                        newC3.Animations.Clear();
                        newC3.Width = PanelC3.ActualWidth;
                        newC3.Height = PanelC3.ActualHeight;
                        PanelC3.Children.Add(newC3);
                        PanelC3.EndInit();

                        Panel.SetZIndex(PanelD1, 1);
                        Panel.SetZIndex(PanelD2, 1);
                        Panel.SetZIndex(PanelD3, 1);
                        Panel.SetZIndex(PanelD4, 0);
                        PanelD1.BeginInit();
                        ClearPanel(PanelD1);
                        NewsPanelC newD1 = new NewsPanelC(ViewModel, localArticles[2]);
                        newD1.Name = "rightPanel1";
                        newD1.Animate = false;
                        newD1.Animations.Clear();
                        newD1.Width = PanelD1.ActualWidth;
                        newD1.Height = PanelD1.ActualHeight;
                        PanelD1.Children.Add(newD1);
                        PanelD1.EndInit();

                        PanelD2.BeginInit();
                        ClearPanel(PanelD2);
                        NewsPanelC newD2 = new NewsPanelC(ViewModel, localArticles[1]);
                        newD2.Name = "rightPanel2";
                        newD2.Animate = false;
                        newD2.Animations.Clear();
                        newD2.Width = PanelD2.ActualWidth;
                        newD2.Height = PanelD2.ActualHeight;
                        PanelD2.Children.Add(newD2);
                        PanelD2.EndInit();

                        PanelD3.BeginInit();
                        ClearPanel(PanelD3);
                        NewsPanelC newD3 = new NewsPanelC(ViewModel, localArticles[0]);
                        newD3.Name = "rightPanel3";
                        newD3.Animate = false;
                        newD3.Animations.Clear();
                        newD3.Width = PanelD3.ActualWidth;
                        newD3.Height = PanelD3.ActualHeight;
                        PanelD3.Children.Add(newD3);
                        PanelD3.EndInit();
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex.Message);
                LogWriter.Instance.WriteToLog(ex.StackTrace);
            }
        }

        /// <summary>
        /// Disposes every NewsPanelA, NewsPanelB or NewsPanelC child, then removes all children.
        /// Other kinds of child are removed without being disposed.
        /// </summary>
        private void ClearPanel(StackPanel panel)
        {
            foreach (var child in panel.Children)
            {
                if (child is NewsPanelA)
                {
                    (child as NewsPanelA).Dispose();
                }
                else if (child is NewsPanelB)
                {
                    (child as NewsPanelB).Dispose();
                }
                else if (child is NewsPanelC)
                {
                    (child as NewsPanelC).Dispose();
                }
            }
            panel.Children.Clear();
        }

        /// <summary>
        /// Starts the animation chain for one new article by swapping panel A's contents.
        /// Completion of the new panel's slide-in then starts row B through
        /// OnPanelAAnimationFinished.
        /// </summary>
        private void AnimatePanelA()
        {
            lock (LocalArticlesLock)
            {
                if (localArticles.Count >= Globals.ViewArticleCountPortrait)
                {
                    PanelA1.BeginInit();
                    PanelA2.BeginInit();

                    // Assign current panel properties to next panel
                    SwitchPanelA(PanelA1, PanelA2, localArticles[8]);

                    PanelA2.EndInit();
                    PanelA1.EndInit();
                }
            }
        }

        private void AnimatePanelB()
        {
            AnimatePanelB_First();
        }


        /// <summary>
        /// First B step: shows a fading panel built from buffer index 5 in B0 and clears B2. The
        /// panel's first-animation callback then moves to the second step.
        /// </summary>
        private void AnimatePanelB_First()
        {
            // An empty B2 skips straight to the second step. If B2 holds something other than a
            // NewsPanelB, or the buffer is short, no callback is set and the chain stops here.
            if (PanelB2.Children.Count > 0)
            {
                if (PanelB2.Children[0] is NewsPanelB)
                {
                    lock (LocalArticlesLock)
                    {
                        if (localArticles.Count >= Globals.ViewArticleCountPortrait)
                        {
                            PanelB0.BeginInit();
                            PanelB2.BeginInit();
                            NewsPanelB newB0 = new NewsPanelB(ViewModel, localArticles[5]);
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

        /// <summary>
        /// Second B step: hides B1's current panel, which the third step replaces, and slides
        /// buffer index 6 into B2. The slide's completion runs the third B step and starts column
        /// C.
        /// </summary>
        private void AnimatePanelB_Second()
        {
            if (PanelB1.Children.Count > 0 && PanelB1.Children[0] is NewsPanelB)
            {
                PanelB1.BeginInit();
                (PanelB1.Children[0] as NewsPanelB).Visibility = Visibility.Hidden;
                PanelB1.EndInit();
            }

            lock (LocalArticlesLock)
            {
                if (localArticles.Count >= Globals.ViewArticleCountPortrait)
                {
                    PanelB2.BeginInit();
                    ClearPanel(PanelB2);
                    NewsPanelB newB2 = new NewsPanelB(ViewModel, localArticles[6]);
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

        /// <summary>
        /// Third B step: fades buffer index 7 into B1. Its completion handler is empty, so row B's
        /// sequence ends here.
        /// </summary>
        private void AnimatePanelB_Third()
        {
            lock (LocalArticlesLock)
            {
                if (localArticles.Count >= Globals.ViewArticleCountPortrait)
                {
                    PanelB1.BeginInit();
                    ClearPanel(PanelB1);
                    NewsPanelB newB1 = new NewsPanelB(ViewModel, localArticles[7]);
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
        /// First D step: copies the article of D3's current panel into D4, which sits below D3, as
        /// a fading panel, and clears D3. The fade's completion then starts the second D step.
        /// </summary>
        private void AnimatePanelD_First()
        {
            if (PanelD3.Children.Count > 0 && localArticles[1] != null)
            {
                if (PanelD3.Children[0] is NewsPanelC)
                {
                    PanelD3.BeginInit();
                    PanelD4.BeginInit();
                    var newD4 = new NewsPanelC(ViewModel, (PanelD3.Children[0] as NewsPanelC)._article);
                    newD4.Name = "rightPanel4";
                    newD4.Animations.Add(NewsPanelC.AnimationEnum.FadeOut);
                    newD4.OnFadeOutCompleted = OnPanelDFirstAnimationFinished;
                    newD4.Width = PanelD4.ActualWidth;
                    newD4.Height = PanelD4.ActualHeight;
                    ClearPanel(PanelD3);
                    ClearPanel(PanelD4);
                    PanelD4.Children.Add(newD4);
                    PanelD3.EndInit();
                    PanelD4.EndInit();
                }
            }
            else
            {
                // An empty D3, or a null entry at buffer index 1, skips directly to the second
                // step.
                OnPanelDFirstAnimationFinished(null, null);
            }
        }

        /// <summary>
        /// First C step: does the same for column C, copying C3's article into a fading panel in
        /// C4, then chaining to the second C step.
        /// </summary>
        private void AnimatePanelC_First()
        {
            if (PanelC3.Children.Count > 0 && localArticles[1] != null)
            {
                if (PanelC3.Children[0] is NewsPanelC)
                {
                    PanelC3.BeginInit();
                    PanelC4.BeginInit();
                    var newC4 = new NewsPanelC(ViewModel, (PanelC3.Children[0] as NewsPanelC)._article);
                    newC4.Name = "rightPanel4";
                    newC4.Animations.Add(NewsPanelC.AnimationEnum.FadeOut);
                    newC4.OnFadeOutCompleted = OnPanelCFirstAnimationFinished;
                    newC4.Width = PanelC4.ActualWidth;
                    newC4.Height = PanelC4.ActualHeight;
                    ClearPanel(PanelC3);
                    ClearPanel(PanelC4);
                    PanelC4.Children.Add(newC4);
                    PanelC3.EndInit();
                    PanelC4.EndInit();
                }
            }
            else
            {
                OnPanelCFirstAnimationFinished(null, null);
            }
        }

        /// <summary>
        /// Second D step: hides D1's current panel and slides buffer indexes 1 and 0 into D2 and
        /// D3. Only D3's slide carries the callback that runs the third step.
        /// </summary>
        private void AnimatePanelD_Second()
        {
            lock (LocalArticlesLock)
            {
                if (localArticles.Count >= Globals.ViewArticleCountPortrait)
                {
                    PanelD1.BeginInit();
                    if (PanelD1.Children.Count > 0 && PanelD1.Children[0] is NewsPanelC)
                    {
                        (PanelD1.Children[0] as NewsPanelC).Visibility = Visibility.Hidden;
                    }
                    PanelD1.EndInit();

                    PanelD2.BeginInit();
                    PanelD3.BeginInit();
                    ClearPanel(PanelD2);
                    NewsPanelC newD2 = null;
                    // This inner lock re-enters the lock already held by the outer block, which
                    // Monitor permits on the same thread.
                    lock (LocalArticlesLock)
                    {
                        newD2 = new NewsPanelC(ViewModel, localArticles[1]);
                    }
                    newD2.Name = "rightPanel2";
                    newD2.Animations.Add(NewsPanelC.AnimationEnum.SlideDown);
                    newD2.Width = PanelD2.ActualWidth;
                    newD2.Height = PanelD2.ActualHeight;
                    PanelD2.Children.Add(newD2);
                    ClearPanel(PanelD3);
                    NewsPanelC newD3 = null;
                    lock (LocalArticlesLock)
                    {
                        newD3 = new NewsPanelC(ViewModel, localArticles[0]);
                    }
                    newD3.Name = "rightPanel3";
                    newD3.Animations.Add(NewsPanelC.AnimationEnum.SlideDown);
                    newD3.OnSlideDownCompleted = OnPanelDSecondAnimationFinished;
                    newD3.Width = PanelD3.ActualWidth;
                    newD3.Height = PanelD3.ActualHeight;
                    PanelD3.Children.Add(newD3);

                    PanelD2.EndInit();
                    PanelD3.EndInit();
                }
            }
        }

        /// <summary>
        /// Third D step: fades buffer index 2 into D1. Its completion handler is empty, which ends
        /// the whole chain for this article.
        /// </summary>
        private void AnimatePanelD_Third()
        {
            lock (LocalArticlesLock)
            {
                if (localArticles.Count >= Globals.ViewArticleCountPortrait)
                {
                    PanelD1.BeginInit();
                    ClearPanel(PanelD1);
                    NewsPanelC newD1 = new NewsPanelC(ViewModel, localArticles[2]);
                    newD1.Name = "rightPanel1";
                    newD1.Animations.Add(NewsPanelC.AnimationEnum.FadeIn);
                    newD1.OnFadeInCompleted = OnPanelDThirdAnimationFinished;
                    newD1.Width = PanelD1.ActualWidth;
                    newD1.Height = PanelD1.ActualHeight;
                    PanelD1.Children.Add(newD1);
                    PanelD1.EndInit();
                }
            }
        }

        /// <summary>
        /// Second C step: hides C1's current panel and slides buffer indexes 4 and 3 into C2 and
        /// C3. C3's slide completion runs the third C step and starts column D.
        /// </summary>
        private void AnimatePanelC_Second()
        {
            lock (LocalArticlesLock)
            {
                if (localArticles.Count >= Globals.ViewArticleCountPortrait)
                {
                    PanelC1.BeginInit();
                    if (PanelC1.Children.Count > 0 && PanelC1.Children[0] is NewsPanelC)
                    {
                        (PanelC1.Children[0] as NewsPanelC).Visibility = Visibility.Hidden;
                    }
                    PanelC1.EndInit();

                    PanelC2.BeginInit();
                    PanelC3.BeginInit();
                    ClearPanel(PanelC2);
                    NewsPanelC newC2 = null;
                    lock (LocalArticlesLock)
                    {
                        newC2 = new NewsPanelC(ViewModel, localArticles[4]);
                    }
                    newC2.Name = "rightPanel2";
                    newC2.Animations.Add(NewsPanelC.AnimationEnum.SlideDown);
                    newC2.Width = PanelC2.ActualWidth;
                    newC2.Height = PanelC2.ActualHeight;
                    PanelC2.Children.Add(newC2);
                    ClearPanel(PanelC3);
                    NewsPanelC newC3 = null;
                    lock (LocalArticlesLock)
                    {
                        newC3 = new NewsPanelC(ViewModel, localArticles[3]);
                    }
                    newC3.Name = "rightPanel3";
                    newC3.Animations.Add(NewsPanelC.AnimationEnum.SlideDown);
                    newC3.OnSlideDownCompleted = OnPanelCSecondAnimationFinished;
                    newC3.Width = PanelC3.ActualWidth;
                    newC3.Height = PanelC3.ActualHeight;
                    PanelC3.Children.Add(newC3);

                    PanelC2.EndInit();
                    PanelC3.EndInit();
                }
            }
        }

        /// <summary>
        /// Third C step: fades buffer index 5 into C1. Its completion handler is empty; column D is
        /// started from the second C step instead.
        /// </summary>
        private void AnimatePanelC_Third()
        {
            lock (LocalArticlesLock)
            {
                if (localArticles.Count >= Globals.ViewArticleCountPortrait)
                {
                    PanelC1.BeginInit();
                    ClearPanel(PanelC1);
                    NewsPanelC newC1 = new NewsPanelC(ViewModel, localArticles[5]);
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

        /// <summary>
        /// The chain handlers each run one step inside try/catch and log any failure. A failing
        /// step is not rethrown, but the steps after it do not start.
        /// </summary>
        private void OnPanelAAnimationFinished(object sender, EventArgs e)
        {
            try
            {
                AnimatePanelB();
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex.Message);
                LogWriter.Instance.WriteToLog(ex.StackTrace);
            }
        }

        private void OnPanelBFirstAnimationFinished(object sender, EventArgs e)
        {
            try
            {
                AnimatePanelB_Second();
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex.Message);
                LogWriter.Instance.WriteToLog(ex.StackTrace);
            }
        }

        /// <summary>
        /// Row B's final fade and column C's first step start together, so they run side by side.
        /// </summary>
        private void OnPanelBSecondAnimationFinished(object sender, EventArgs e)
        {
            try
            {
                AnimatePanelB_Third();
                AnimatePanelC();
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex.Message);
                LogWriter.Instance.WriteToLog(ex.StackTrace);
            }
        }

        private void OnPanelBThirdAnimationFinished(object sender, EventArgs e)
        {
        }

        private void OnPanelCFirstAnimationFinished(object sender, EventArgs e)
        {
            try
            {
                AnimatePanelC_Second();
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex.Message);
                LogWriter.Instance.WriteToLog(ex.StackTrace);
            }
        }

        private void OnPanelCSecondAnimationFinished(object sender, EventArgs e)
        {
            try
            {
                AnimatePanelC_Third();
                AnimatePanelD_First();
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex.Message);
                LogWriter.Instance.WriteToLog(ex.StackTrace);
            }
        }

        private void OnPanelCThirdAnimationFinished(object sender, EventArgs e)
        {
        }

        private void OnPanelDFirstAnimationFinished(object sender, EventArgs e)
        {
            try
            {
                AnimatePanelD_Second();
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex.Message);
                LogWriter.Instance.WriteToLog(ex.StackTrace);
            }
        }

        private void OnPanelDSecondAnimationFinished(object sender, EventArgs e)
        {
            try
            {
                AnimatePanelD_Third();
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex.Message);
                LogWriter.Instance.WriteToLog(ex.StackTrace);
            }
        }

        private void OnPanelDThirdAnimationFinished(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Replaces panel A's contents with a new panel for the given article. The container is
        /// whichever of the two panels has the higher z-index, and a tie picks panel1.
        /// </summary>
        private void SwitchPanelA(StackPanel panel1, StackPanel panel2, article art)
        {
            StackPanel containerPanel = null;
            StackPanel nextPanel = null;

            if (Panel.GetZIndex(panel2) > Panel.GetZIndex(panel1))
            {
                containerPanel = panel2;
                nextPanel = panel1;
            }
            else
            {
                containerPanel = panel1;
                nextPanel = panel2;
            }

            // The current front panel is moved to the other slot and given the SlideOut animation.
            // Its video position is recorded before the move and restored after it.
            if (containerPanel.Children.Count > 0 && containerPanel.Children[0] is NewsPanelA)
            {
                var newsPanelA = containerPanel.Children[0] as NewsPanelA;
                newsPanelA.RecordVideoPosition();
                newsPanelA.Name = "backPanel";
                newsPanelA.Animations.Clear();
                newsPanelA.Animations.Add(NewsPanelA.AnimationEnum.SlideOut);
                ClearPanel(containerPanel);
                ClearPanel(nextPanel);
                nextPanel.Children.Add(newsPanelA);
                newsPanelA.RestoreVideoPosition();
            }

            ClearPanel(containerPanel);

            // Create new panel to display
            var newPanel = new NewsPanelA(ViewModel, art);
            // Only the new front panel carries the completion callback, so row B starts when its
            // SlideIn ends, not when the old panel's SlideOut ends.
            newPanel.OnAnimationFinished = OnPanelAAnimationFinished;
            newPanel.Width = containerPanel.ActualWidth;
            newPanel.Height = containerPanel.ActualHeight;
            newPanel.Name = "frontPanel";
            newPanel.Animations.Add(NewsPanelA.AnimationEnum.SlideIn);
            containerPanel.Children.Add(newPanel);
        }

        /// <summary>
        /// Removes the banner from the tree once its fade ends. It goes through the dispatcher,
        /// which is a direct call when already on the UI thread.
        /// </summary>
        private void fadeOutBanner_Completed(object sender, EventArgs e)
        {
            Dispatcher.Invoke((Action)(() =>
                {
                    MainGrid.Children.Remove(BannerImage);
                }));
        }

    #endregion
        /// <summary>
        /// Any mouse click on the window closes the application unless testing.
        /// </summary>
        private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (IsTesting)
            {
                return;
            }

            App.Close();
        }

        /// <summary>
        /// Closes only when none of the application's windows is in the foreground.
        /// </summary>
        private void MainScreensaverWindow_LostFocus(object sender, RoutedEventArgs e)
        {
            // The focus may have moved to another window of this application, such as one on
            // another screen, so the window closes only when none of them is in the foreground.
            if (IsTesting)
            {
                return;
            }

            if (!IsApplicationActive())
            {
                App.Close();
            }
        }

        /// <summary>
        /// Uses the same rule as LostFocus: losing mouse capture closes only when no window of this
        /// application is in the foreground.
        /// </summary>
        void MainScreensaverWindow_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (IsTesting)
            {
                return;
            }

            if (!IsApplicationActive())
            {
                App.Close();
            }
        }

        /// <summary>
        /// Clicking the logo opens the home URL and exits. The counter click handler below does the
        /// same.
        /// </summary>
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Utils.Utils.LaunchBrowser(ViewModel.HomeUrl);
            App.Close();
        }

        private void NewArticleCountPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Utils.Utils.LaunchBrowser(ViewModel.HomeUrl);
            App.Close();
        }


        /// <summary>
        /// Compares the native foreground window handle with this WPF window's HWND. A window whose
        /// handle has not been created yet has a zero handle and does not match a real foreground
        /// window.
        /// </summary>
        private bool IsForegroundWindow(Window wnd)
        {
            if (wnd == null)
            {
                return false;
            }

            if (NativeMethods.GetForegroundWindow() == new WindowInteropHelper(wnd).Handle)
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// Returns true when an open window of this application is the foreground window.
        /// </summary>
        private bool IsApplicationActive()
        {
            // Checks every window the current Application owns, not just this one, so switching
            // between screensaver windows does not count as leaving the application.
            foreach (var wnd in Application.Current.Windows.OfType<Window>())
            {
                if (IsForegroundWindow(wnd))
                {
                    return true;
                }
            }

            return false;            
        }

        private void MainScreensaverWindow_Deactivated(object sender, EventArgs e)
        {
            // This happens quite a bit at startup, and main window shouldn't close at that point anyway. 
            if (IsTesting)
            {
                return;
            }

            // Deactivation before Window_Loaded has finished is ignored, even when another
            // application is in front.
            if (_loaded && !IsApplicationActive())
            {
                App.Close();
            }
        }

        private void MainScreensaverWindow_Closing(object sender, CancelEventArgs e)
        {
        }
    }
}
