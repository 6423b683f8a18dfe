/*
 * Represents the "Apps" node under a device root and lists the device's installed apps as child
 * directory nodes. On the first RefreshChildren, LoadChildrenThreadStart asks the device for its
 * app bundles and builds one IEDeviceAppDirectoryFSI per bundle, with a path chosen by
 * AccessTypeForAppDir. It keeps both the full sorted list and the subset that has some access.
 * Each refresh then fills _children from one of those lists according to the
 * ShowOnlyAppsWithFileAccess setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IDeviceLibrary;
using iExplorer.File_System_Item.App_Access;
using iExplorer.File_System_Item;



namespace iExplorer
{
	sealed class IEDeviceAppAccessFSI : IEFileSystemItem
	{
		protected List<IEFileSystemItem> _allApps = new List<IEFileSystemItem>();
		protected List<IEFileSystemItem> _appsWithFileAccess = new List<IEFileSystemItem>();

		internal IEDeviceAppAccessFSI(IEFileSystemItem deviceParent)
			: base(deviceParent, FSItemType.AppAccess, null, "Apps", true)
		{
		}

		/// <summary>
		/// Null when the parent node is not an IEDeviceRootFSI.
		/// </summary>
		public IEDeviceRootFSI DeviceRootFSI
		{
			get { return ParentNode as IEDeviceRootFSI; }
		}
		public override bool HandlesContextMenu_Open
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


		internal override bool IsTopMostType()
		{
			// Only root FSI's should return true for this method
			return true;
		}
		
		/// <summary>
		/// Runs on the calling thread, because RefreshChildren calls it directly. A busy message is
		/// shown for the whole load, plus one for each app while its node is built.
		/// </summary>
		private void LoadChildrenThreadStart()
		{
			string loadingTopLblString = "Loading Apps...";
			IEBusyStatusManager.AddBusyStatusMessage(loadingTopLblString);
			
			lock(_children)
			{
				ClearChildren_ThreadSafe();
			}

			Dictionary<string, IDDeviceApplicationInfo> appBundles = DeviceRootFSI.Device.AppBundles();

			if (appBundles != null)
			{
				List<IEDeviceAppDirectoryFSI> allApps = new List<IEDeviceAppDirectoryFSI>();

				foreach (KeyValuePair<string, IDDeviceApplicationInfo> kvp in appBundles)
				{
					string busyStatusLoadString = string.Format("Loading {0}...", kvp.Value.DisplayName);
					IEBusyStatusManager.AddBusyStatusMessage(busyStatusLoadString);
					AppAccessType access = AccessTypeForAppDir(kvp.Value);
					// Only Documents access roots the path at "/Documents"; Root and None both use
					// "/".
					string docString = access == AppAccessType.Documents ? @"/Documents" : @"/";

					IDPathInfo info = new IDPathInfo(DeviceRootFSI.Device, docString, kvp.Key, true);

					string nameString = kvp.Value.DisplayName;
					// we need at least one char
					nameString = Utilities.MPUtilities.RemoveInvalidFileSystemCharactersFromFileName(nameString);
					// The sanitizer can leave nothing, for example when a display name is made
					// only of invalid characters, so the bundle identifier key is used instead.
					if (nameString == null || nameString.Length == 0)
					{
						// to be safe, add bundle identifier.
						nameString = kvp.Key;
					}

					IEDeviceAppDirectoryFSI childNode = new IEDeviceAppDirectoryFSI(this, info, nameString, access);
					allApps.Add(childNode);

					IEBusyStatusManager.RemoveBusyStatusMessage(busyStatusLoadString);
				}
				allApps.Sort();	

				IEnumerable<IEDeviceAppDirectoryFSI> appsWithFileAccessNode = from fsi in allApps where fsi.AccessType != AppAccessType.None select fsi;

				_allApps = new List<IEFileSystemItem>(allApps);
				_appsWithFileAccess = new List<IEFileSystemItem>(appsWithFileAccessNode);

				lock(_children)
				{
					foreach (IEDevicePathFSI childNode in allApps)
					{
						AddChildNode_ThreadSafe(childNode);
					}
				}
				_lastRefreshChildrenDate = DateTime.Now;
			}
			else
			{
				Console.WriteLine("No app bundles were loaded.");
			}

			IEBusyStatusManager.RemoveBusyStatusMessage(loadingTopLblString);
			// Set even when no bundles came back, so later refreshes do not retry the load.
			_childrenAreLoaded = IEFSIChildrenLoadingStatus.Loaded;
		}

		/// <summary>
		/// Loads once, then on every call rebuilds _children from _allApps or _appsWithFileAccess,
		/// so a change to the setting takes effect on the next refresh without reloading from the
		/// device.
		/// </summary>
		public override void RefreshChildren()
		{
			if (_childrenAreLoaded == IEFSIChildrenLoadingStatus.NotLoaded)
			{
				_childrenAreLoaded = IEFSIChildrenLoadingStatus.Loading;
				LoadChildrenThreadStart();
			}

			lock(_children)
			{
				IEMainWindow.InvokeOnActiveOrNow(true, delegate()
				{
					bool showAllApps = !iBrowse.Properties.Settings.Default.ShowOnlyAppsWithFileAccess;
					List<IEFileSystemItem> appsToAdd = showAllApps ? _allApps : _appsWithFileAccess;
					_children.Clear();

					foreach(IEFileSystemItem fsi in appsToAdd)
					{
						_children.Add(fsi);
					}
				});
			}

			_lastRefreshChildrenDate = DateTime.Now;
		}

		public override bool IsReadOnly()
		{
			return true;
		}

		public override string SpecialIconPath
		{
			get
			{
				return @"/iBrowse;component/Images/Custom Folder Images/AppIcon.png";
			}
		}

		public override IESpecialIconStatus SpecialIconStatus
		{
			get
			{
				return IESpecialIconStatus.Loaded;
			}
			set
			{

			}
		}

		#region Device App Bundle Methods
		
		/// <summary>
		/// Without restriction every app gets Root. With it, built-in apps get Root, App Store apps
		/// without file sharing get None, and those with file sharing get Documents.
		/// </summary>
		internal AppAccessType AccessTypeForAppDir(IDDeviceApplicationInfo appInfo)
		{
			if (!AppRootIsRestricted())
			{
				return AppAccessType.Root;
			}

			// we need to consider built-in apps
			if (!appInfo.IsFromAppStore)
			{
				return AppAccessType.Root;
			}

			if (!appInfo.FileSharingEnabled)
			{
				return AppAccessType.None;
			}

			return AppAccessType.Documents;
		}
		
		/// <summary>
		/// Parses ProductVersion: "9.0" and "8.3" give true, while "8.2.1" and "7.1" give false. If
		/// the major part fails to parse, majorVersion is 0 and the result is false.
		/// </summary>
		internal bool AppRootIsRestricted()
		{
			string versStr = this.GetDeviceRootFSI().Device.ProductVersion;
			string[] versions = versStr.Split(new char[]{'.'});
			int majorVersion;
			bool success = int.TryParse(versions[0], out majorVersion);
			if (success && majorVersion > 8)
			{
				return true;
			}
			else if (majorVersion == 8 && versions.Length > 1)
			{
				int minorVersion;
				success = int.TryParse(versions[1], out minorVersion);
				if (success && minorVersion >= 3)
				{
					return true;
				}
			}

			return false;
		}

		#endregion

	}

}
