/*
 * A WPF panel that shows one news article's headline and small image, opens the article's link
 * when clicked, and moves itself on or off screen with animations. The constructor takes brush
 * colours from the view model and keeps a clone of the article. When the control loads, it runs
 * the animations queued in Animations. Each animation method builds its own storyboard, and its
 * completion handler sets Visibility and z-order before invoking the matching callback field.
 * Whoever owns the panel assigns those callbacks to learn when a transition has finished, and
 * Dispose clears them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalraRel.Screensaver.Logging;
using GalraRel.Screensaver.Model;
using GalraRel.Screensaver.Utils;
using System.Windows.Media.Animation;
using System.Windows.Media;

namespace GalraRel.Screensaver.View
{
    /// <summary>
    /// Interaction logic for NewsPanelC.xaml
    /// </summary>
    public partial class NewsPanelC : UserControl, INewsPanel, IDisposable
    {
        public enum AnimationEnum { None, FadeIn, SlideDown, FadeOut };

        /// <summary>
        /// A clone of the article passed in; the headline, image and click link all come from this
        /// copy, while _originalArticle keeps the caller's reference.
        /// </summary>
        internal article _article;
        internal article _originalArticle;

        /// <summary>
        /// Plain delegate fields rather than events, so an owner can assign or overwrite them
        /// directly. Each is invoked with this panel as sender once its storyboard completes.
        /// </summary>
        public AnimationFinished OnFadeInCompleted;
        public AnimationFinished OnFadeOutCompleted;
        public AnimationFinished OnSlideDownCompleted;
        public AnimationFinished OnSlideDownFadeOutCompleted;

        /// <summary>
        /// Any exception here is logged rather than thrown. If a background brush is not a
        /// SolidColorBrush, the cast gives null and the colour step throws, so Animations and
        /// _article are left unset.
        /// </summary>
        public NewsPanelC(IViewModel viewModel, article ar)
        {
            try
            {
                InitializeComponent();
                ViewModel = viewModel;
                // Cloning before freezing keeps the view model's own brushes mutable while the
                // panel's copies become immutable.
                GridC1.Background = BGColorLight.Clone();
                GridC1.Background.Freeze();
                _NewsPanelC.Background = BGColorDark.Clone();
                _NewsPanelC.Background.Freeze();
                LCKF1.Value = (BGColorDark as SolidColorBrush).Color;
                LCKF2.Value = (BGColorLight as SolidColorBrush).Color;

                // Starts empty; the owner adds steps before the control loads, and
                // _NewsPanelC_Loaded runs them in list order.
                Animations = new List<AnimationEnum>();
                _originalArticle = ar;

                _article = ar.Clone() as article;
                Animate = true;

                _NewsPanelC.Foreground.Freeze();
                _NewsPanelC.Background.Freeze();
                LCKF1.Freeze();
                LCKF2.Freeze();
            }
            catch (Exception ex)
            {
                LogWriter.Instance.WriteToLog(ex.Message, false);
                LogWriter.Instance.WriteToLog(ex.StackTrace, false);
            }
        }

        public void Dispose()
        {
            OnFadeInCompleted = null;
            OnFadeOutCompleted = null;
            OnSlideDownCompleted = null;
            OnSlideDownFadeOutCompleted = null;
        }

        public List<AnimationEnum> Animations { get; set; }

        public bool Animate { get; set; }

        public IViewModel ViewModel { get; set; }

        /// <summary>
        /// These brushes are read from ViewModel on every access, so ViewModel must be set before
        /// any of them is used.
        /// </summary>
        public Brush BGColorLight
        {
            get
            {
                return ViewModel.BGColorLight;
            }
        }

        public Brush BGColorDark
        {
            get
            {
                return ViewModel.BGColorDark;
            }
        }

        public Brush FGColorDark
        {
            get
            {
                return ViewModel.FGColorDark;
            }
        }

        public Brush CounterColorLight
        {
            get
            {
                return ViewModel.CounterColorLight;
            }
        }

        public Brush CounterColorDark
        {
            get
            {
                return ViewModel.CounterColorDark;
            }
        }

        public void RecordVideoPosition()
        {
        }

        public void RestoreVideoPosition()
        {
        }

        /// <summary>
        /// A click anywhere on the panel opens the article's url and then closes the application.
        /// </summary>
        private void _NewsPanelC_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Utils.Utils.LaunchBrowser(_article.url);
            App.Close();
        }

        public void SlideDown()
        {
            this.Visibility = Visibility.Visible;
            ThicknessAnimation animation = new ThicknessAnimation();
            // A top margin of minus the height and a bottom margin of plus the height move the
            // panel up by its full height without changing its size; for a height of 200 it goes
            // from (0,-200,0,200) to zero.
            animation.From = new Thickness(0, -ActualHeight, 0, ActualHeight);
            animation.To = new Thickness(0, 0, 0, 0);
            animation.Duration = TimeSpan.FromMilliseconds(Globals.AnimationLength/2);
            Storyboard.SetTarget(animation, this);
            Storyboard.SetTargetProperty(animation, new PropertyPath(Control.MarginProperty));
            Storyboard storyboard = new Storyboard();
            storyboard.Completed += SlideDown_Completed;
            storyboard.Children.Add(animation);
            storyboard.Begin();
        }

        private void SlideDown_Completed(object sender, EventArgs e)
        {
            if (OnSlideDownCompleted != null)
            {
                OnSlideDownCompleted(this, new EventArgs());
            }
        }

        public void SlideDownFadeOut()
        {
            this.Visibility = Visibility.Visible;
            ThicknessAnimation animation = new ThicknessAnimation();
            animation.From = new Thickness(0, 0, 0, 0);
            // This is the reverse of SlideDown: the panel moves down by its own height while its
            // opacity falls from 1 to 0 over the same duration.
            animation.To = new Thickness(0, ActualHeight, 0, -ActualHeight);
            animation.Duration = TimeSpan.FromMilliseconds(Globals.AnimationLength / 2);

            DoubleAnimation fadeAnimation = new DoubleAnimation();
            fadeAnimation.From = 1;
            fadeAnimation.To = 0;
            fadeAnimation.Duration = TimeSpan.FromMilliseconds(Globals.AnimationLength / 2);
            Storyboard.SetTarget(animation, this);
            Storyboard.SetTargetProperty(animation, new PropertyPath(Control.MarginProperty));
            Storyboard storyboard = new Storyboard();
            Storyboard.SetTarget(fadeAnimation, this);
            Storyboard.SetTargetProperty(fadeAnimation, new PropertyPath(Control.OpacityProperty));
            // The slide and the fade run on separate storyboards started back to back, and only
            // the fade's Completed raises the callback.
            Storyboard storyboard2 = new Storyboard();
            storyboard.Children.Add(animation);
            storyboard.Begin();
            storyboard2.Children.Add(fadeAnimation);
            storyboard2.Completed += SlideDownFadeOut_Completed;
            storyboard2.Begin();
        }

        private void SlideDownFadeOut_Completed(object sender, EventArgs e)
        {
            this.Visibility = Visibility.Hidden;
            // Z-index 0 places the hidden panel beneath any sibling raised to 1 by
            // FadeIn_Completed.
            Panel.SetZIndex(this, 0);
            if (OnSlideDownFadeOutCompleted != null)
            {
                OnSlideDownFadeOutCompleted(this, new EventArgs());
            }
        }

        public void FadeIn()
        {
            this.Visibility = Visibility.Visible;
            DoubleAnimation animation = new DoubleAnimation();
            animation.From = 0;
            animation.To = 1;
            animation.Duration = TimeSpan.FromMilliseconds(Globals.AnimationLength / 2);
            Storyboard.SetTarget(animation, this);
            Storyboard.SetTargetProperty(animation, new PropertyPath(UserControl.OpacityProperty));
            Storyboard storyboard = new Storyboard();
            storyboard.Children.Add(animation);
            storyboard.Completed += FadeIn_Completed;
            storyboard.Begin();
        }

        private void FadeIn_Completed(object sender, EventArgs e)
        {
            this.Visibility = Visibility.Visible;
            // Raises the panel above siblings left at z-index 0 in the same Panel.
            Panel.SetZIndex(this, 1);
            if (OnFadeInCompleted != null)
            {
                OnFadeInCompleted(this, new EventArgs());
            }
        }

        public void FadeOut()
        {
            DoubleAnimation animation = new DoubleAnimation();
            animation.From = 1;
            animation.To = 0;
            animation.Duration = TimeSpan.FromMilliseconds(Globals.AnimationLength / 2);
            Storyboard.SetTarget(animation, this);
            Storyboard.SetTargetProperty(animation, new PropertyPath(Control.OpacityProperty));
            Storyboard storyboard = new Storyboard();
            storyboard.Children.Add(animation);
            storyboard.Completed += FadeOut_Completed;
            storyboard.Begin();
        }

        private void FadeOut_Completed(object sender, EventArgs e)
        {
            this.Visibility = Visibility.Hidden;
            Panel.SetZIndex(this, 0);
            if (OnFadeOutCompleted != null)
            {
                OnFadeOutCompleted(this, new EventArgs());
            }
        }

		private void _NewsPanelC_Loaded(object sender, RoutedEventArgs e)
        {
            HeaderBlock.Text = _article.headline;
            // Dispatcher.Invoke is synchronous, so the image is set before any animation below
            // starts.
            ImageC.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate ()
            {
                ImageC.BeginInit();
                ImageC.Source = _article.SmallBitmap;
                ImageC.Visibility = Visibility.Visible;
                ImageC.EndInit();
                return;
            }));
            if (Animate)
            {
                // Each method only starts its storyboard and returns, so listing several steps
                // runs them at the same time rather than one after another. None is ignored.
                foreach (AnimationEnum ae in Animations)
                {
                    switch (ae)
                    {
                        case AnimationEnum.FadeIn:
                            FadeIn();
                            break;
                        case AnimationEnum.SlideDown:
                            SlideDown();
                            break;
                        case AnimationEnum.FadeOut:
                            FadeOut();
                            break;
                    }
                }
            }
        }

        private void VideoC_MediaOpened(object sender, RoutedEventArgs e)
        {
        }
    }
}
