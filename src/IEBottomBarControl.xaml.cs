/*
 * A status bar control that shows the newest busy message, a progress bar and a cancel button.
 * Every constructed instance adds itself to a static list, and the static UpdateUI and
 * SetCancelButtonIsVisible methods walk that list and post their changes to each instance's
 * dispatcher, so they can be called from any thread. IEBusyStatusManager calls UpdateUI after each
 * change to its message queue or progress value, and UpdateUI reads that shared state only when
 * the posted work runs. The cancel button hands off to IEAction.cancelAll. Nothing in this class
 * removes an instance from the list once it is added.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

using iExplorer.Actions;

namespace iExplorer
{
    /// <summary>
    /// Interaction logic for IEBottomBarControl.xaml
    /// </summary>
    partial class IEBottomBarControl : UserControl
    {
        /// <summary>
        /// Set from outside the control; the transfer-details button dereferences it, so it must be
        /// assigned before that button can be clicked.
        /// </summary>
        public IEMainWindow MainWindow;

        /// <summary>
        /// Gives anonymous methods a concrete delegate type, which Dispatcher.BeginInvoke needs
        /// because it takes a plain Delegate.
        /// </summary>
        private delegate void BusyStatusUpdateDelegate();

        /// <summary>
        /// Every live bar, so static updates reach each one; reads and writes happen under a lock
        /// on the list itself.
        /// </summary>
        private static List<IEBottomBarControl> _allInstances = new List<IEBottomBarControl>();

        public IEBottomBarControl()
        {
            InitializeComponent();

            // Cancel stays collapsed until SetCancelButtonIsVisible(true) is called.
            btn_Cancel.Visibility = Visibility.Collapsed;

            this.pb_top.Visibility = Visibility.Collapsed;

            lock (_allInstances)
            {
                _allInstances.Add(this);
            }

            this.lbl_busyStatus.Content = "";

        }

        /// <summary>
        /// Each instance gets its own posted update. The lock is held only while posting, and the
        /// manager's message and percent are read when the work runs on the UI thread, so several
        /// quick calls all end up showing the latest state.
        /// </summary>
        public static void UpdateUI()
        {
            lock (_allInstances)
            {
                foreach (IEBottomBarControl bbc in _allInstances)
                {
                    bbc.Dispatcher.BeginInvoke((BusyStatusUpdateDelegate)delegate
                                                                                                                    {
                                                                                                                        string message = IEBusyStatusManager.MessageOnTopOfQueue;

                                                                                                                        Visibility topProgressBarVisibility = Visibility.Visible;

                                                                                                                        // A null message means the queue is empty. Hidden,
                                                                                                                        // unlike the Collapsed used in the constructor,
                                                                                                                        // keeps the bar's layout space.
                                                                                                                        if (message == null)
                                                                                                                        {
                                                                                                                            message = "";
                                                                                                                            topProgressBarVisibility = Visibility.Hidden;
                                                                                                                        }

                                                                                                                        bbc.lbl_busyStatus.Content = message;
                                                                                                                        bbc.pb_top.Visibility = topProgressBarVisibility;

                                                                                                                        bbc.pb_top.Maximum = 100;
                                                                                                                        bbc.pb_top.Minimum = 0;

                                                                                                                        // The percent is a fraction. For example, 0.42 gives
                                                                                                                        // Value 42 on the 0–100 scale. Only values strictly
                                                                                                                        // between 0 and 1 show real progress, so 0, exactly
                                                                                                                        // 1, or anything out of range shows the
                                                                                                                        // indeterminate animation instead.
                                                                                                                        if (IEBusyStatusManager.currentProgressTopBarPercent > 0 && IEBusyStatusManager.currentProgressTopBarPercent < 1)
                                                                                                                        {
                                                                                                                            bbc.pb_top.IsIndeterminate = false;

                                                                                                                            bbc.pb_top.Value = IEBusyStatusManager.currentProgressTopBarPercent * 100;
                                                                                                                        }
                                                                                                                        else
                                                                                                                        {
                                                                                                                            bbc.pb_top.IsIndeterminate = true;
                                                                                                                            // While IsIndeterminate is true, this Value has no
                                                                                                                            // visible effect.
                                                                                                                            bbc.pb_top.Value = 1;
                                                                                                                        }
                                                                                                                    });
                }
            }

        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.lbl_busyStatus.Content = "";

        }

        private void btn_toggleTransferDetails_Click(object sender, RoutedEventArgs e)
        {
            // The toggle is done by the main window's control, which reads MainWindow here.
            this.MainWindow.iEMainControl1.ToggleTransferDetailsControl();

        }

        private void btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancels all actions, not only the one whose message is shown.
            IEAction.cancelAll();
        }

        /// <summary>
        /// Works like UpdateUI. Without braces, the lock covers the whole foreach, and isVisible is
        /// captured for each posted update.
        /// </summary>
        public static void SetCancelButtonIsVisible(bool isVisible)
        {
            lock (_allInstances)
            foreach (IEBottomBarControl bbc in _allInstances)
            {
                bbc.Dispatcher.BeginInvoke((BusyStatusUpdateDelegate)delegate
                                                                                                                {
                                                                                                                    if (isVisible)
                                                                                                                    {
                                                                                                                        bbc.btn_Cancel.Visibility = Visibility.Visible;
                                                                                                                    }
                                                                                                                    else
                                                                                                                    {
                                                                                                                        // Collapsed frees the button's space rather than
                                                                                                                        // only hiding it.
                                                                                                                        bbc.btn_Cancel.Visibility = Visibility.Collapsed;
                                                                                                                    }

                                                                                                                });
            }
        }
    }
}
