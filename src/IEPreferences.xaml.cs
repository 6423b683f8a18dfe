/*
 * Modal preferences dialog. OK saves the general tab and closes, Cancel closes without saving, and
 * Restore Defaults resets the tab without saving.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

namespace iExplorer {
    /// <summary>
    /// Interaction logic for IEPreferences.xaml
    /// </summary>
    internal partial class IEPreferences : Window {

        public IEPreferences() {
            InitializeComponent();
            // Owner ties the dialog to the main window. The check matters because WPF throws if a
            // window is made its own owner.
            if (Application.Current.MainWindow != this) {
                this.Owner = Application.Current.MainWindow;
            }
        }

        public static void ShowPreferences() {
            IEPreferences thePrefs = new IEPreferences();
            thePrefs.ShowDialog();
        }

        /// <summary>
        /// Opens the same dialog, with no separate disk-mount page.
        /// </summary>
        public static void ShowDiskMountPreferences() {
            ShowPreferences();
        }

        private void btn_OK_Click(object sender, RoutedEventArgs e) {
            this.generalTab.SavePreferences();
            this.Close();
        }

        private void btn_Cancel_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }

        private void btn_RestoreDefaults_Click(object sender, RoutedEventArgs e) {
            this.generalTab.RestoreDefaults();
        }
    }
}
