/*
 * Share panel: each share button logs its click, opens the matching share address from Globals in
 * the browser and then calls App.Close. The close button does not close the app itself; it only
 * raises CloseClick so the host decides what happens.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GalraRel.Screensaver.Logging;
using GalraRel.Screensaver.Utils;
using GalraRel.Screensaver.Model;

namespace GalraRel.Screensaver.View
{
    /// <summary>
    /// Interaction logic for SharePanel.xaml
    /// </summary>
    public partial class SharePanel : UserControl
    {
        #region events
        /// <summary>
        /// Raised only by the close button, with this panel as sender and empty event arguments.
        /// </summary>
        public event EventHandler<EventArgs> CloseClick;
        #endregion

        public SharePanel()
        {
            this.InitializeComponent();
        }

        private void btnFacebook_Click(object sender, RoutedEventArgs e)
        {
            LogWriter.Instance.WriteToLog("btnFacebook_Click called", true);
            // The browser launch comes before App.Close, so the share address is opened before the
            // app is told to close.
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


        private void BtnClose_OnClick(object sender, RoutedEventArgs e)
        {
            // Without subscribers the event is null, so this check keeps the click from throwing.
            if (this.CloseClick != null)
            {
                this.CloseClick(this, new EventArgs());
            }
        }
    }
}
