/*
 * A WPF window that gathers the install settings and passes them to CDM_installer.install on the
 * Install button. Any exception is written to the log instead of reaching the user, and the same
 * closing message appears either way. Three more buttons hand straight on to Shutdown.
 */
using System;
using System.Windows;

namespace SPSInstaller
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// SelectedIndex gives 0 for client, 1 for master and 2 for both; with nothing selected it
        /// is -1, and install then writes neither version value.
        /// </summary>
        private void Install_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An empty field is passed as null, as App does with an empty argument.
                CDM_installer.install(path.Text, installMode.SelectedIndex, isDev.IsChecked == true,
                    NullIfEmpty(clientKey.Text), NullIfEmpty(suppliedKey.Text), NullIfEmpty(ip.Text),
                    NullIfEmpty(secondaryIp.Text), NullIfEmpty(idCred.Text), NullIfEmpty(tenId.Text));
            }
            catch (Exception ex)
            {
                log.write("SPSInstaller " + ex.ToString());
            }
            // This runs after success and failure alike, because the catch does not rethrow, so
            // the log is the only place that tells them apart.
            MessageBox.Show(this, "The install has finished. SPSInstaller.log in the temp folder tells how it went.", "SPSInstaller");
        }

        private static string NullIfEmpty(string value)
        {
            return string.IsNullOrEmpty(value) ? null : value;
        }

        private void Restart_Click(object sender, RoutedEventArgs e)
        {
            Shutdown.Restart();
        }

        private void LogOff_Click(object sender, RoutedEventArgs e)
        {
            Shutdown.LogOff();
        }

        private void Shut_Click(object sender, RoutedEventArgs e)
        {
            Shutdown.Shut();
        }
    }
}
