/*
 * Presents a device's backup as a read-only tree node whose children are one node per backup
 * domain. Reading Children or calling RefreshChildren starts a one-time decision in
 * _DelayedBackup. Depending on whether a backup exists, how old it is and what the user answers,
 * the backup object is asked to back up and parse, only to parse, or to do nothing. Results come
 * back through OnBackupCompleted, which rebuilds the domain children and refreshes the view, or
 * through OnBackupError, which leaves the list empty; both hide the loading overlay.
 * _childrenAreLoaded and _backupLoadState track this progress.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using iExplorer.Utilities;

namespace iExplorer
{
    /// <summary>
    /// The node is its own backup delegate: it passes itself as the callback target to the backup's
    /// async calls, so OnBackupCompleted and OnBackupError below receive the results.
    /// </summary>
    internal class IEBackupFSI : IEFileSystemItem, MPDeviceBackupDelegate
    {
        public const string busyStatus_LoadingBackupDatabase = "Loading Backup Database...";

        /// <summary>
        /// Used under a connected device node: the backup is looked up by the device's ID, and the
        /// display name stays the fixed name given to the base constructor.
        /// </summary>
        public IEBackupFSI(IEDeviceRootFSI parent) : base(parent, FSItemType.DeviceBackupRoot, null, "Backup Data", true)
        {
            this._childrenAreLoaded = IEFileSystemItem.IEFSIChildrenLoadingStatus.NotLoaded;
            this._backupLoadState = BackupLoadState.NotLoaded;
            this._deviceID = parent.Device.deviceID;
            this._backup = MPDeviceBackup.GetBackup(this._deviceID);
        }

        /// <summary>
        /// Used for a backup opened from a database path with no device attached: the device ID is
        /// derived from the path, and the node takes the backup's short display name instead of the
        /// fixed one.
        /// </summary>
        public IEBackupFSI(IEBackupAccessFSI localBUParent, string fullDBPath) : base(localBUParent, FSItemType.DeviceBackupRoot, null, "Backup Data", true)
        {
            this._childrenAreLoaded = IEFileSystemItem.IEFSIChildrenLoadingStatus.NotLoaded;
            this._backupLoadState = BackupLoadState.NotLoaded;
            this._backupFullPath = fullDBPath;
            this._backup = MPDeviceBackup.GetBackupWithPath(fullDBPath);
            this._deviceID = MPDeviceBackup.DeviceIDFromFullPath(fullDBPath);
            this._displayName = this._backup.ShortDisplayName;
        }

        public BackupLoadState BackupExplorerLoadState
        {
            get
            {
                return this._backupLoadState;
            }
        }

        public MPDeviceBackup Backup
        {
            get
            {
                return this._backup;
            }
        }

        public override bool IsReadOnly()
        {
            return true;
        }

        /// <summary>
        /// get the backup FSI's device, if the API relation/parent chain is still connected.
        /// </summary>
        public IDeviceLibrary.IDIDevice Device
        {
            get
            {
                // The cast is guarded by the type check; any other parent gives null, which
                // UniqueDeviceID and MeNumber treat as no device connected.
                if (this.ParentNode.FSIType == FSItemType.Device)
                {
                    return ((IEDeviceRootFSI)this.ParentNode).Device;
                }
                return null;
            }
        }

        public string UniqueDeviceID
        {
            get
            {
                // Both constructors set _deviceID, so this fallback runs only when they produced
                // null. The connected device's ID is preferred over the one the backup records,
                // and the result is cached.
                if (this._deviceID == null)
                {
                    if (this.Device != null)
                    {
                        this._deviceID = this.Device.deviceID;
                    }
                    else
                    {
                        this._deviceID = this._backup.DeviceID;
                    }
                }
                return this._deviceID;
            }
        }

        /// <summary>
        /// Called only from RefreshChildren, whose _backupDecisionMade latch makes it run at most
        /// once per node. The work runs inside InvokeOnActiveOrNow with false as the flag that
        /// IEBackupPathFSI names performInBackgroundIfInactive. It ends in one of three ways:
        /// BackupAndParseAsync starts, ParseAsync starts, or nothing starts.
        /// </summary>
        private void _DelayedBackup()
        {
            MPDeviceBackup backup = this.Backup;
            bool performBackup = false;
            // performParse starts true, so a branch that never sets it, such as the refresh prompt
            // for an existing backup, still parses whatever backup is on disk.
            bool performParse = true;
            IEMainWindow.InvokeOnActiveOrNow(false, delegate
            {
                MPDeviceBackup.DeviceBackupState backupState = backup.DoesiTunesBackupExist();
                if (backupState == MPDeviceBackup.DeviceBackupState.NoneOrICloud)
                {
                    // With no backup and no connected device there is nothing to back up or read.
                    // Both flags go false, so no async work or loading overlay starts and nothing
                    // fills the children.
                    if (this.BackupRootFSI.Device == null)
                    {
                        performBackup = false;
                        performParse = false;
                    }
                    else
                    {
                        MPMessageBox confirm = new MPMessageBox
                        {
                            Owner = System.Windows.Application.Current.MainWindow,
                            Title = "No iTunes Backup",
                            MessageHeaderText = "No backup data exists for this device on the computer. Choose 'Yes' to back up the selected device's data now. (This may take a few minutes.)",
                            LeftButtonText = "Yes",
                            RightButtonText = "No"
                        };
                        confirm.RightButtonFocus();
                        confirm.DontShowText = null;
                        confirm.Display();
                        // Yes sets both flags and No clears both, so a device without a backup
                        // gets children only after the user agrees to back it up.
                        performBackup = (performParse = (confirm.Result == MPMessageBox.UserResponse.LeftButton));
                    }
                }
                else if (backupState == MPDeviceBackup.DeviceBackupState.Exists)
                {
                    // An existing backup with no device connected can only be parsed, never
                    // refreshed.
                    if (this.BackupRootFSI.Device == null)
                    {
                        performBackup = false;
                        performParse = true;
                    }
                    else
                    {
                        // check how many days it's been since the last backup (if the device is connected to the computer)
                        int numDaysSinceBackup = -1;
                        // The age is read from the device's folder under the default backup path,
                        // not from the Backup object. The value stays -1 when that folder or its
                        // date is missing.
                        string deviceBackupPath = System.IO.Path.Combine(MPDeviceBackup.DefaultBasePath, this.BackupRootFSI.GetDeviceRootFSI().Device.deviceID);
                        if (System.IO.Directory.Exists(deviceBackupPath))
                        {
                            DateTime? lastBackupDate = iExplorer.mbdbdump.mbdb.LastBackedupDate(deviceBackupPath);
                            if (lastBackupDate.HasValue)
                            {
                                DateTime lastBackupNonNull = lastBackupDate.Value;
                                // TimeSpan.Days counts whole elapsed days: a backup 30 hours old
                                // gives 1, and one 23 hours old gives 0 even if it was made the
                                // previous calendar day.
                                numDaysSinceBackup = (DateTime.Now - lastBackupNonNull).Days;
                            }
                        }
                        // Any nonzero value prompts. A negative value, including -1 for an unknown
                        // date, is reported as unknown instead of as a day count, and 1 yields the
                        // singular "1 day ago".
                        if (numDaysSinceBackup != 0)
                        {
                            // Unless the last backup is from today, ask the user if they want to update it.
                            MPMessageBox confirm = new MPMessageBox
                            {
                                Owner = System.Windows.Application.Current.MainWindow,
                                Title = "Refresh Backup?",
                                MessageHeaderText = (numDaysSinceBackup < 0 ? "The date of this device's last backup is unknown." : String.Format("This device was last backed up {0} day{1} ago.", numDaysSinceBackup.ToString(), numDaysSinceBackup == 1 ? "" : "s")) + "  Choose 'Refresh' to load the latest backup data from the selected device. Otherwise, simply show data collected from the most recent backup.",
                                LeftButtonText = "Refresh",
                                RightButtonText = "Use Last Backup"
                            };
                            confirm.RightButtonFocus();
                            confirm.DontShowText = null;
                            confirm.Display();
                            // Only performBackup depends on the answer. performParse keeps its
                            // initial true, so "Use Last Backup" still parses the existing data.
                            performBackup = confirm.Result == MPMessageBox.UserResponse.LeftButton;
                        }
                        else
                        {
                            // otherwise just parse the existing backup without asking the user.
                            performBackup = false;
                            performParse = true;
                        }
                    }
                }
                else
                {
                    // Any other state is treated as encrypted or damaged. The user is only offered
                    // the help page, and the method returns before any parse, so no children are
                    // loaded.
                    System.Windows.MessageBoxResult promptResult = System.Windows.MessageBoxResult.None;

                    promptResult = System.Windows.MessageBox.Show("iBrowse found backup data for this device, but it is encrypted or damaged. iBrowse cannot parse encrypted backups. Would you like to visit the FAQ page for more information?", "Encrypted or Broken", System.Windows.MessageBoxButton.YesNo);
                    if (promptResult == System.Windows.MessageBoxResult.Yes)
                    {
                        MPUtilities.OpenWebpageURL("https://www.selmelin.example/faq.php" + MPUtilities.utmString() + "&program=iBrowse+(PC)");
                    }
                    // The refresh time is still recorded on this early exit.
                    this._lastRefreshChildrenDate = DateTime.Now;
                    return;
                }
                // The overlay is shown only when async work starts; OnBackupCompleted and
                // OnBackupError hide it again.
                if (IEMainControl.ActiveMainControl != null && (performBackup || performParse))
                {
                    IEMainControl.ActiveMainControl.ShowLoadingUIElement(true, "Performing backup, please wait...");
                }
                if (performBackup)
                {
                    // Both async calls pass this node as the delegate that receives the completion
                    // or error callback.
                    backup.BackupAndParseAsync(MPDeviceBackup.DefaultBasePath, this);
                }
                else if (performParse)
                {
                    backup.ParseAsync(MPDeviceBackup.DefaultBasePath, this);
                }
                this._lastRefreshChildrenDate = DateTime.Now;
            });
        }

        /// <summary>
        /// The method is one-shot: only the NotLoaded state starts work, and it moves straight to
        /// Loading, so repeated calls while the decision or parse is pending do nothing. Nothing in
        /// this class resets the status to NotLoaded, so children are not reloaded after completion
        /// or error.
        /// </summary>
        public override void RefreshChildren()
        {
            if (this._childrenAreLoaded == IEFileSystemItem.IEFSIChildrenLoadingStatus.NotLoaded)
            {
                this._childrenAreLoaded = IEFileSystemItem.IEFSIChildrenLoadingStatus.Loading;
                if (!this._backupDecisionMade)
                {
                    this._backupDecisionMade = true;
                    this._DelayedBackup();
                }
            }
        }

        /// <summary>
        /// Reading Children triggers the first load. The returned collection is filled later, by
        /// OnBackupCompleted on another callback.
        /// </summary>
        public override ObservableCollection<IEFileSystemItem> Children
        {
            get
            {
                if (this._childrenAreLoaded == IEFileSystemItem.IEFSIChildrenLoadingStatus.NotLoaded)
                {
                    this.RefreshChildren();
                }
                return this._children;
            }
        }

        /// <summary>
        /// Finds a node by domain and slash-separated path. The domain is matched against the
        /// display names of the top-level children, which for domain roots equal the domain name.
        /// Because loading is asynchronous, a call before OnBackupCompleted searches only the
        /// children that exist at that moment and can return null.
        /// </summary>
        public IEBackupPathFSI GetBackupPathFSI(string domain, string path)
        {
            IEBackupPathFSI domainFSI = null;
            if (this._childrenAreLoaded == IEFileSystemItem.IEFSIChildrenLoadingStatus.NotLoaded)
            {
                this.RefreshChildren();
            }
            foreach (IEFileSystemItem item in this._children)
            {
                if (item.DisplayName == domain)
                {
                    domainFSI = (IEBackupPathFSI)item;
                    break;
                }
            }
            if (domainFSI == null)
            {
                return null;
            }
            // For example, the path "Library/Preferences" becomes the list ["Library",
            // "Preferences"]; a leading slash would add an empty first element.
            return (IEBackupPathFSI)domainFSI.FindGrandchildWithPath(new System.Collections.Generic.List<string>(path.Split(new char[] { '/' })));
        }

        /// <summary>
        /// Callbacks for any backup other than this node's own, compared by reference, are ignored,
        /// except that the loading overlay is hidden in every case.
        /// </summary>
        public void OnBackupCompleted(MPDeviceBackup backup)
        {
            if (this.Backup == backup)
            {
                // Domain names are read on the calling thread. Only the child list is rebuilt
                // inside InvokeOnActiveOrNow, with one domain-root IEBackupPathFSI (relative path
                // "/") per domain.
                string[] domains = backup.DomainNames();
                IEMainWindow.InvokeOnActiveOrNow(true, delegate
                {
                    this._children.Clear();
                    foreach (string domain in domains)
                    {
                        IEBackupPathFSI root = new IEBackupPathFSI(this, domain, "/");
                        this._children.Add(root);
                    }
                });
                this._childrenAreLoaded = IEFileSystemItem.IEFSIChildrenLoadingStatus.Loaded;
                this._backupLoadState = BackupLoadState.Finished;
                if (IEMainWindow.ActiveWindow != null)
                {
                    IEFileSystemItem fsiDir = IEMainWindow.ActiveWindow.SelectedFSIDirectory;
                    // If the window's selected directory is a direct child of a backup root, that
                    // is a domain node, the center area is redrawn on the main control's
                    // dispatcher after the rebuild.
                    if (fsiDir.ParentNode != null && fsiDir.ParentNode.FSIType == FSItemType.DeviceBackupRoot)
                    {
                        IEMainControl mc = IEMainWindow.ActiveWindow.iEMainControl1;
                        mc.Dispatcher.Invoke(new Action(delegate
                        {
                            mc.updateCenterContentAreaWithFSI(fsiDir);
                        }));
                    }
                }
            }
            if (IEMainWindow.ActiveWindow != null && IEMainWindow.ActiveWindow.iEMainControl1 != null)
            {
                IEMainWindow.ActiveWindow.iEMainControl1.ShowLoadingUIElement(false, "");
            }
        }

        /// <summary>
        /// Leaves an empty collection and marks the node Loaded and Finished, so reading Children
        /// does not start loading again. The error goes only to the console; the overlay is hidden.
        /// </summary>
        public void OnBackupError(MPDeviceBackup backup)
        {
            if (this._children == null)
            {
                this._children = new ObservableCollection<IEFileSystemItem>();
            }
            this._childrenAreLoaded = IEFileSystemItem.IEFSIChildrenLoadingStatus.Loaded;
            this._backupLoadState = BackupLoadState.Finished;
            Console.Out.WriteLine("Got an error with the backup: {0}", backup.ErrorMessage);
            if (IEMainWindow.ActiveWindow != null && IEMainWindow.ActiveWindow.iEMainControl1 != null)
            {
                IEMainWindow.ActiveWindow.iEMainControl1.ShowLoadingUIElement(false, "");
            }
        }

        public override bool HandlesContextMenu_ViewInExplorer
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Opens the backup's folder path with Process.Start, which hands it to the shell. Any
        /// exception, such as one for a missing folder, is swallowed.
        /// </summary>
        public override void Action_ViewInExplorer()
        {
            try
            {
                if (this.Backup != null && this.Backup._fullPath != null)
                {
                   System.Diagnostics.Process.Start(this.Backup._fullPath);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Caches the device's phone number. It is taken from the backup first, and from the
        /// connected device only if the backup has none; while both are null, the lookup repeats on
        /// every read.
        /// </summary>
        public string MeNumber
        {
            get
            {
                if (this._meNumber == null && this._backup != null)
                {
                    this._meNumber = this._backup.PhoneNumber;
                    if (this._meNumber == null && this.Device != null)
                    {
                        this._meNumber = this.Device.CopyDeviceValue("PhoneNumber");
                    }
                }
                return this._meNumber;
            }
        }

        /// <summary>
        /// (Override) Date modified is the last backup date
        /// </summary>
        public override DateTime? DateModified
        {
            // Always reports the backup's last backup date. A value written through the setter
            // goes to the base property and is never returned by this getter.
            get
            {
                return this._backup.LastBackupDate;
            }
            set
            {
                base.DateModified = value;
            }
        }

        public override string SpecialIconPath
        {
            get
            {
                return "/iBrowse;component/Images/Custom Folder Images/Backups256.png";
            }
        }

        public override IEFileSystemItem.IESpecialIconStatus SpecialIconStatus
        {
            // Always Loaded because the icon is a fixed resource path; the setter discards values.
            get
            {
                return IEFileSystemItem.IESpecialIconStatus.Loaded;
            }
            set
            {
            }
        }

        /// <summary>
        /// Set by both constructors, and filled lazily by UniqueDeviceID when null.
        /// </summary>
        private string _deviceID;

        /// <summary>
        /// Set only by the constructor that opens a backup from a database path.
        /// </summary>
        private string _backupFullPath;

        /// <summary>
        /// Starts as NotLoaded and becomes Finished in OnBackupCompleted or OnBackupError; it is
        /// exposed as BackupExplorerLoadState.
        /// </summary>
        private BackupLoadState _backupLoadState;

        private MPDeviceBackup _backup;

        /// <summary>
        /// One-way latch set by RefreshChildren before _DelayedBackup runs, so the user is prompted
        /// at most once per node.
        /// </summary>
        private bool _backupDecisionMade;

        private string _meNumber;
    }
}
