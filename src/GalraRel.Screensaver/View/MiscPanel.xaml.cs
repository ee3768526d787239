/*
 * Code-behind for a panel that holds an update button and two grids, which a share panel can
 * replace. The shared Globals.IsUpdateEnabled flag decides whether the button shows: it is read
 * when the button loads and written by UpdatingEnabled. When the button shows, it is enabled only
 * if Updater reports an update. The share panel is swapped in and out either at once by the click
 * handlers or by fades, whose completion handlers set the final z-order and visibility.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using GalraRel.Screensaver.Model;
using GalraRel.Screensaver.Utils;
using System.Drawing.Imaging;
using GalraRel.Screensaver.Logging;
using GalraRel.Screensaver.View;
using System.Windows.Threading;
using GalraRel.Screensaver.Update;

namespace GalraRel.Screensaver.View
{
    /// <summary>
    /// Interaction logic for MiscPanel.xaml
    /// </summary>
    public partial class MiscPanel : UserControl
    {
        public MiscPanel()
        {
            InitializeComponent();
        }

        public Brush ShareButtonHoverColor { get; set; }

        public void CheckForUpdates()
        {
            // The button stays visible either way; with no update it is only disabled, so it shows
            // but cannot be clicked.
            if (Updater.IsUpdateAvailable())
            {
                UpdateButton.IsEnabled = true;
            }
            else
            {
                UpdateButton.IsEnabled = false;
            }
        }
        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // A true result shuts the application down; Application.Current is checked first
            // because it is null when no WPF Application object exists, and a false result does
            // nothing.
            if (Updater.CheckForUpdates())
            {
                if (Application.Current != null)
                {
                    Application.Current.Shutdown();
                }
            }
        }

        private void UpdateButton_Loaded(object sender, RoutedEventArgs e)
        {
            if (Globals.IsUpdateEnabled)
            {
                UpdateButton.Visibility = Visibility.Visible;
                CheckForUpdates();
            }
            else
            {
                UpdateButton.Visibility = Visibility.Hidden;
            }
        }

        public bool UpdatingEnabled
        {
            // Setter only: it writes the shared global flag that UpdateButton_Loaded in any panel
            // reads later, then applies the change to this button at once without waiting for
            // Loaded.
            set
            {
                Globals.IsUpdateEnabled = value;
                if (value)
                {
                    UpdateButton.Visibility = Visibility.Visible;
                    CheckForUpdates();
                }
                else
                {
                    UpdateButton.Visibility = Visibility.Hidden;
                }
            }
        }

        public void FadeIn()
        {

            sharePanel.Visibility = Visibility.Visible;
            DoubleAnimation fadeIn = new DoubleAnimation();
            fadeIn.From = 0;
            fadeIn.To = 1;
            // Each fade lasts half of Globals.AnimationLength, e.g. 1000 gives a 500 ms fade.
            fadeIn.Duration = TimeSpan.FromMilliseconds(Globals.AnimationLength / 2);
            Storyboard.SetTarget(fadeIn, sharePanel);
            Storyboard.SetTargetProperty(fadeIn, new PropertyPath(UIElement.OpacityProperty));
            Storyboard storyboard = new Storyboard();
            storyboard.Completed += new EventHandler(fadeIn_Completed);
            storyboard.Children.Add(fadeIn);

            storyboard.Begin();
        }

        public void FadeOut()
        {

            DoubleAnimation fadeOut = new DoubleAnimation();
            fadeOut.From = 1;
            fadeOut.To = 0;
            fadeOut.Duration = TimeSpan.FromMilliseconds(Globals.AnimationLength / 2);
            Storyboard.SetTarget(fadeOut, sharePanel);
            Storyboard.SetTargetProperty(fadeOut, new PropertyPath(UIElement.OpacityProperty));
            Storyboard storyboard = new Storyboard();
            storyboard.Completed += new EventHandler(fadeOut_Completed);
            storyboard.Children.Add(fadeOut);
            storyboard.Begin();
        }

        /// <summary>
        /// Runs when the fade-in ends: both grids drop beneath the share panel and are hidden, so
        /// only the share panel stays visible and receives input.
        /// </summary>
        void fadeIn_Completed(object sender, EventArgs e)
        {
            Panel.SetZIndex(Grid0, 0);
            Panel.SetZIndex(Grid1, 0);
            Panel.SetZIndex(sharePanel, 1);
            Grid0.Visibility = Visibility.Hidden;
            Grid1.Visibility = Visibility.Hidden;
            Panel.SetZIndex(sharePanel, 2);
            sharePanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Runs when the fade-out ends and reverses fadeIn_Completed: the grids go back above the
        /// share panel at z-index 1 and become visible, and the share panel, now at opacity 0, is
        /// hidden.
        /// </summary>
        void fadeOut_Completed(object sender, EventArgs e)
        {
            Panel.SetZIndex(Grid0, 1);
            Panel.SetZIndex(Grid1, 1);
            Panel.SetZIndex(sharePanel, 0);
            Grid0.Visibility = Visibility.Visible;
            Grid1.Visibility = Visibility.Visible;
            Panel.SetZIndex(sharePanel, 0);
            sharePanel.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Shows the share panel at once, with the same z-order and visibility steps as
        /// fadeIn_Completed but no animation.
        /// </summary>
        private void ShareButton_OnClick(object sender, RoutedEventArgs e)
        {
            Panel.SetZIndex(Grid0, 0);
            Panel.SetZIndex(Grid1, 0);
            Panel.SetZIndex(sharePanel, 1);
            Grid0.Visibility = Visibility.Hidden;
            Grid1.Visibility = Visibility.Hidden;
            Panel.SetZIndex(sharePanel, 2);
            sharePanel.Visibility = Visibility.Visible;

        }
        /// <summary>
        /// Wired to the share panel's close event; it returns to the grids immediately, matching
        /// fadeOut_Completed without animating.
        /// </summary>
        private void SharePanel_OnCloseClick(object sender, EventArgs e)
        {
            Panel.SetZIndex(Grid0, 1);
            Panel.SetZIndex(Grid1, 1);
            Panel.SetZIndex(sharePanel, 0);
            Grid0.Visibility = Visibility.Visible;
            Grid1.Visibility = Visibility.Visible;
            Panel.SetZIndex(sharePanel, 0);
            sharePanel.Visibility = Visibility.Hidden;

            
        }

    }
    
}
