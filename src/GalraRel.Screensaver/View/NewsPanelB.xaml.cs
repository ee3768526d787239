/*
 * WPF user control that shows one news article's headline and small image. When loaded it can play
 * fade-in, slide-right and fade-out storyboards. Completion is reported through three callbacks:
 * the first after fade-out, the second after slide-right and the third after fade-in. Clicking the
 * control opens the article's url in a browser and closes the application. Colors come from the
 * view model; the foreground is a frozen copy.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using GalraRel.Screensaver.Logging;
using GalraRel.Screensaver.Model;
using GalraRel.Screensaver.Utils;
using GalraRel.Storage;
using System.IO.IsolatedStorage;

namespace GalraRel.Screensaver.View
{
    /// <summary>
    /// Interaction logic for NewsPanelB.xaml
    /// </summary>
    public partial class NewsPanelB : UserControl, INewsPanel, IDisposable
    {
        internal article _article;
        /// <summary>
        /// The article as passed in; _article is a clone used for display and the click link.
        /// </summary>
        internal article _originalArticle;

        public enum AnimationEnum
        {
            None,
            FadeIn,
            SlideRight,
            FadeOut
        }
        
        /// <summary>
        /// Each callback is raised by the completion handler of one animation, not in the order of
        /// their names.
        /// </summary>
        public AnimationFinished OnFirstAnimationFinished;
        public AnimationFinished OnSecondAnimationFinished;
        public AnimationFinished OnThirdAnimationFinished;

        /// <summary>
        /// Played in list order by the Loaded handler, but only when Animate is true.
        /// </summary>
        public List<AnimationEnum> Animations { get; set; }
        public bool Animate { get; set; }

        public IViewModel ViewModel { get; set; }

        public NewsPanelB(IViewModel viewModel, article ar)
        {
            try
            {
                InitializeComponent();

                this.ViewModel = viewModel;
                this.Animations = new List<AnimationEnum>();
                this.Animate = true;
                _originalArticle = ar;
                _article = ar.Clone() as article;

                // create a hard copy so that undesireable references are not made
                this._NewsPanelB.Foreground = this.ViewModel.FGColorDark.Clone();
                // The cast requires FGColorDark to be a SolidColorBrush; any other brush throws,
                // and the catch below leaves the control partly set up.
                this.LCKF2.Value = ((SolidColorBrush)this.ViewModel.FGColorDark).Color;

                // Freezing must follow the assignments above, because a frozen Freezable can no
                // longer be changed.
                this._NewsPanelB.Foreground.Freeze();
                this._NewsPanelB.Background.Freeze();
                this.LCKF1.Freeze();
                this.LCKF2.Freeze();
            }
            catch (Exception ex)
            {
                // Construction errors are logged and swallowed, so the caller always gets an
                // instance.
                LogWriter.Instance.WriteToLog(ex.Message, false);
                LogWriter.Instance.WriteToLog(ex.StackTrace, false);
            }
        }

        /// <summary>
        /// Dropping the callbacks means storyboards that complete later no longer call back into
        /// their owner.
        /// </summary>
        public void Dispose()
        {
            OnFirstAnimationFinished = null;
            OnSecondAnimationFinished = null;
            OnThirdAnimationFinished = null;
        }

        /// <summary>
        /// These brushes pass the view model's objects through directly, unlike the frozen copy
        /// used as the control's foreground.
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
        public void RecordVideoPosition()
        {

        }

        public void RestoreVideoPosition()
        {

        }

        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Utils.Utils.LaunchBrowser(_article.url);
            App.Close();
        }

        public void SlideRight()
        {
            Visibility = Visibility.Visible;

            var animation = new ThicknessAnimation();
            // Starts with the control shifted left by its own width while keeping that width. For
            // example, 400 wide starts at margin (-400,0,400,0) and ends at 0, so it slides in
            // from the left.
            animation.From = new Thickness(-1 * ActualWidth, 0, ActualWidth, 0);
            animation.To = new Thickness(0, 0, 0, 0);
            // Every animation here lasts half of Globals.AnimationLength.
            animation.Duration = TimeSpan.FromMilliseconds(Model.Globals.AnimationLength / 2);

            Storyboard.SetTarget(animation, this);
            Storyboard.SetTargetProperty(animation, new PropertyPath(UserControl.MarginProperty));

            var sb = new Storyboard();
            sb.Children.Add(animation);
            sb.Completed += new EventHandler(slideRight_Completed);
            sb.Begin();
        }

        private void slideRight_Completed(object sender, EventArgs e)
        {
            if (OnSecondAnimationFinished != null) OnSecondAnimationFinished(this, new EventArgs());
        }

        public void FadeOut()
        {
            var animation = new DoubleAnimation();
            animation.From = 1.0;
            animation.To = 0.0;
            animation.Duration = TimeSpan.FromMilliseconds(Model.Globals.AnimationLength / 2);

            Storyboard.SetTarget(animation, this);
            Storyboard.SetTargetProperty(animation, new PropertyPath(UserControl.OpacityProperty));

            var sb = new Storyboard();
            sb.Children.Add(animation);
            sb.Completed += new EventHandler(fadeout_Completed);
            sb.Begin();
        }

        public void FadeIn()
        {
            Visibility = Visibility.Visible;
            // Z-index 1 lifts the panel above siblings left at 0, which fadeout_Completed also
            // restores to this panel.
            Panel.SetZIndex(this, 1);
            // Create a DoubleAnimation to animate 
            // the control's Opacity property.
            DoubleAnimation animation = new DoubleAnimation();
            animation.From = 0.0;
            animation.To = 1.0;
            animation.Duration = TimeSpan.FromMilliseconds(Model.Globals.AnimationLength / 2);

            Storyboard.SetTarget(animation, this);
            Storyboard.SetTargetProperty(animation, new PropertyPath(UserControl.OpacityProperty));
            var sb = new Storyboard();
            sb.Children.Add(animation);

            // Register the OnCompleted method event handler.
            sb.Completed += new EventHandler(fadein_Completed);

            // Begin the Animation.
            sb.Begin();
        }

        private void fadein_Completed(object sender, EventArgs e)
        {
            Visibility = Visibility.Visible;
            Panel.SetZIndex(this, 1);
            if (OnThirdAnimationFinished != null) OnThirdAnimationFinished(this, new EventArgs());
        }

        private void fadeout_Completed(object sender, EventArgs e)
        {
            // Collapsed removes the panel from layout once it is invisible.
            Visibility = Visibility.Collapsed;
            Panel.SetZIndex(this, 0);
            if (OnFirstAnimationFinished != null) OnFirstAnimationFinished(this, new EventArgs());
        }

        private void _NewsPanelB_Loaded(object sender, RoutedEventArgs e)
        {
            HeaderBlock.Text = _article.headline;

            // Sets the image between BeginInit and EndInit so the source and visibility change are
            // applied together.
            ImageB.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
            {
                ImageB.BeginInit();
                ImageB.Source = _article.SmallBitmap;
                ImageB.Visibility = Visibility.Visible;
                ImageB.EndInit();
            })
            );


            if (Animate)
            {
                // Each storyboard is begun at once, so several listed animations overlap instead
                // of running one after another.
                foreach (AnimationEnum animation in Animations)
                {
                    switch (animation)
                    {
                        case AnimationEnum.FadeIn:
                            FadeIn();
                            break;
                        case AnimationEnum.SlideRight:
                            SlideRight();
                            break;
                        case AnimationEnum.FadeOut:
                            FadeOut();
                            break;
                    }
                }
            }

        }

        private void VideoB_MediaOpened(object sender, RoutedEventArgs e)
        {

        }
    }
}
