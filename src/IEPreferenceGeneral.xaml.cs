/*
 * Lets the user turn the startup update check on or off. The constructor reads the checkbox from
 * the stored setting. RestoreDefaults only ticks the box; nothing is written until SavePreferences
 * stores and persists it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using iExplorer.Utilities;

namespace iExplorer {
    /// <summary>
    /// Interaction logic for IEPreferenceGeneral.xaml
    /// </summary>
    internal partial class IEPreferenceGeneral : UserControl {
        public IEPreferenceGeneral() {
            InitializeComponent();

            if (iBrowse.Properties.Settings.Default.CheckForUpdatesAtStartup) {
                this.chkbx_CheckForUpdates.IsChecked = true;
            }
        }

        public void RestoreDefaults() {
            this.chkbx_CheckForUpdates.IsChecked = true;
        }

        public void SavePreferences() {
            // IsChecked is a nullable bool, so both unchecked and indeterminate save as false.
            if (chkbx_CheckForUpdates.IsChecked == true) {
                iBrowse.Properties.Settings.Default.CheckForUpdatesAtStartup = true;
            } else {
                iBrowse.Properties.Settings.Default.CheckForUpdatesAtStartup = false;
            }
            iBrowse.Properties.Settings.Default.Save();
        }
    }
}
