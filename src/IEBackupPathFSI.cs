/*
 * Represents one file or folder inside a backup domain as a read-only tree node. The constructor
 * asks the backup object whether the item is a folder. Folders get a child list that
 * RefreshChildren fills from the backup's item children, while files get the path of their copy on
 * local disk. File reads, length and streaming all go through that local copy, which is wrapped
 * lazily in an IELocalFSI.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
 
namespace iExplorer
{
    internal class IEBackupPathFSI : IEFileSystemItem
    {
        /// <summary>
        /// Folders have no local file, so they return null. For files, the IELocalFSI is created on
        /// first use, with no parent, and then reused.
        /// </summary>
        private IELocalFSI LocalFSI
        {
            get
            {
                if (this.IsDirectory)
                {
                    return null;
                }
                if (this._localFSI == null)
                {
                    this._localFSI = new IELocalFSI(null, this.LocalPath, true, true);
                }
                return this._localFSI;
            }
        }

        public IEBackupPathFSI(IEFileSystemItem parent, string domain, string itemName) : base(parent, FSItemType.DeviceBackupPath, true)
        {
            this._relativePath = itemName;
            this._domainName = domain;
            // "/" marks a domain root, which is shown under the domain name;
            // IEBackupFSI.GetBackupPathFSI relies on this when matching domains.
            if (itemName == "/")
            {
                this._displayName = domain;
            }
            else
            {
                this._displayName = itemName;
            }
            MPDeviceBackup backup = base.BackupRootFSI.Backup;
            // The folder or file decision is made once here and fixes which members apply: folders
            // get an empty child list and no local path, and files get a local path and no child
            // list.
            if (backup.IsItemFolder(this.FullPath, domain))
            {
                this._fileOrFolder = IEFileSystemItemFolderOrFile.Folder;
                this._children = new ObservableCollection<IEFileSystemItem>();
                this._localPath = null;
                return;
            }
            this._fileOrFolder = IEFileSystemItemFolderOrFile.File;
            this._localPath = backup.ItemLocalPath(this.FullPath, domain);
        }

        public override void RefreshChildren()
        {
            // Only folders have a child list to refresh.
            if (!this.IsDirectory)
            {
                return;
            }
            // The lock is held until InvokeOnActiveOrNow returns. The list is rebuilt from scratch
            // each time, and a null result from ItemChildren leaves it empty.
            lock (this._children)
            {
                this._childrenAreLoaded = IEFileSystemItem.IEFSIChildrenLoadingStatus.Loading;
                bool performInBackgroundIfInactive = true;
                IEMainWindow.InvokeOnActiveOrNow(performInBackgroundIfInactive, delegate
                {
                    this._children.Clear();
                    MPDeviceBackup backup = BackupRootFSI.Backup;
                    string myFullPath = this.FullPath;
                    if (backup.IsItemFolder(myFullPath, this._domainName))
                    {
                        string[] itemChildren = backup.ItemChildren(myFullPath, this._domainName);
                        if (itemChildren != null)
                        {
                            while (this._children.Count > 0)
                            {
                                this._children.RemoveAt(0);
                            }
                            foreach (string childName in itemChildren)
                            {
                                // Children share this node's domain and take the bare child name
                                // as their relative path.
                                IEBackupPathFSI childFSI = new IEBackupPathFSI(this, this._domainName, childName);
                                this._children.Add(childFSI);
                            }
                            Console.Out.WriteLine("Loaded {0} children", this._children.Count);
                        }
                    }
                });
                this._childrenAreLoaded = IEFileSystemItem.IEFSIChildrenLoadingStatus.Loaded;
                this._lastRefreshChildrenDate = DateTime.Now;
            }
        }

        /// <summary>
        /// IEDragObject passes this method as a drag descriptor's content source. For files, it
        /// copies the whole local backup file into the target stream.
        /// </summary>
        public override void WriteStream(Stream stream)
        {
            if (this.IsDirectory)
            {
                base.WriteStream(stream);
                return;
            }
            FileStream fs = new FileStream(this.LocalPath, FileMode.Open, FileAccess.Read);
            if (fs != null)
            {
                try
                {
                    fs.CopyTo(stream);
                }
                finally
                {
                    fs.Close();
                }
            }
        }


        public override string LocalPath
        {
            get
            {
                return this._localPath;
            }
        }

        /// <summary>
        /// Backup files already sit on local disk, so the cached path is the local path and
        /// CachedFilePathIsLoaded is always true.
        /// </summary>
        public override string CachedFilePath
        {
            get
            {
                return this.LocalPath;
            }
        }

        /// <summary>
        /// Returns the length of the local copy, or null for folders; the setter ignores values.
        /// </summary>
        public override ulong? FileLength
        {
            get
            {
                if (this.LocalFSI != null)
                {
                    return this.LocalFSI.FileLength;
                }
                return null;
            }
            set
            {
            }
        }

        /// <summary>
        /// Reads go straight to the local backup copy through LocalFSI.
        /// </summary>
        public override byte[] ReadBytes(long dataOffset, int dataLength)
        {
            return this.LocalFSI.ReadBytes(dataOffset, dataLength);
        }

        public override int WriteBytes(long dataOffset, byte[] buffer)
        {
            return this.LocalFSI.WriteBytes(dataOffset, buffer);
        }

        public override bool IsReadOnly()
        {
            return true;
        }

        public override bool HandlesContextMenu_Open
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Open With and View in Explorer are offered only for files, while Open, Copy and Export
        /// also apply to folders.
        /// </summary>
        public override bool HandlesContextMenu_OpenWith
        {
            get
            {
                return !this.IsDirectory;
            }
        }

        public override bool HandlesContextMenu_Copy
        {
            get
            {
                return true;
            }
        }

        public override bool HandlesContextMenu_ExportToDestination
        {
            get
            {
                return true;
            }
        }

        public override bool HandlesContextMenu_ViewInExplorer
        {
            get
            {
                return !this.IsDirectory;
            }
        }

        public override bool CachedFilePathIsLoaded
        {
            get
            {
                return true;
            }
        }

        private string _domainName;

        private string _localPath;

        private IELocalFSI _localFSI;
    }
}
