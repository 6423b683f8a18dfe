/*
 * Holds the single root of the item tree, created lazily under a lock with one backup-access
 * child. The AddDeviceItem overloads insert device nodes at the front of its child list, and the
 * Remove methods take them out by node or by drive name. A device added while no other is present
 * becomes the node the root forwards to. Children change only through these static methods, since
 * RefreshChildren does nothing.
 */
using System.Collections.Generic;
using System.IO;
using IDeviceLibrary;
using System.Windows;

namespace iExplorer
{
    internal class IERootFSI : IEFileSystemItem
    {
        private static IERootFSI _sharedInstance = null;
        private static object _locker = new object();
        /// <summary>
        /// Called by SharedInstance, which keeps one instance; the child list starts with only the
        /// backup access node and is marked Loaded.
        /// </summary>
        internal IERootFSI() : base(null, FSItemType.Root, null, "iBrowse", true)
		{
            this.ClearChildren_ThreadSafe();
            IEBackupAccessFSI backupAccessFSI = new IEBackupAccessFSI(this);
            this.AddChildNode_ThreadSafe(backupAccessFSI);
			this._childrenAreLoaded = IEFSIChildrenLoadingStatus.Loaded;
		}

        public static IERootFSI SharedInstance
        {
            get
            {
                // The lock makes creation happen once, even when several threads read
                // SharedInstance for the first time at once.
                lock (_locker)
                {
                    if (_sharedInstance == null)
                    {
                        _sharedInstance = new IERootFSI();
                    }
                    return _sharedInstance;
                }
            }
        }

        public static List<IEDeviceRootFSI> AllDeviceItems
        {
            get
            {
                List<IEDeviceRootFSI> deviceItems = new List<IEDeviceRootFSI>();

                // Locks the live child collection and returns a new list, so callers can iterate
                // the snapshot without holding the lock.
                lock (IERootFSI.SharedInstance.Children)
                {
                    foreach (IEFileSystemItem fsi in IERootFSI.SharedInstance.Children)
                    {
                        if (fsi.FSIType == FSItemType.Device)
                        {
                            deviceItems.Add((IEDeviceRootFSI)fsi);
                        }
                    }
                }
                return deviceItems;
            }
        }

        public static IEDeviceRootFSI AddDeviceItem(DriveInfo di)
        {
            string busyStatus_LoadingDevice = "Loading Device...";
            IEBusyStatusManager.AddBusyStatusMessage(busyStatus_LoadingDevice);

            IEDeviceRootFSI deviceRoot = new IEDeviceRootFSI(di);
            // Inserting at index 0 puts the newest device first. A count of 1 afterwards means it
            // is the only device, and only then does it become the root's forwarding target.
            IERootFSI.SharedInstance._children.Insert(0, deviceRoot);
            if (IERootFSI.AllDeviceItems.Count == 1)
            {
                IERootFSI.SharedInstance._forwardingFSI = deviceRoot;
            }

            IEBusyStatusManager.RemoveBusyStatusMessage(busyStatus_LoadingDevice);
            return deviceRoot;
        }

        public static IEDeviceRootFSI AddDeviceItem(IDIDevice device)
        {
            string busyStatus_LoadingDevice = string.Format("Loading {0}...", device.deviceName);
            IEBusyStatusManager.AddBusyStatusMessage(busyStatus_LoadingDevice);

            IEDeviceRootFSI deviceRoot = null;
            // The node is built and inserted inside InvokeOnActiveOrNow with true as its first
            // argument, and the local deviceRoot carries the new node out of the delegate.
            IEMainWindow.InvokeOnActiveOrNow(true, delegate
            {
                deviceRoot = new IEDeviceRootFSI(IERootFSI.SharedInstance, device);
                IERootFSI.SharedInstance._children.Insert(0, deviceRoot);
                if (IERootFSI.AllDeviceItems.Count == 1)
                {
                    IERootFSI.SharedInstance._forwardingFSI = deviceRoot;
                }
            });

            IEBusyStatusManager.RemoveBusyStatusMessage(busyStatus_LoadingDevice);
            return deviceRoot;
        }

        public static void RemoveDeviceWithDriveName(string driveName)
        {
            // Unknown names are ignored; a null name makes GetDeviceRootWithDriveName throw.
            IEDeviceRootFSI devRootFSI = IEDeviceRootFSI.GetDeviceRootWithDriveName(driveName);
            if (devRootFSI != null)
            {
                IERootFSI.RemoveDeviceRootFSI(devRootFSI);
            }
        }

        public static void RemoveDeviceRootFSI(IEDeviceRootFSI devRootFSI)
        {
            IERootFSI.SharedInstance.RemoveChildNode_ThreadSafe(devRootFSI);
        }

        /// <summary>
        /// The root cannot be removed, counts as the topmost type, and is read-only.
        /// </summary>
        internal override bool CanBeRemoved
        {
            get
            {
                return false;
            }
        }

		internal override bool IsTopMostType()
		{
			return true;
		}

        public override bool IsReadOnly()
		{
			return true;
		}

        public override void RefreshChildren()
        {
        }

        public override bool ShouldForward()
        {
            return false;
        }

        public override IEFileSystemItem.IESpecialIconStatus SpecialIconStatus
        {
            get
            {
                return IEFileSystemItem.IESpecialIconStatus.Loaded;
            }
            set
            {
                base.SpecialIconStatus = value;
            }
        }

        public override string SpecialIconPath
        {
            get
            {
                return "pack://application:,,,/iBrowse.ico";
            }
        }
	}
}
