/*
 * Builds one shared context menu for file-system items and runs its commands. Callers pass the
 * selection and the current directory to UpdateContextMenuWithFSI. That stores them on a single
 * lazily created instance and refills the shared menu, either with items borrowed from the
 * selected item's own menu or with the standard commands, which are enabled from the items'
 * HandlesContextMenu flags. The click handlers later act on the stored selection, so an update
 * must happen before the menu is used. Commands either queue work through IEAction or call the
 * item's own Action methods.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using IDeviceLibrary;
using Microsoft.Win32;

namespace iExplorer
{
    class IEContextMenuManager
    {
        /// <summary>
        /// One menu object for every file-system item. It is static, so every item that uses it
        /// shows the same contents.
        /// </summary>
        private static ContextMenu _sharedFSIContextMenu;
        /// <summary>
        /// The selection from the last update. After any update it is never null, because a null
        /// list is replaced with an empty one.
        /// </summary>
        private List<IEFileSystemItem> _currentFSIs;
        private IEFileSystemItem _currentDirectoryFSI;
        // The item's own menu whose items the shared menu holds, so they go back to it when the
        // shared menu is rebuilt.
        private ContextMenu _lendingContextMenu;

        /// <summary>
        /// Built once and added back to the shared menu on each rebuild. A WPF element can have
        /// only one parent, so the menu is cleared before they are added again.
        /// </summary>
        private readonly MenuItem mi_Refresh;
        private readonly MenuItem mi_Delete;
        private readonly MenuItem mi_NewFolder;
        private readonly MenuItem mi_AddFiles;
        private readonly MenuItem mi_ExportToDestination;
        private readonly MenuItem mi_ViewInExplorer;

        private static IEContextMenuManager _sharedInstance;

        /// <summary>
        /// Order is Delete, New Folder, Refresh, then Add Files, Export and View, with new
        /// separators between the groups on each call.
        /// </summary>
        private void AddStandardMenuItems()
        {
            _sharedFSIContextMenu.Items.Add(this.mi_Delete);
            _sharedFSIContextMenu.Items.Add(this.mi_NewFolder);

            //Separator
            _sharedFSIContextMenu.Items.Add(new Separator());

            _sharedFSIContextMenu.Items.Add(this.mi_Refresh);

            //Separator
            _sharedFSIContextMenu.Items.Add(new Separator());

            _sharedFSIContextMenu.Items.Add(this.mi_AddFiles);
            _sharedFSIContextMenu.Items.Add(this.mi_ExportToDestination);
            _sharedFSIContextMenu.Items.Add(this.mi_ViewInExplorer);
        }

        /// <summary>
        /// Reached only through the SharedFSIContextMenu getter, which keeps it to a single
        /// instance.
        /// </summary>
        private IEContextMenuManager()
        {
            this.mi_Delete = new MenuItem();
            this.mi_Delete.Header = "Delete";
            this.mi_Delete.Click += new System.Windows.RoutedEventHandler(this.mi_Delete_Click);

            this.mi_NewFolder = new MenuItem();
            this.mi_NewFolder.Header = "New Folder";
              this.mi_NewFolder.Click += new System.Windows.RoutedEventHandler(this.mi_NewFolder_Click);

            this.mi_Refresh = new MenuItem();
            this.mi_Refresh.Header = "Refresh";
            this.mi_Refresh.Click += new System.Windows.RoutedEventHandler(this.mi_Refresh_Click);

            this.mi_AddFiles = new MenuItem();
            this.mi_AddFiles.Header = "Add Files...";
            this.mi_AddFiles.Click += new System.Windows.RoutedEventHandler(this.mi_AddFiles_Click);

            this.mi_ExportToDestination = new MenuItem();
            this.mi_ExportToDestination.Header = "Export to Folder...";
            this.mi_ExportToDestination.Click += new System.Windows.RoutedEventHandler(this.mi_ExportToDestination_Click);

            this.mi_ViewInExplorer = new MenuItem();
            this.mi_ViewInExplorer.Header = "View in Explorer...";
            this.mi_ViewInExplorer.Click += new System.Windows.RoutedEventHandler(this.mi_ViewInExplorer_Click);

        }

        /// <summary>
        /// A lone backup root starts a new backup. Any other selection refreshes each item and its
        /// parent. An empty selection refreshes the current directory, if one is set. This expects
        /// ParentNode to be set on selected items.
        /// </summary>
        private void mi_Refresh_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this._currentFSIs.Count == 1 && this._currentFSIs[0].FSIType == FSItemType.DeviceBackupRoot)
            {
                // The cast relies on every DeviceBackupRoot item being an IEBackupFSI.
                IEBackupFSI backupFSI = (IEBackupFSI)this._currentFSIs[0];

                if (IEMainControl.ActiveMainControl != null)
                {
                    IEMainControl.ActiveMainControl.ShowLoadingUIElement(true, "Performing backup, please wait...");
                }

                // Starts the backup under the default base path and returns without waiting; the
                // loading UI shown above stays up during the backup.
                backupFSI.Backup.BackupAndParseAsync(MPDeviceBackup.DefaultBasePath, backupFSI);

            }
            else if (this._currentFSIs.Count > 0)
            {
                // The parent is refreshed once per item, so two selected siblings refresh the same
                // parent twice.
                foreach (IEFileSystemItem fsi in this._currentFSIs)
                {
                    fsi.RefreshChildren();
                    fsi.ParentNode.RefreshChildren();
                    fsi.RefreshUI();
                }

            }
            else if (this._currentDirectoryFSI != null)
            {
                this._currentDirectoryFSI.RefreshChildren();
                this._currentDirectoryFSI.RefreshUI();
            }
        }

        private void mi_ViewInExplorer_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            foreach (IEFileSystemItem fsi in this._currentFSIs)
            {
                fsi.Action_ViewInExplorer();
            }
        }

        private void mi_ExportToDestination_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // All selected items go to the one folder chosen. Anything other than OK does nothing.
            System.Windows.Forms.FolderBrowserDialog folderDialog = new System.Windows.Forms.FolderBrowserDialog();
            folderDialog.Description = "Select target folder to export file(s) to.";

            System.Windows.Forms.DialogResult res = folderDialog.ShowDialog();

            if (res == System.Windows.Forms.DialogResult.OK)
            {
                foreach (IEFileSystemItem fsi in this._currentFSIs)
                {
                    fsi.Action_ExportToDestination(folderDialog.SelectedPath);
                }
            }
        }

        private void mi_AddFiles_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The target is the single selected item when it is a folder, otherwise the current
            // directory. With no folder selected and no directory set, nothing happens.
            IEFileSystemItem copyTargetFSI = null;

            if (this._currentFSIs.Count == 1 && this._currentFSIs[0].IsDirectory)
            {
                copyTargetFSI = this._currentFSIs[0];
            }
            else if (_currentDirectoryFSI != null)
            {
                copyTargetFSI = _currentDirectoryFSI;
            }

            if (copyTargetFSI != null)
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Title = "Select files to import...";
                openFileDialog.Multiselect = true;

                // ShowDialog returns a nullable bool, and only true leads on; cancelling gives
                // false.
                bool? fileSelectResult = openFileDialog.ShowDialog();
                if (fileSelectResult.HasValue)
                {
                    if (fileSelectResult.Value == true)
                    {
                        string[] selectedImportFileNames = openFileDialog.FileNames;

                        if (selectedImportFileNames != null && selectedImportFileNames.Length > 0)
                        {
                            foreach (string selectedImportFileName in selectedImportFileNames)
                            {
                                // Each chosen path becomes a local item with no parent, and each
                                // file gets its own copy action into the target.
                                IELocalFSI sourceFSI = new IELocalFSI(null, selectedImportFileName, true, true);

                                Actions.IEAction.AddCopyActionWithSourceFSI(sourceFSI, copyTargetFSI);
                            }
                        }
                    }
                }
            }

        }

        private void mi_NewFolder_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Unlike Add Files, this does not check that the single item is a directory; it asks
            // the item itself.
            if (this._currentFSIs.Count == 1)
            {
                this._currentFSIs[0].Action_NewFolder();
            }
            else if (this._currentDirectoryFSI != null)
            {
                this._currentDirectoryFSI.Action_NewFolder();
            }
        }

        private void mi_Delete_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The whole selection goes into one delete action, even when it is empty.
            Actions.IEAction.AddDeleteActionWithSourceArray(this._currentFSIs);

        }

        private void mi_Duplicate_Click(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        private void mi_Paste_Click(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        private void mi_Copy_Click(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Creates both the menu and the manager on first access. Neither creation is locked, so
        /// access is expected from one thread.
        /// </summary>
        public static ContextMenu SharedFSIContextMenu
        {
            get
            {
                if (_sharedFSIContextMenu == null)
                {
                    _sharedFSIContextMenu = new ContextMenu();
                }

                if (_sharedInstance == null)
                {
                    _sharedInstance = new IEContextMenuManager();
                }

                return _sharedFSIContextMenu;
            }
        }

        public static void UpdateContextMenuWithFSI(IEFileSystemItem selectedFSI, IEFileSystemItem currentDirectoryFSI)
        {
            // Reading the property forces _sharedInstance to exist before it is used below.
            _ = IEContextMenuManager.SharedFSIContextMenu;

            List<IEFileSystemItem> fsiList = new List<IEFileSystemItem>();

            if (selectedFSI != null)
            {
                // A null item gives an empty list, which leads to the multi-selection branch.
                fsiList.Add(selectedFSI);
            }

            _sharedInstance.UpdateContextMenuInstanceWithFSI(fsiList, currentDirectoryFSI);
        }

        public static void UpdateContextMenuWithFSI(List<IEFileSystemItem> selectedFSIs, IEFileSystemItem currentDirectoryFSI)
        {
            _ = IEContextMenuManager.SharedFSIContextMenu;

            _sharedInstance.UpdateContextMenuInstanceWithFSI(selectedFSIs, currentDirectoryFSI);

        }

        private void UpdateContextMenuInstanceWithFSI(List<IEFileSystemItem> selectedFSIs, IEFileSystemItem currentDirectoryFSI)
        {
            if (selectedFSIs == null)
            {
                selectedFSIs = new List<IEFileSystemItem>();
            }

            this._currentFSIs = selectedFSIs;
            this._currentDirectoryFSI = currentDirectoryFSI;

            // Cleared first so the standard items can be added again without already having a
            // parent. Lent items go back to their own menu.
            while (this._lendingContextMenu != null && _sharedFSIContextMenu.Items.Count > 0)
            {
                object menuItem = _sharedFSIContextMenu.Items[0];
                _sharedFSIContextMenu.Items.RemoveAt(0);
                this._lendingContextMenu.Items.Add(menuItem);
            }
            // Cleared even when nothing was lent, so a later rebuild returns items only to the
            // menu that lent them.
            this._lendingContextMenu = null;
            // Removes the standard items and separators left from the last rebuild.
            _sharedFSIContextMenu.Items.Clear();

            if(selectedFSIs.Count == 1)
            {
                IEFileSystemItem fsi = selectedFSIs[0];

                // An item that supplies its own menu lends that menu's items, moved in since an
                // element belongs to one menu only. The standard items appear only when the item's
                // menu is the shared one. A null menu leaves the list empty, and the menu is then
                // hidden.
                if(fsi.ContextMenu != _sharedFSIContextMenu)
                {
                    if (fsi.ContextMenu != null)
                    {
                        this._lendingContextMenu = fsi.ContextMenu;
                        while (this._lendingContextMenu.Items.Count > 0)
                        {
                            object menuItem = this._lendingContextMenu.Items[0];
                            this._lendingContextMenu.Items.RemoveAt(0);
                            _sharedFSIContextMenu.Items.Add(menuItem);
                        }

                    }

                }
                else
                {
                    // The item uses the shared menu, so it gets the standard commands, each
                    // enabled by that item's own flag. Refresh is not touched here and keeps its
                    // last state.
                    this.AddStandardMenuItems();

                    this.mi_Delete.IsEnabled = fsi.HandlesContextMenu_Delete;
                    this.mi_NewFolder.IsEnabled = fsi.HandlesContextMenu_NewFolder;
                    this.mi_AddFiles.IsEnabled = fsi.HandlesContextMenu_AddFiles;
                    this.mi_ExportToDestination.IsEnabled = fsi.HandlesContextMenu_ExportToDestination;
                    this.mi_ViewInExplorer.IsEnabled = fsi.HandlesContextMenu_ViewInExplorer;
                }

            }
            else
            {
                // Covers both an empty selection and several items. Each flag is an OR over the
                // selection. For example, if one of two items allows delete, Delete is enabled and
                // the delete action still receives both.
                this.AddStandardMenuItems();

                bool allowDelete = false;
                bool allowExport = false;
                bool allowViewInExplorer = false;

                foreach (IEFileSystemItem fsi in selectedFSIs)
                {
                    if(fsi.HandlesContextMenu_Delete)
                    {
                        allowDelete = true;
                    }

                    if (fsi.HandlesContextMenu_ExportToDestination)
                    {
                        allowExport = true;
                    }

                    if (fsi.HandlesContextMenu_ViewInExplorer)
                    {
                        allowViewInExplorer = true;
                    }

                }

                this.mi_Delete.IsEnabled = allowDelete;
                // New Folder and Add Files act on the current directory here, so they stay off
                // unless a directory is set and is not read-only.
                this.mi_NewFolder.IsEnabled = false;
                this.mi_AddFiles.IsEnabled = false;
                this.mi_ExportToDestination.IsEnabled = allowExport;
                this.mi_ViewInExplorer.IsEnabled = allowViewInExplorer;

                this.mi_Refresh.IsEnabled = true;

                if (currentDirectoryFSI != null)
                {
                    this.mi_NewFolder.IsEnabled = !this._currentDirectoryFSI.IsReadOnly();
                    this.mi_AddFiles.IsEnabled = !this._currentDirectoryFSI.IsReadOnly();
                }
            }

            // An empty menu, as when the selected item's own menu is null, is hidden rather than
            // shown blank.
            if (SharedFSIContextMenu.Items.Count > 0)
            {
                SharedFSIContextMenu.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                SharedFSIContextMenu.Visibility = System.Windows.Visibility.Hidden;
            }
        }
    }
}
