/*
 * A portrait panel of share buttons. Each share button logs the click, opens the matching share
 * URL from Globals in a browser and closes the application. The close button does not close the
 * application; it raises CloseClick so the owner can hide the panel.
 */
using System;
using System.Windows;
using GalraRel.Screensaver.Logging;
using GalraRel.Screensaver.Model;
using GalraRel.Screensaver.Utils;
using System.Windows.Controls;

namespace GalraRel.Screensaver.View
{
    /// <summary>
    /// Interaction logic for SharePanelPortrait.xaml
    /// </summary>
    public partial class SharePanelPortrait : UserControl
    {
        /// <summary>
        /// Raised only by the close button, with this panel as sender. There are no other
        /// subscribers unless the owner adds one.
        /// </summary>
        public event EventHandler<EventArgs> CloseClick;

        public SharePanelPortrait()
        {
            InitializeComponent();
        }

        private void btnFacebook_Click(object sender, RoutedEventArgs e)
        {
            LogWriter.Instance.WriteToLog("btnFacebook_Click called", true);
            Utils.Utils.LaunchBrowser(Globals.FacebookShareUrl);
            App.Close();
        }

        private void btnTwitter_Click(object sender, RoutedEventArgs e)
        {
            LogWriter.Instance.WriteToLog("btnTwitter_Click called", true);
            Utils.Utils.LaunchBrowser(Globals.TwitterShareUrl);
            App.Close();
        }

        private void btnGPlus_Click(object sender, RoutedEventArgs e)
        {
            LogWriter.Instance.WriteToLog("btnGPlus_Click called", true);
            Utils.Utils.LaunchBrowser(Globals.GPlusShareUrl);
            App.Close();
        }

        private void btnEmail_Click(object sender, RoutedEventArgs e)
        {
            LogWriter.Instance.WriteToLog("btnEmail_Click called", true);
            Utils.Utils.LaunchBrowser(Globals.EmailShareUrl);
            App.Close();
        }

        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        private void BtnClose_OnClick(object sender, RoutedEventArgs e)
        {
            if (CloseClick != null)
            {
                CloseClick(this, new EventArgs());
            }
        }

    }
}
