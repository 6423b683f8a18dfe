/*
 * Hosts the main browsing window: each instance adds itself to a static list, which backs the
 * active-window lookup, the thread-marshalling helpers and the broadcast of item updates to every
 * open window. The constructor starts an optional update check, hooks crash reporting, creates one
 * shared Ctrl+, preferences command, builds the main control with a connect-device overlay and
 * starts the device managers. OnClosed stops preview playback, removes the window from the list
 * and unhooks the crash handler. Navigation goes through SelectedFSIDirectory, which follows
 * forwarding items, keeps a back/forward history indexed by _indexInHistory, and queues the
 * centre, path and preview refresh on the dispatcher. Menu and title-bar handlers cover updates,
 * preferences, web pages, dragging, minimise, maximise and exit.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using iBrowse.Properties;
using iExplorer.Device_Manager;
using MPUpdater_WPF;
using MPCrashReporter;
using iExplorer.Utilities;
using System.Runtime.InteropServices;
using iExplorer.About;

namespace iExplorer {
    /// <summary>
    /// Interaction logic for IEMainWindow.xaml
    /// </summary>
    internal partial class IEMainWindow : Window, UpdaterCallback {

        /// <summary>
        /// Upgrade endpoint, passed both to the update checks and to the crash reporter.
        /// </summary>
        public const string URL_UPGRADE = "https://www.vendor.example/ibrowse/ib-upgrade.php";

        /// <summary>
        /// Created in the constructor and added to windowGrid before the connect screen, so the
        /// connect screen, added later, draws over it.
        /// </summary>
        public readonly IEMainControl iEMainControl1;
        public readonly IEConnectDeviceScreen iEConnectDevice;
        /// <summary>
        /// While true, DisplayConnectDeviceScreen adds nothing and DisplayOrHideConnectDeviceScreen
        /// always removes the overlay.
        /// </summary>
        private bool _doNotReshowConnectDeviceScreen = false;
        // Kept by Activated and Deactivated, since IsActive can be read only on the window's thread.
        private volatile bool _isActiveWindow = false;

        public bool IsActiveWindow {
            get {
                return this._isActiveWindow;
            }
        }




        /// <summary>
        /// Runs anAction on ActiveWindow's dispatcher. With no registered window it falls back to
        /// the application dispatcher, and with no application or dispatcher at all it calls the
        /// action inline on the caller's thread. performNow picks Invoke, which blocks until the
        /// action is done, over BeginInvoke, which queues it and returns at once.
        /// </summary>
        public static void InvokeOnActiveOrNow(bool performNow, Action anAction) {
            IEMainWindow activeWindow = IEMainWindow.ActiveWindow;
            if (activeWindow == null) {
                if (System.Windows.Application.Current == null || System.Windows.Application.Current.Dispatcher == null) {
                    anAction();
                } else {
                    if (performNow) {
                        System.Windows.Application.Current.Dispatcher.Invoke(anAction);
                    } else {
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(anAction);
                    }
                }
            } else {
                if (performNow) {
                    activeWindow.Dispatcher.Invoke(anAction);
                } else {
                    activeWindow.Dispatcher.BeginInvoke(anAction);
                }
            }
        }






        /// <summary>
        /// Makes the same Invoke or BeginInvoke choice as InvokeOnActiveOrNow, but with no
        /// registered window the action is dropped instead of run.
        /// </summary>
        public static void InvokeOnActiveOrNotAtAll(bool performNow, Action anAction) {
            IEMainWindow activeWindow = IEMainWindow.ActiveWindow;
            if (activeWindow != null) {
                if (performNow) {
                    activeWindow.Dispatcher.Invoke(anAction);
                } else {
                    activeWindow.Dispatcher.BeginInvoke(anAction);
                }
            }
        }



        /// <summary>
        /// Used with ReleaseCapture by move_window to start a native window drag from a custom
        /// title bar.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
        [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
        public static extern bool ReleaseCapture();
        /// <summary>
        /// WM_NCLBUTTONDOWN with HT_CAPTION tells Windows the left button went down on the caption,
        /// which starts its own move loop.
        /// </summary>
        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HT_CAPTION = 0x2;
        /// <summary>
        /// Close goes through the dispatcher, so it runs on the window's thread whichever thread
        /// the updater calls back on.
        /// </summary>
        void UpdaterCallback.finishedCheckingForUpdate(bool shouldCloseWindow) {
            if (shouldCloseWindow) {
                this.Dispatcher.Invoke(() => { this.Close(); });
            }
        }

        public IEMainWindow() {

            //Register with a static variable that keeps track of all IEMainWindows.
            lock (_allWindows) {
                // Added under the same lock that the close path and the snapshot and lookup
                // properties take; OnClosed removes it again.
                _allWindows.Add(this);
            }

            //If the preferences say we should, switch for updates
            if (iBrowse.Properties.Settings.Default.CheckForUpdatesAtStartup) {
                //Check for updates here.
                Updater theUpdater = Updater.New(new BitmapImage(new Uri("pack://application:,,,/iBrowse.ico")));
                // Passing this window makes the updater report back through
                // finishedCheckingForUpdate, which may close the window.
                theUpdater.checkUrlForUpdateWithCallbackDelegate(IEMainWindow.URL_UPGRADE, this);
            }

            //If the MP Crash Reporter encounters an error that
            // it did not itself generate, we can use the event grabber
            // below to capture the unhandled exceptions and send them to
            // the MP Crash Reporter
            AppDomain.CurrentDomain.UnhandledException +=
                new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            //Set up shared commands
            if (_openPreferencesCommand == null) {
                // Only the first window builds the gesture and the static command; later windows
                // reuse it and just add their own binding.
                List<InputGesture> inputs = new List<InputGesture>();
                inputs.Add(new KeyGesture(Key.OemComma, ModifierKeys.Control));
                _openPreferencesCommand = new RoutedUICommand(
                        "Ctrl+,",
                        "IEOpenPreferencesCommand",
                        typeof(IEMainWindow),
                        new InputGestureCollection(inputs)
                    );
            }

            // The named elements used below, such as ModalDialog1, windowGrid and
            // iEBottomBarControl1, exist only after InitializeComponent, so it must come first.
            InitializeComponent();

            this.ModalDialog1.SetParent(this.ModalDialogParent);
            this.ieModalDialog1.SetParent(this.ModalDialogParent);

            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            // These handlers keep _isActiveWindow current, so ActiveWindow can pick the focused
            // window from any thread.
            this.Activated += (s, a) => { this._isActiveWindow = true; };
            this.Deactivated += (s, a) => { this._isActiveWindow = false; };

            this.iEBottomBarControl1.MainWindow = this;
            iEMainControl1 = new IEMainControl(this);
            iEConnectDevice = new IEConnectDeviceScreen();
            iEConnectDevice._mainWindow = this;
            this.windowGrid.Children.Add(this.iEMainControl1);
            // The centre list starts at the shared root, where the path bar starts.
            this.SelectedFSIDirectory = IEFileSystemItem.Root;
            // Shows the overlay at start whatever the device state. ShowAnyWindow and the
            // new-window command then call DisplayOrHideConnectDeviceScreen to drop it when
            // devices are already present.
            DisplayConnectDeviceScreen();

            //***************************************************
            //***************************************************
            //Make sure the device manager is running.
            //Device detection does not start until an IEDeviceManager
            // is created.  We create it by calling its SharedInstance property.
            //Here, we just toss the return value (if any) from the property
            // getter function so the compiler doesn't complain about
            // calling a function but not checking the return value.
            //***************************************************
            _ = IEDeviceManager.SharedInstance;
            _ = IEFileSystemDropWatcher.SharedInstance;
            _ = IEClassicDeviceManager.SharedInstance();
            //***************************************************

            CommandBinding preferencesBinding = new CommandBinding(
                _openPreferencesCommand,
                this.ExecutedOpenPreferencesCommand,
                this.CanExecuteOpenPreferencesCommand
            );
            // Each window gets its own binding so Ctrl+, works in every window; the bindings are
            // cleared when the window closes.
            this.CommandBindings.Add(preferencesBinding);

            // Subscribed once for each window constructed; the handler only clears the temp
            // directory when the application exits.
            System.Windows.Application.Current.Exit += new ExitEventHandler(Current_Exit);

        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
            // Shows the crash dialog modally, then closes this window through its dispatcher,
            // since the domain event can be raised on any thread.
            CrashReporter.SpawnCrashDialog((Exception)e.ExceptionObject, IEMainWindow.URL_UPGRADE);
            ((Form)CrashReporter.SharedInstance).ShowDialog();
            this.Dispatcher.Invoke(() => { this.Close(); });
        }

        private void Current_Exit(object sender, ExitEventArgs e) {
            MPUtilities.CleanTempDir();
        }

        public void DisplayConnectDeviceScreen() {
            // The two guards make repeated calls harmless: the overlay is added at most once, and
            // never while re-showing is suppressed.
            if (!this.windowGrid.Children.Contains(this.iEConnectDevice)) {
                if (!_doNotReshowConnectDeviceScreen) {
                    this.windowGrid.Children.Add(this.iEConnectDevice);
                }
            }
        }

        public void RemoveConnectDeviceScreen() {
            if (this.windowGrid.Children.Contains(this.iEConnectDevice)) {
                this.windowGrid.Children.Remove(this.iEConnectDevice);
            }
        }

        public void DisplayOrHideConnectDeviceScreen() {
            // The overlay goes away as soon as any device item exists, or when re-showing is
            // suppressed.
            if (IERootFSI.AllDeviceItems.Count > 0 || _doNotReshowConnectDeviceScreen) {
                this.RemoveConnectDeviceScreen();
            } else {
                this.DisplayConnectDeviceScreen();
            }
        }

        public static IEMainWindow OpenNewWindow() {
            IEMainWindow newMainWindow = new IEMainWindow();
            newMainWindow.Show();
            return newMainWindow;
        }

        /// <summary>
        /// Brings back the first registered window. Only when none is open does it create one and
        /// set its overlay from the current devices.
        /// </summary>
        public static void ShowAnyWindow() {
            if (_allWindows.Count > 0) {
                IEMainWindow firstWindow = _allWindows[0];
                firstWindow.Show();
                firstWindow.Activate();
            } else {
                IEMainWindow newWindow = OpenNewWindow();
                newWindow.DisplayOrHideConnectDeviceScreen();
            }
        }

        /// <summary>
        /// Stops media preview playback and unregisters the window under the list lock, then drops
        /// its command bindings. It does not end the application itself.
        /// </summary>
        private void CloseWindowAndExitAppIfNoDisksAreMounted() {
            lock (_allWindows) {
                iEMainControl1.previewControl.ctrl_mediaPreviewControl.StopPreviewPlayback();
                _allWindows.Remove(this);
            }
            this.CommandBindings.Clear();
        }

        protected override void OnClosed(EventArgs e) {
            CloseWindowAndExitAppIfNoDisksAreMounted();
            // A new delegate for the same method and target compares equal to the one added in the
            // constructor, so this removes that handler.
            AppDomain.CurrentDomain.UnhandledException -= new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            base.OnClosed(e);
        }

        public static List<IEMainWindow> AllWindows {
            get {
                List<IEMainWindow> retVal;
                lock (_allWindows) {
                    // Copies under the lock, so callers can loop over the result without holding
                    // it while windows open or close.
                    retVal = new List<IEMainWindow>(_allWindows);
                }
                return retVal;
            }
        }

        public delegate void FSIUpdateDelegate(IEFileSystemItem fsi);

        public void UpdateFSI(IEFileSystemItem fsi) {
            FSIUpdateDelegate anUpdateCaller = new FSIUpdateDelegate(this._ThreadSafeUpdateFSI);
            // BeginInvoke lets any thread call this. The update is queued on the window's
            // dispatcher and the method returns at once.
            this.Dispatcher.BeginInvoke(anUpdateCaller, fsi);
        }

        public void _ThreadSafeUpdateFSI(IEFileSystemItem fsi) {
            iEMainControl1.UpdateFSI(fsi);
        }

        public static void UpdateFSIForAll(IEFileSystemItem fsi) {
            // Iterates a snapshot, so a window closing during the loop doesn't change the list
            // being walked.
            foreach (IEMainWindow aWindow in IEMainWindow.AllWindows) {
                aWindow.UpdateFSI(fsi);
            }
        }

        private static List<IEMainWindow> _allWindows = new List<IEMainWindow>();

        private static RoutedUICommand _openPreferencesCommand;

        public static RoutedUICommand OpenPreferencesCommand {
            get { return _openPreferencesCommand; }
        }

        private void ExecutedNewWindowCommand(object sender, ExecutedRoutedEventArgs e) {
            IEMainWindow.OpenNewWindow().DisplayOrHideConnectDeviceScreen();
        }

        private void CanExecuteNewWindowCommand(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = true;
        }

        private void ExecutedOpenPreferencesCommand(object sender, ExecutedRoutedEventArgs e) {
            IEPreferences.ShowPreferences();
        }

        private void CanExecuteOpenPreferencesCommand(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = true;
        }

        private void mi_Quit_Click(object sender, EventArgs e) {
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// With no windows it returns null, and with one it returns that window whether focused or
        /// not. With several it returns the first one flagged active, or else the earliest
        /// registered.
        /// </summary>
        public static IEMainWindow ActiveWindow {
            get {
                lock (_allWindows) {
                    if (_allWindows.Count <= 0) {
                        return null;
                    } else if (_allWindows.Count == 1) {
                        return _allWindows[0];
                    } else {
                        foreach (IEMainWindow aWindow in _allWindows) {
                            if (aWindow.IsActiveWindow) {
                                return aWindow;
                            }
                        }
                        return _allWindows[0];
                    }
                }
            }
        }

        public void move_window(object sender, MouseButtonEventArgs e) {
            // WPF's mouse capture is released first so that the faked caption click can start the
            // system move.
            ReleaseCapture();
            SendMessage(new System.Windows.Interop.WindowInteropHelper(this).Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
        }

        private void EXIT(object sender, MouseButtonEventArgs e) {
            // Ends the process at once with code 0, without going through the window's close path.
            Environment.Exit(0);
        }
        private void MINIMIZE(object sender, MouseButtonEventArgs e) {
            WindowState = System.Windows.WindowState.Minimized;
        }
        private void MAX_RESTORE(object sender, MouseButtonEventArgs e) {
            // Any state other than Normal, including Minimized, goes back to Normal.
            if (WindowState == System.Windows.WindowState.Normal) {
                WindowState = System.Windows.WindowState.Maximized;
            } else {
                WindowState = System.Windows.WindowState.Normal;
            }
        }



        /// <summary>
        /// Set while a back or forward step assigns SelectedFSIDirectory, so the setter leaves the
        /// history list alone and only the index moves.
        /// </summary>
        private bool _isSelectingFromHistory = false;

        private List<IEFileSystemItem> _selectedFSIHistory = new List<IEFileSystemItem>();
        /// <summary>
        /// -1 means the history is empty. Otherwise it indexes the entry now shown.
        /// </summary>
        private int _indexInHistory = -1;

        private void Preferences_Click(object sender, RoutedEventArgs e) {
            IEPreferences.ShowPreferences();
        }

        public void MoveBackInHistory() {
            _isSelectingFromHistory = true;
            _indexInHistory--;
            // Clamped at 0, so Back on the first entry reselects it, and the setter ignores that
            // as unchanged.
            if (_indexInHistory <= 0) {
                _indexInHistory = 0;
            }
            this.SelectedFSIDirectory = _selectedFSIHistory[_indexInHistory];
            // Reset here as well, because the setter clears the flag only when the value actually
            // changes.
            _isSelectingFromHistory = false;
        }

        public void MoveForwardInHistory() {
            _isSelectingFromHistory = true;
            _indexInHistory++;
            // Clamped at the last entry, so Forward at the end of history changes nothing.
            if (_indexInHistory >= _selectedFSIHistory.Count) {
                _indexInHistory = _selectedFSIHistory.Count - 1;
            }
            this.SelectedFSIDirectory = _selectedFSIHistory[_indexInHistory];
            _isSelectingFromHistory = false;
        }

        private IEFileSystemItem _selectedFSIDirectory;

        public IEFileSystemItem SelectedFSIDirectory {
            get { return _selectedFSIDirectory; }
            set {
                //Check for value==null to keep from crashing
                //If the value didn't change don't do anything (as it just means that 
                // the user clicked on the name of the same directory we were already pointing at---
                // nothing to do, but don't want to crash).
                if (value != null && value != _selectedFSIDirectory) {

                    // Called on every real change of directory, before the new one is stored.
                    iExplorer.IEThumbnailCacheManager.KillQueue();

                    _selectedFSIDirectory = value;

                    // A forwarding item is replaced by its target, so history and display hold the
                    // target rather than the item that was chosen.
                    if (_selectedFSIDirectory.ShouldForward()) {
                        _selectedFSIDirectory = _selectedFSIDirectory.ForwardingFSI;
                    }

                    _selectedFSIDirectory.Ancestry();

                    if (!_isSelectingFromHistory) {
                        // Choosing a new directory after going back drops the forward entries.
                        // Example: history [A,B,C] at index 0; selecting D removes 3-1-0 = 2
                        // entries from index 1, leaving [A], then appends D to give [A,D] at index
                        // 1.
                        if (_indexInHistory < _selectedFSIHistory.Count - 1) {
                            int howMuchToRemove = _selectedFSIHistory.Count - 1 - _indexInHistory;
                            _selectedFSIHistory.RemoveRange(_indexInHistory + 1, howMuchToRemove);
                        }
                        _selectedFSIHistory.Add(_selectedFSIDirectory);
                        _indexInHistory = _selectedFSIHistory.Count - 1;

                    } else {
                        _isSelectingFromHistory = false;
                    }

                    // The refresh is queued, and the lambda reads _selectedFSIDirectory when it
                    // runs. If another assignment lands before then, the refresh shows the newer
                    // directory.
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        this.iEMainControl1.updateCenterContentAreaWithFSI(_selectedFSIDirectory);
                        iEMainControl1.pathControl.SetCurrentFSI(_selectedFSIDirectory);
                        // Devices update the centre area and the path bar but are not sent to the
                        // preview.
                        if (_selectedFSIDirectory.FSIType != FSItemType.Device) {
                            this.iEMainControl1.previewControl.PreviewFileSystemItem(_selectedFSIDirectory);
                        }
                    }
                    ));

                    // Runs synchronously inside the setter. When the setter is on the dispatcher
                    // thread, this runs before the queued refresh above.
                    _selectedFSIDirectory.LoadChildrenIfNeeded();



                }
            }
        }


        private void MenuItem_Click(object sender, RoutedEventArgs e) {
            this.ModalDialog1.ShowHandlerDialog("[TODO] DESIGNER - Please design this screen.  This is what pops up and tells the user they need to register the program in order to use a specific feature.");
        }

        private void mi_DisplayDebugMenu_Click(object sender, RoutedEventArgs e) {
        }

        private void mainWindow_Loaded(object sender, RoutedEventArgs e) {

        }

        private void mi_checkForUpdates_Click(object sender, RoutedEventArgs e) {
            // Manual check from the menu. It builds the updater with its constructor and does not
            // pass this window as the callback, unlike the startup check.
            Updater theUpdater = new Updater(new BitmapImage(new Uri("pack://application:,,,/iBrowse.ico")));
            theUpdater.manualUpdateCheck(IEMainWindow.URL_UPGRADE);
        }

        private void mi_about_Click(object sender, RoutedEventArgs e) {
            IEAbout about = new IEAbout();
            about.ShowDialog();
        }

        private void mi_GoToDeviceOverview_Click(object sender, RoutedEventArgs e) {
            foreach (IEFileSystemItem aDevice in IERootFSI.SharedInstance.Children) {
                if (aDevice.FSIType == FSItemType.Device) {
                    // Sets the first device on ActiveWindow, which need not be the window whose
                    // menu was clicked. With no device child nothing happens.
                    IEMainWindow.ActiveWindow.SelectedFSIDirectory = aDevice;
                    break;
                }
            }
        }

        private void mi_visitIExplorerHomePage_Click(object sender, RoutedEventArgs e) {
            MPUtilities.OpenWebpageURL("http://www.browser-app.example/" + MPUtilities.utmString());
        }

        private void mi_visitIExplorerFAQPage_Click(object sender, RoutedEventArgs e) {
            MPUtilities.OpenWebpageURL("http://www.browser-app.example/help" + MPUtilities.utmString() + "&program=iBrowse+(PC)");
        }

        private void mi_visitSelmelinSupport_Click(object sender, RoutedEventArgs e) {
            MPUtilities.OpenWebpageURL("https://www.vendor.example/contact.php" + MPUtilities.utmString());
        }

        private void mi_visitSelmelinCom_Click(object sender, RoutedEventArgs e)
        {
            MPUtilities.OpenWebpageURL("https://www.vendor.example" + MPUtilities.utmString());
        }

        private void mi_Tutorials_Click(object sender, RoutedEventArgs e) {

        }

        private void mi_showEventLog_Click(object sender, RoutedEventArgs e) {
            MPCrashReporter.LogViewer.SharedInstance.Show();
        }

    }
}
