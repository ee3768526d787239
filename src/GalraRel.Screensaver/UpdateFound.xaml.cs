using System.Windows;

namespace GalraRel.Screensaver
{
    /// <summary>
    /// Interaction logic for UpdateFound.xaml. ShowDialog() is true only when the user chooses to
    /// install; the cancel button and closing the window give false.
    /// </summary>
    public partial class UpdateFound : Window
    {
        public UpdateFound()
        {
            InitializeComponent();
        }

        private void btnInstall_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
