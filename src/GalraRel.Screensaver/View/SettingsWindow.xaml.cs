/*
 * A WPF dialog that loads the screensaver settings from the settings file and shows them in a
 * slider, a channel combo, two secondary-screen combos and an update checkbox. Each control
 * handler writes its change straight into the loaded settings object. SetSliders pushes the
 * object's values back into the controls, both at startup and after a reset to defaults. The Close
 * button saves the object to the same file. The two secondary-screen combos are kept opposite, so
 * one sits at index 0 while the other sits at index 1.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using System.ServiceProcess;
using System.Reflection;
using GalraRel.Screensaver.Configuration;
using System.Globalization;

namespace GalraRel.Screensaver.View
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Assigned only after InitializeComponent, so every handler that touches it first checks
        /// for null, because control events can fire before it exists.
        /// </summary>
        readonly IScreensaverSettings settings;

        public SettingsWindow()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            Version version = assembly.GetName().Version;

            this.InitializeComponent();
            this.labelVersion.Content = String.Format("Version {0}.{1}", version.Major, version.Minor);

            // All three logos are hidden first so that only the one the switch picks ends up
            // visible and raised above the others.
            this.LogoImageUS.Visibility = System.Windows.Visibility.Hidden;
            this.LogoImageAU.Visibility = System.Windows.Visibility.Hidden;
            this.LogoImageUK.Visibility = System.Windows.Visibility.Hidden;

            // Matches on the full culture name; for example "en-NZ" shows the AU logo, and any
            // culture not listed, including non-English ones, falls through to the UK logo.
            switch (System.Globalization.CultureInfo.CurrentCulture.Name)
            {
                case "en-029":
                case "en-CA":
                case "en-JM":
                case "en-US":
                    Panel.SetZIndex(this.LogoImageUS, 1);
                    this.LogoImageUS.Visibility = System.Windows.Visibility.Visible;
                    break;
                case "en-PH":
                case "en-TT":
                case "en-NZ":
                case "en-AU":
                    Panel.SetZIndex(this.LogoImageAU, 1);
                    this.LogoImageAU.Visibility = System.Windows.Visibility.Visible;
                    break;
                case "en-GB":
                default:
                    Panel.SetZIndex(this.LogoImageUK, 1);
                    this.LogoImageUK.Visibility = System.Windows.Visibility.Visible;
                    break;
            }

            this.settings = ScreensaverSettings.Load(ScreensaverSettings.SettingsFile);

            // Setting control values here can raise the handlers below, which now see a loaded
            // settings object and write the same values back.
            SetSliders();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Saves the in-memory settings, which the handlers have kept in step with the
            // controls, before the window closes.
            this.settings.Save(ScreensaverSettings.SettingsFile);
            this.Close();
        }

        private void btnDefaults_Click(object sender, RoutedEventArgs e)
        {
            // SetDefaults changes only the object; SetSliders then updates the controls, and the
            // file is untouched until Close is clicked.
            this.settings.SetDefaults();
            SetSliders();
        }

        private void SetSliders()
        {
            this.slideRefreshTimeout.Value = this.settings.RefreshTimer;
            this.textBoxRefreshTimeout.Text = this.slideRefreshTimeout.Value.ToString() + "s";
            // The combo holds display labels, so "auhome" selects "Australia", and an unrecognised
            // id selects "U.K.".
            this.comboChannels.SelectedItem = StringToComboValue(this.settings.ChannelId);
            this.checkUpdates.IsChecked = this.settings.AutoUpdates;
            // "sport" puts the second combo at 0 and the third at 1; any other id reverses them. A
            // null id would throw here.
            this.comboSecondScreen.SelectedIndex = this.settings.SecondaryChannelId.Equals("sport") ? 0 : 1;
            this.comboThirdScreen.SelectedIndex = this.settings.SecondaryChannelId.Equals("sport") ? 1 : 0;
        }

        private void slideRefreshTimeout_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The int cast truncates, so a slider value of 12.7 is stored as 12 while the text
            // shows "12.7s".
            this.textBoxRefreshTimeout.Text = this.slideRefreshTimeout.Value.ToString() + "s";

            if (this.settings != null)
            {
                this.settings.RefreshTimer = (int)this.slideRefreshTimeout.Value;
            }
        }

        /// <summary>
        /// Inverse of StringToComboValue; null or unknown labels map to "home".
        /// </summary>
        private string ComboValueToString(string comboValue)
        {
            switch (comboValue)
            {
                case "U.K.":
                    return "home";
                case "U.S.A.":
                    return "ushome";
                case "Australia":
                    return "auhome";
                case "TV & ShowBiz":
                    return "tvshowbiz";
                default:
                    return "home";
            }
        }

        private string StringToComboValue(string value)
        {
            switch (value)
            {
                case "home":
                    return "U.K.";
                case "ushome":
                    return "U.S.A.";
                case "auhome":
                    return "Australia";
                case "tvshowbiz":
                    return "TV & ShowBiz";
                default:
                    return "U.K.";
            }
        }

        /// <summary>
        /// Index 0 on the second combo, or index 1 on the third, stores "sport"; otherwise the
        /// handler stores "tvshowbiz". Setting the other combo to the opposite index re-enters this
        /// handler, which stores the same id. Its write back to this combo matches the current
        /// index, so the recursion stops there.
        /// </summary>
        private void ComboSecondaryScreen_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cb = sender as ComboBox;
            ComboBox otherCombo = null;

            if (cb.Equals(this.comboSecondScreen))
            {
                otherCombo = this.comboThirdScreen;
            }
            else
            {
                otherCombo = this.comboSecondScreen;
            }

            if (cb.SelectedIndex == 0)
            {
                if (this.settings != null)
                {
                    if (cb.Equals(this.comboSecondScreen))
                    {
                        this.settings.SecondaryChannelId = "sport";
                    }
                    else
                    {
                        this.settings.SecondaryChannelId = "tvshowbiz";
                    }
                }

                if (otherCombo != null)
                {
                    otherCombo.SelectedIndex = 1;
                }
            }
            else
            {
                if (this.settings != null)
                {
                    if (cb.Equals(this.comboSecondScreen))
                    {
                        this.settings.SecondaryChannelId = "tvshowbiz";
                    }
                    else
                    {
                        this.settings.SecondaryChannelId = "sport";
                    }
                }

                if (otherCombo != null)
                {
                    otherCombo.SelectedIndex = 0;
                }
            }
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.settings != null)
            {
                // SelectedValue is cast with "as", so a non-string value becomes null and is
                // stored as "home".
                this.settings.ChannelId = ComboValueToString(this.comboChannels.SelectedValue as string);
            }
        }

        private void checkUpdates_Checked(object sender, RoutedEventArgs e)
        {
            // A null IsChecked (indeterminate state) leaves AutoUpdates unchanged.
            if (this.settings != null && this.checkUpdates.IsChecked.HasValue)
            {
                this.settings.AutoUpdates = this.checkUpdates.IsChecked.Value;
            }
        }
    }
}
