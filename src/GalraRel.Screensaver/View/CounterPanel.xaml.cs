/*
 * A WPF user control whose code-behind holds only the constructor; everything it shows and does
 * comes from its XAML markup, which InitializeComponent loads and connects to this class.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using GalraRel.Screensaver.Model;
using System.Runtime.Serialization.Json;
using GalraRel.Screensaver.Utils;
using GalraRel.Screensaver.Logging;
using GalraRel.Screensaver.View;
using System.Windows.Threading;
using System.Windows.Media.Effects;

namespace GalraRel.Screensaver.View
{
    /// <summary>
    /// Interaction logic for CounterPanel.xaml
    /// </summary>
    public partial class CounterPanel : UserControl
    {
        public CounterPanel()
        {
            InitializeComponent();
        }


    }
}
