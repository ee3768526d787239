/*
 * A news panel that shows one article's headline and large image, slides in from above or out
 * downward, and on a click passes the article's url to Utils.LaunchBrowser and shuts the
 * application down. The constructor keeps the view model and a clone of the article and freezes
 * the colours. When the control loads, the animations listed in Animations run in order if Animate
 * is true. SlideIn reports through OnAnimationFinished, and SlideOut hides the panel when its
 * slide ends.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using GalraRel.Screensaver.Model;
using System.Diagnostics;
using System.Runtime.Serialization.Json;
using GalraRel.Screensaver.Utils;
using GalraRel.Screensaver.Logging;
using GalraRel.Screensaver.View;
using System.Windows.Media.Effects;

namespace GalraRel.Screensaver.View
{
    /// <summary>
    /// Interaction logic for NewsPanelA.xaml
    /// </summary>
    public partial class NewsPanelA : UserControl, INewsPanel, IDisposable
    {
        /// <summary>
        /// Clone of the article passed in, used for the headline, image and link; _originalArticle
        /// keeps the passed reference.
        /// </summary>
        article _article;
        article _originalArticle;

        public AnimationFinished OnAnimationFinished;

        public NewsPanelA(IViewModel viewModel, article ar)
        {
            try
            {
                InitializeComponent();
                
                ViewModel = viewModel;
                // The brush is cloned so that freezing it below leaves the view model's own brush
                // modifiable.
                _NewsPanelA.Foreground = ViewModel.FGColorDark.Clone();
                // LCKF2 must get its value here, before the Freeze calls below make it
                // unchangeable; the cast yields null if FGColorDark is not a SolidColorBrush.
                LCKF2.Value = (ViewModel.FGColorDark as SolidColorBrush).Color;
                Animations = new List<AnimationEnum>();
                Animate = true;
                _originalArticle = ar;
                _article = ar.Clone() as article;

                _NewsPanelA.Foreground.Freeze();
                _NewsPanelA.Background.Freeze();
                LCKF1.Freeze();
                LCKF2.Freeze();
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so the panel can be left partly
                // initialised; if the throw comes before Animate is set, Animate stays false and
                // Loaded runs no animations.
                LogWriter.Instance.WriteToLog(ex.Message, false);
                LogWriter.Instance.WriteToLog(ex.StackTrace, false);
            }
        }

        public void Dispose()
        {
            // Dropping the delegate releases whatever subscribed to it; a slide-in that finishes
            // later then raises nothing.
            OnAnimationFinished = null;
        }

        public enum AnimationEnum
        {
            None,
            SlideIn,
            SlideOut
        }

        public List<AnimationEnum> Animations { get; set; }

        public bool Animate { get; set; }

        public IViewModel ViewModel { get; set; }

        public void RecordVideoPosition() { }
        public void RestoreVideoPosition() { }

        private void _NewsPanelA_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Any mouse button press opens the article URL and then ends the application.
            Utils.Utils.LaunchBrowser(_article.url);
            if (Application.Current != null) Application.Current.Shutdown();


        }

        public void SlideIn()
        {

            Visibility = Visibility.Visible;
            // Z-index 1 draws this panel above one that is sliding out, which SlideOut drops to 0.
            Panel.SetZIndex(this, 1);
            ThicknessAnimation translate = new ThicknessAnimation();
            // ActualHeight is known only after layout, which is why Loaded starts the slides; e.g.
            // with a height of 300 the top margin goes from -300 to 0 and the bottom from 300 to
            // 0, moving the panel down into place.
            translate.From = new Thickness(0, -this.ActualHeight, 0, this.ActualHeight);
            translate.To = new Thickness(0, 0, 0, 0);
            translate.Duration = TimeSpan.FromMilliseconds(Globals.AnimationLength);
            Storyboard.SetTarget(translate, this);
            Storyboard.SetTargetProperty(translate, new PropertyPath(MarginProperty));
            
            Storyboard storyboard = new Storyboard();
            storyboard.Children.Add(translate);

            DoubleAnimation fadeIn = new DoubleAnimation();
            fadeIn.From = 0;
            fadeIn.To = 1;
            fadeIn.Duration = TimeSpan.FromMilliseconds(Globals.AnimationLength);
            Storyboard.SetTarget(fadeIn, this);
            Storyboard.SetTargetProperty(fadeIn, new PropertyPath(OpacityProperty));

            Storyboard storyboard1 = new Storyboard();
            storyboard1.Children.Add(fadeIn);

            DoubleAnimation keepOpacity = new DoubleAnimation();
            keepOpacity.From = 1;
            keepOpacity.To = 1;
            // The hold lasts half the slide, so OnAnimationFinished fires midway: with
            // AnimationLength 1000 it fires at 500 ms, while the slide and fade run on to 1000 ms.
            keepOpacity.Duration = TimeSpan.FromMilliseconds(Globals.AnimationLength/2);

            Storyboard.SetTarget(keepOpacity, this);
            Storyboard.SetTargetProperty(keepOpacity, new PropertyPath(OpacityProperty));

            Storyboard storyboard2 = new Storyboard();
            storyboard2.Children.Add(keepOpacity);
            storyboard2.Completed += new EventHandler(slidein_Completed);

            // The hold starts before the fade, and the fade is composed on top of it, so the fade
            // sets the opacity while the hold still runs to its completion.
            storyboard.Begin();
            storyboard2.Begin();
            storyboard1.Begin(this, HandoffBehavior.Compose);



        }
        private void slidein_Completed(object sender, EventArgs e)
        {
            if (OnAnimationFinished != null)
                OnAnimationFinished(this, new EventArgs());

        }
        public void SlideOut()
        {

            Panel.SetZIndex(this, 0);
            ThicknessAnimation translate = new ThicknessAnimation();
            translate.From = new Thickness(0, 0, 0, 0);
            // The margin moves the panel down by its own height, e.g. a height of 300 gives top
            // 300 and bottom -300, with no fade; the panel is hidden only when the slide
            // completes.
            translate.To = new Thickness(0, this.ActualHeight, 0, -this.ActualHeight);
            translate.Duration = TimeSpan.FromMilliseconds(Globals.AnimationLength);
            Storyboard.SetTarget(translate, this);
            Storyboard.SetTargetProperty(translate, new PropertyPath(MarginProperty));

            Storyboard storyboard = new Storyboard();
            storyboard.Children.Add(translate);
            storyboard.Completed += new EventHandler(fadeout_Completed);

            storyboard.Begin();



        }

        private void fadeout_Completed(object sender, EventArgs e)
        {
            Visibility = Visibility.Hidden;
        }


        private void _NewsPanelA_Loaded(object sender, RoutedEventArgs e)
        {
            HeaderBlock.Text = _article.headline;

            // Loaded runs on the UI thread, and the delegate finishes before Invoke returns, so
            // the image is set before any animation starts.
            ImageA.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(
                () =>
                {
                    ImageA.BeginInit();
                    ImageA.Source = _article.LargeBitmap;
                    ImageA.Visibility = Visibility.Visible;
                    ImageA.EndInit();

                }));


            if (Animate)
            {
                // Entries run in list order, and None matches no case; SlideIn and SlideOut both
                // animate Margin, so if both are listed the later Begin replaces the earlier
                // margin animation.
                foreach (AnimationEnum ae in Animations)
                {
                    switch (ae)
                    {
                        case AnimationEnum.SlideIn:
                            {
                                SlideIn();
                                break;
                            }
                        case AnimationEnum.SlideOut:
                            {
                                SlideOut();
                                break;
                            }
                    }


                }
            }

        }

        private void VideoA_MediaOpened(object sender, RoutedEventArgs e)
        {

        }

    }
}
