/*
 * Builds the single root row that lists local backups. The constructor refuses a second instance
 * and adds one child row per backup path found. Children are marked loaded even when the lookup
 * throws; the error is only logged. The instance stays reachable through SharedInstance and is
 * read-only.
 */
#region Using Directives

using System;

#endregion

namespace iExplorer {
	//This FSI represents an actual row in iBrowser's Outline view.
	internal class IEBackupAccessFSI : IEFileSystemItem {
		private static IEBackupAccessFSI _sharedInstance;
		public IEBackupAccessFSI(IEFileSystemItem parent) : base(parent, FSItemType.LocalBackupRoot, true) {
			// A second construction throws before any state changes, so the first instance stays
			// registered.
			if(_sharedInstance != null) {
				throw new Exception("Tried to initialize IEBackupAccessFSI twice, this is a singleton, there can be only one.");
			}
			_sharedInstance = this;

			_displayName = "Browse iTunes Backups";
			_fileOrFolder = IEFileSystemItemFolderOrFile.Folder;

			try {
				string[] backupDirs = MPDeviceBackup.GetValidBackupPaths(null);
				SetChildrenAsEmpty_ThreadSafe();
				if (backupDirs != null && backupDirs.Length > 0) {
					foreach (string fullPath in backupDirs) {
						IEBackupFSI newChild = new IEBackupFSI(this, fullPath);
						AddChildNode_ThreadSafe(newChild);
					}
				}
			} catch(Exception e) {
				MPCrashReporter.LogViewer.LogEvent("IEBackupAccessFSI caught an exception: " + e.ToString());
			}
			_childrenAreLoaded = IEFSIChildrenLoadingStatus.Loaded;
		}

		public override bool IsReadOnly() {
			return true;
		}

		public static IEBackupAccessFSI SharedInstance {
			get {
				return _sharedInstance;
			}
		}
	}
}
