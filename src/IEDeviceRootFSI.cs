/*
 * Represents an attached device as a top-level tree node of one of two kinds: a device mounted as
 * a drive, built from DriveInfo, or a device reached through the device library, built from
 * IDIDevice. Each constructor builds its fixed set of children up front and makes Media the node
 * it forwards to. Whichever of _driveInfo or Device is set decides IsClassicTypeDevice versus
 * IsIOSTypeDevice, and with it the icon and control folder name. A static lookup finds drive-based
 * nodes among the root's children by drive name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IDeviceLibrary;

namespace iExplorer
{
    internal class IEDeviceRootFSI : IEFileSystemItem
    {
        /// <summary>
        /// A drive-mounted device has a single child, a Media node over the drive's root folder,
        /// and always shows the fixed display name passed to the base constructor.
        /// </summary>
        public IEDeviceRootFSI(DriveInfo di) : base(IEFileSystemItem.Root, FSItemType.Device, di.RootDirectory.FullName, "iPod Classic", true)
        {
            this._driveInfo = di;
            lock (this._children)
            {
                this.ClearChildren_ThreadSafe();
                // busyStatus holds the message while it is posted, so the finally block removes it
                // only if an exception struck before the normal removal. It is reset to null right
                // after that removal so the message is not removed twice.
                string busyStatus = null;
                try
                {
                    string busyStatus_LoadingMedia = "Loading Media...";
                    busyStatus = busyStatus_LoadingMedia;
                    IEBusyStatusManager.AddBusyStatusMessage(busyStatus_LoadingMedia);
                    this.FSIMedia = new IELocalFSI(this, di.RootDirectory.FullName, true, true);
                    this.FSIMedia._displayName = "Media";
                    this.AddChildNode_ThreadSafe(this.FSIMedia);
                    IEBusyStatusManager.RemoveBusyStatusMessage(busyStatus_LoadingMedia);
                    busyStatus = null;
                    this._forwardingFSI = this.FSIMedia;
                }
                catch (Exception e)
                {
                    // A failure is only logged; the node is still created, and the Media child may
                    // be missing.
                    MPCrashReporter.LogViewer.LogEvent(LogViewerEventTypes.ERROR, string.Format("IEDeviceRootFSI() caught exception: {0}", e.ToString()));
                }
                finally
                {
                    if (busyStatus != null)
                    {
                        IEBusyStatusManager.RemoveBusyStatusMessage(busyStatus);
                    }
                }
            }
        }

        /// <summary>
        /// For a library device, children are added in the order Root (only when the jailbreak-root
        /// service path exists), Media, Apps and Backup, each step wrapped in its own busy message.
        /// _childrenAreLoaded is Loading during this and Loaded at the end.
        /// </summary>
        public IEDeviceRootFSI(IEFileSystemItem parentFSI, IDIDevice device) : base(parentFSI, FSItemType.Device, null, device.deviceName, true)
        {
            // Device must be set first, because the IEBackupFSI constructor below reads
            // parent.Device.deviceID.
            this.Device = device;
            this.ClearChildren_ThreadSafe();
            this._childrenAreLoaded = IEFSIChildrenLoadingStatus.Loading;
            string busyStatus_LoadingAFC2 = "Loading Jailbroken Root...";
            IEBusyStatusManager.AddBusyStatusMessage(busyStatus_LoadingAFC2);

            IDPathInfo afc2PathInfo = new IDPathInfo(device, "/", "com.apple.afc2", false);
            // Existence is checked once here, so IsAFC2Available reflects the device as it was
            // when the node was built.
            if (afc2PathInfo.Exists)
            {
                this.FSIJailbreakRoot = new IEDevicePathFSI(this, afc2PathInfo, "Root");
                this.AddChildNode_ThreadSafe(this.FSIJailbreakRoot);
            }
            IEBusyStatusManager.RemoveBusyStatusMessage(busyStatus_LoadingAFC2);

            string busyStatus_LoadingMedia = "Loading Media...";
            IEBusyStatusManager.AddBusyStatusMessage(busyStatus_LoadingMedia);
            IDPathInfo afcPathInfo = new IDPathInfo(device, "/", "com.apple.afc", false);
            this.FSIMedia = new IEDevicePathFSI(this, afcPathInfo, "Media");
            this.AddChildNode_ThreadSafe(this.FSIMedia);
            this._forwardingFSI = this.FSIMedia;
            IEBusyStatusManager.RemoveBusyStatusMessage(busyStatus_LoadingMedia);

            string busyStatus_LoadingApps = "Loading Apps...";
            IEBusyStatusManager.AddBusyStatusMessage(busyStatus_LoadingApps);
            this.FSIApps = new IEDeviceAppAccessFSI(this);
            this.AddChildNode_ThreadSafe(this.FSIApps);
            IEBusyStatusManager.RemoveBusyStatusMessage(busyStatus_LoadingApps);

            string busyStatus_LoadingBackup = "Loading Backup...";
            IEBusyStatusManager.AddBusyStatusMessage(busyStatus_LoadingBackup);
            this.FSIBackup = new IEBackupFSI(this);
            this.AddChildNode_ThreadSafe(this.FSIBackup);
            IEBusyStatusManager.RemoveBusyStatusMessage(busyStatus_LoadingBackup);

            this._childrenAreLoaded = IEFSIChildrenLoadingStatus.Loaded;
        }

        public bool IsAFC2Available
        {
            get
            {
                return this.FSIJailbreakRoot != null;
            }
        }

        public override string SpecialIconPath
        {
            get
            {
                string iosDeviceImage = null;
                if (this.IsIOSTypeDevice)
                {
                    iosDeviceImage = this.Device.DeviceImageUri.OriginalString;
                    if (iosDeviceImage != null)
                    {
                        iosDeviceImage = iosDeviceImage.Replace("/IDeviceLibrary;component", "pack://application:,,,/IDeviceLibrary;component");
                    }
                }
                // Drive-based devices, and library devices without an image, fall back to the
                // bundled default image.
                if (iosDeviceImage == null)
                {
                    iosDeviceImage = "pack://application:,,,/iBrowse;component/Images/DeviceOverviewUI/iPodClassic.png";
                }
                return iosDeviceImage;
            }
        }

        public override IEFileSystemItem.IESpecialIconStatus SpecialIconStatus
        {
            get
            {
                return IEFileSystemItem.IESpecialIconStatus.Loaded;
            }
            // The getter always reports Loaded; a value stored through the base setter is not read
            // back here.
            set
            {
                base.SpecialIconStatus = value;
            }
        }

        public override bool ShouldForward()
        {
            return false;
        }

        public override bool IsReadOnly()
        {
            return true;
        }

        /// <summary>
        /// Only drive-based nodes can match, because library devices have no _driveInfo. The name
        /// is compared with DriveInfo.RootDirectory.Name, such as "E:\". A null name throws, and an
        /// unknown name returns null.
        /// </summary>
        public static IEDeviceRootFSI GetDeviceRootWithDriveName(string driveName)
        {
            if (driveName == null)
            {
                throw new Exception("Drive info can't be null");
            }
            IEDeviceRootFSI deviceRootWithPath = null;
            foreach (IEFileSystemItem item in IERootFSI.SharedInstance.Children)
            {
                if (item.FSIType == FSItemType.Device)
                {
                    IEDeviceRootFSI deviceFSI = item as IEDeviceRootFSI;
                    if (deviceFSI != null && deviceFSI._driveInfo != null && driveName == deviceFSI._driveInfo.RootDirectory.Name)
                    {
                        deviceRootWithPath = deviceFSI;
                        break;
                    }
                }
            }
            return deviceRootWithPath;
        }

        public bool IsClassicTypeDevice
        {
            get
            {
                return this._driveInfo != null;
            }
        }

        public bool IsIOSTypeDevice
        {
            get
            {
                return this.Device != null;
            }
        }

        public string ITunesControlDirectoryName
        {
            get
            {
                // Library devices use the first control folder name, and drive-based devices use
                // the second.
                if (this.IsIOSTypeDevice)
                {
                    return "iTunes_Control";
                }
                return "iPod_Control";
            }
        }

        public IEDevicePathFSI FSIDocuments
        {
            get
            {
                // The folder is resolved once and cached. Media's children are loaded if needed
                // and searched for "Documents" by display name, and if none exists the folder is
                // created under Media. The foreach casts each child to IEDevicePathFSI.
                if (this._fsiDocuments == null)
                {
                    this.FSIMedia.LoadChildrenIfNeeded();
                    foreach (IEDevicePathFSI fsi in this.FSIMedia.Children)
                    {
                        if (fsi.DisplayName == "Documents")
                        {
                            this._fsiDocuments = fsi;
                            break;
                        }
                    }
                    if (this._fsiDocuments == null)
                    {
                        this._fsiDocuments = (IEDevicePathFSI)this.FSIMedia.AddNewFolderChild("Documents", false);
                    }
                }
                return this._fsiDocuments;
            }
        }

        /// <summary>
        /// These readonly child references are fixed by the constructor. FSIJailbreakRoot stays
        /// null when the jailbreak-root path is absent, and Device or _driveInfo is null depending
        /// on which constructor ran.
        /// </summary>
        public readonly IEFileSystemItem FSIMedia;

        public readonly IEFileSystemItem FSIJailbreakRoot;

        public readonly IEBackupFSI FSIBackup;

        public readonly IEDeviceAppAccessFSI FSIApps;

        public readonly IDIDevice Device;

        public readonly DriveInfo _driveInfo;

        private IEDevicePathFSI _fsiDocuments;
    }
}
