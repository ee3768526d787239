/*
 * Code-behind for the portrait layout of the misc panel: an update grid whose column widths change
 * with the update setting, and a share panel that replaces Grid0 when opened.
 * Globals.IsUpdateEnabled, shared with other panels, is read when the update button loads and
 * written by UpdatingEnabled, and both paths set the same visibility and column widths. Updater
 * decides whether the button is enabled and, on click, whether the application shuts down.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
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
    /// Interaction logic for MiscPanelPortrait.xaml
    /// </summary>
    public partial class MiscPanelPortrait : UserControl
    {
        public MiscPanelPortrait()
        {
            InitializeComponent();
        }

        public Brush ShareButtonHoverColor { get; set; }
        
        private void Image_MouseLeave(object sender, MouseEventArgs e)
        {

        }
        public void CheckForUpdates()
        {
            // Enabled only when Updater reports an available update; otherwise the button stays
            // visible but disabled.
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
            // because it is null when no WPF Application object exists.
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
                UpdateGrid.Visibility = Visibility.Visible;
                // With updating on, FirstColumn and LastColumn collapse to width 0 and
                // UpdateColumn takes a 2* star share.
                GridLengthConverter gridLengthConverter = new GridLengthConverter();
                FirstColumn.Width = (GridLength)gridLengthConverter.ConvertFrom("0");
                UpdateColumn.Width = (GridLength)gridLengthConverter.ConvertFrom("2*");
                LastColumn.Width = (GridLength)gridLengthConverter.ConvertFrom("0");
                CheckForUpdates();
            }
            else
            {
                // Hidden keeps the grid's layout slot, so the column widths below decide the space
                // instead: FirstColumn 1.5* and LastColumn 1* split the star space 3:2, e.g. 60%
                // and 40% if they are the only star columns.
                UpdateGrid.Visibility = Visibility.Hidden;
                GridLengthConverter gridLengthConverter = new GridLengthConverter();
                FirstColumn.Width = (GridLength)gridLengthConverter.ConvertFrom("1.5*");
                UpdateColumn.Width = (GridLength)gridLengthConverter.ConvertFrom("0");
                LastColumn.Width = (GridLength)gridLengthConverter.ConvertFrom("1*");
            }
        }

        public bool UpdatingEnabled
        {
            set
            {
                // Writes the shared flag first, then repeats the same layout as
                // UpdateButton_Loaded so the change shows without reloading.
                Globals.IsUpdateEnabled = value;
                if (Globals.IsUpdateEnabled)
                {
                    UpdateGrid.Visibility = Visibility.Visible;
                    GridLengthConverter gridLengthConverter = new GridLengthConverter();
                    FirstColumn.Width = (GridLength)gridLengthConverter.ConvertFrom("0");
                    UpdateColumn.Width = (GridLength)gridLengthConverter.ConvertFrom("2*");
                    LastColumn.Width = (GridLength)gridLengthConverter.ConvertFrom("0");
                    CheckForUpdates();
                }
                else
                {
                    UpdateGrid.Visibility = Visibility.Hidden;
                    GridLengthConverter gridLengthConverter = new GridLengthConverter();
                    FirstColumn.Width = (GridLength)gridLengthConverter.ConvertFrom("1.5*");
                    UpdateColumn.Width = (GridLength)gridLengthConverter.ConvertFrom("0");
                    LastColumn.Width = (GridLength)gridLengthConverter.ConvertFrom("1*");
                }
            }
        }

        private void ShareButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Raising sharePanelPortrait above Grid0 and hiding Grid0 leaves only the share panel
            // to show and take input; the close handler below reverses each step.
            Panel.SetZIndex(Grid0, 0);
            Panel.SetZIndex(sharePanelPortrait, 1);
            Grid0.Visibility = Visibility.Hidden;
            sharePanelPortrait.Visibility = Visibility.Visible;

        }
        private void SharePanelPortrait_OnCloseClick(object sender, EventArgs e)
        {
            Panel.SetZIndex(Grid0, 1);
            Panel.SetZIndex(sharePanelPortrait, 0);
            Grid0.Visibility = Visibility.Visible;
            sharePanelPortrait.Visibility = Visibility.Hidden;

            
        }

    }
    
}
