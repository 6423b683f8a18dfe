/*
 * Represents a file or directory on a connected device as a tree row, identified by path info that
 * holds the device, the service and the path. RefreshChildren loads a directory's children by
 * diffing the device listing against the existing rows, then applies the adds and removals through
 * the main window. CachedFilePath copies a file's content into a temp file on demand. Copies, new
 * folders, deletes, renames and moves call the device first, then add rows or refresh the tree.
 * Icons, context-menu flags and drop results come from the path, the service and the directory
 * flag.
 */
#region Using Directives

using System;
using System.Collections.Generic;

using iExplorer.Actions;
using iExplorer.Utilities;

using System.Windows;
using System.Collections.ObjectModel;

using System.IO;
using IDeviceLibrary;

#endregion

namespace iExplorer {
	//This FSI represents an actual row in iBrowser's Outline view.
	internal class IEDevicePathFSI : IEFileSystemItem {

		#region PathInfo

		/// <summary>
		/// A parent's refresh replaces this through UpdatePathInfo, and RefreshPathInfo replaces it
		/// too. Device and Service read through it, so they follow the latest value.
		/// </summary>
		private IDPathInfo _idPathInfo; 

		/// <summary>
		/// The row name and the directory flag come from the path info. This overload passes no
		/// display name.
		/// </summary>
		public IEDevicePathFSI(IEFileSystemItem parentFSI, IDPathInfo pathInfo)
			: base(parentFSI, FSItemType.DevicePath, pathInfo.Filename, null, pathInfo.IsDirectory) {
			_idPathInfo = pathInfo;
			
		}

		public IEDevicePathFSI(IEFileSystemItem parentFSI, IDPathInfo pathInfo, string dispName)
			: base(parentFSI, FSItemType.DevicePath, pathInfo.Filename, dispName, pathInfo.IsDirectory) {
			_idPathInfo = pathInfo;
			
		}

		public IDeviceLibrary.IDIDevice Device {
			get {
				return _idPathInfo.Device;
			}
		}

		public string Service {
			get {
				return _idPathInfo.Service;
			}
		}

		private void UpdatePathInfo(IDPathInfo newInfo) {
			_idPathInfo = newInfo;
			// Children are listed again only if they were already loaded, so directories that were
			// never expanded stay unloaded.
			if(_childrenAreLoaded == IEFSIChildrenLoadingStatus.Loaded) {
				RefreshChildren();
			}
		}

		public override void RenameWithRelativePath(string newName) {
			// Null or empty names are ignored. The new full path is the parent's full path joined
			// to the name with '/'.
			if (!string.IsNullOrEmpty(newName)) {
				RelativePath = newName;
				MoveWithNewFullPath(this.ParentNode.FullPath + "/" + newName);
			}
		}

		public override void RefreshChildren() {
			// The lock covers only the status check and the switch to Loading. If another thread
			// is already loading, this call returns at once without waiting.
			lock (this) {
				if(_childrenAreLoaded == IEFSIChildrenLoadingStatus.Loading) {
					// In these cases, DO NOT SET childrenAreLoaded to false.  Just wait for the other Thread to finish what it's doing.
					return;
				}
				_childrenAreLoaded = IEFSIChildrenLoadingStatus.Loading;
			}
			string openingStatusMessage = string.Format("Opening Directory {0}...", this.DisplayName);
			IEBusyStatusManager.AddBusyStatusMessage(openingStatusMessage);
			string loadingStatusMessage = string.Format("Loading {0}", this.DisplayName);
			try {
				if (_idPathInfo.IsDirectory) {
					// 1. Get the Mobile Folder 
					IDPathInfo mobileFolder = new IDPathInfo(_idPathInfo.Device, _idPathInfo.FullPath, _idPathInfo.Service, false);
					if (mobileFolder.Exists) {
						List<IDPathInfo> mobilePathChildren = mobileFolder.Children;

						
						// Steps 2 and 3 only read _children under this lock; the actual changes
						// are made in the delegate passed to the main window.
						lock (_children) {
							// 2. Determine which FSIs should be deleted
							List<IEFileSystemItem> childrenToRemove = new List<IEFileSystemItem>();
							string fsiRelativePath;
							bool fsiIsDir;
							foreach (IEFileSystemItem child in _children) {
								// Rows of other types are neither matched nor removed.
								if (child.FSIType != FSItemType.DevicePath) {
									continue;
								}
								IEDevicePathFSI fsi = (IEDevicePathFSI)child;
								fsiRelativePath = fsi.RelativePath;
								fsiIsDir = fsi.IsDirectory;
								IDPathInfo pathInfoForFSI = null;

								// Find the matching mobile file
								foreach (IDPathInfo mobileChildInfo in mobilePathChildren) {
									// A match needs the same name and the same file or directory
									// kind. A file replaced by a directory of the same name is
									// therefore removed and added back as a new row.
									if (mobileChildInfo.Filename == fsiRelativePath && fsiIsDir == mobileChildInfo.IsDirectory) {
										pathInfoForFSI = mobileChildInfo;
										break;
									}
								}

								// Remove if no Longer exists
								if (pathInfoForFSI != null) {
									// When the stored info differs from the fresh info, the temp
									// copy is deleted so that CachedFilePath fetches the file
									// again.
									if (!fsi._idPathInfo.Equals(pathInfoForFSI)) {
										fsi.DeleteCachedFile();
									}
									// For a child directory whose children are loaded, this calls
									// its RefreshChildren, so a refresh walks down every loaded
									// subtree.
									fsi.UpdatePathInfo(pathInfoForFSI);
								} else {
									// removes the FSI for a file deleted from the mobile file system.
									childrenToRemove.Add(fsi);
								}

							}

							// 3. Determine which FSIs should be added
							List<IEDevicePathFSI> newlyAddedChildren = new List<IEDevicePathFSI>();

							foreach (IDPathInfo mobileChildInfo in mobileFolder.Children) {
								//  For each folder, see if it exists as a FSI
								// If it doesn't, create it
								string filename = mobileChildInfo.Filename;
								bool isDirectory = mobileChildInfo.IsDirectory;

								bool childExists = false;
								// A device entry counts as new only if no device-path row has the
								// same name and kind.
								foreach (IEFileSystemItem child in _children) {
									if (child.FSIType != FSItemType.DevicePath) {
										continue;
									}
									IEDevicePathFSI fsi = (IEDevicePathFSI)child;

									if (fsi.RelativePath == filename && fsi.IsDirectory == isDirectory) {
										childExists = true;
										break;
									}
								}
								if (!childExists) {
									IEDevicePathFSI newFSI = new IEDevicePathFSI(this, mobileChildInfo);
									newlyAddedChildren.Add(newFSI);
								}
							}


							// 4. Invoke on MainThread:  Add all new and remove all to-be-deleted FSIs.
							IEMainWindow.InvokeOnActiveOrNow(true, delegate() {
								// The ObservableCollection returned by Children is changed only
								// inside this delegate.
								foreach (IEFileSystemItem child in childrenToRemove) {
									_children.Remove(child);
								}

								foreach (IEDevicePathFSI child in newlyAddedChildren) {
									_children.Add(child);
								}

							});

						}
						IEBusyStatusManager.RemoveBusyStatusMessage(loadingStatusMessage);
					}
					// The status becomes Loaded even when the folder no longer exists on the
					// device; a non-directory is set back to NotLoaded.
					_childrenAreLoaded = IEFSIChildrenLoadingStatus.Loaded;
				} else {
					_childrenAreLoaded = IEFSIChildrenLoadingStatus.NotLoaded;
				}
			} catch(Exception e) {
				Console.WriteLine("Couldn't load children.  " + e.ToString());
				
				IEBusyStatusManager.RemoveBusyStatusMessage(loadingStatusMessage);
				// Any failure leaves the status NotLoaded rather than Loading, so a later call can
				// try again.
				_childrenAreLoaded = IEFSIChildrenLoadingStatus.NotLoaded;
			}
			IEBusyStatusManager.RemoveBusyStatusMessage(openingStatusMessage);
			_lastRefreshChildrenDate = DateTime.Now;
		}

		public override ObservableCollection<IEFileSystemItem> Children {
			get {
				return _children;
			}
		}

		/// <summary>
		/// Deletes only the local temp copy; the file on the device is untouched.
		/// </summary>
		public void DeleteCachedFile() {
			if(_cachedFilePath != null) {
				File.Delete(_cachedFilePath);
				_cachedFilePath = null;
			}
		}

		public override string CachedFilePath {
			get {
				// Directories never get a cached file. A file is copied from the device on first
				// access, and that path is reused until DeleteCachedFile clears it.
				if(_cachedFilePath == null && !IsDirectory) {
					// Status Message
					string statusMessage = string.Format("Loading {0}", this.RelativePath);
					try {
						IEBusyStatusManager.AddBusyStatusMessage(statusMessage);

						// Create new Path
						string destPath = Path.Combine(MPUtilities.TempDirectory, this.DisplayName);
						// The temp name is incremented so an existing temp file is not
						// overwritten, and the extension from RelativePath is applied afterwards.
						destPath = MPUtilities.IncrementFilePathIfNeeded(destPath);

						// Add to cached file names if needed
						string extension = IDPathInfo.UnixGetPathExtension(this.RelativePath);
						if(extension != null) {
							destPath = Path.ChangeExtension(destPath, extension);
						}

						// Actual Copy
						string sourcePath = this.FullPath;
						// If the device reports that the copy failed, the field stays null and
						// null is returned, so the next access tries again.
						if(Device.CopyFromDeviceToComputer(sourcePath, destPath, _idPathInfo.Service)) {
							_cachedFilePath = destPath;
						}
					} catch(DirectoryNotFoundException e) {
						// A missing directory is logged and rethrown as a plain Exception; other
						// exceptions pass through unchanged.
						MPCrashReporter.LogViewer.LogEvent("Directory not found exception from IEDevicePathFSI CachedFilePath");
						MPCrashReporter.LogViewer.LogEvent("Exception details: " + e.ToString());
						// Report this error as an exception up the ladder
						throw new Exception("Device path directory not found");
					} finally {
						//Remove Status Message
						IEBusyStatusManager.RemoveBusyStatusMessage(statusMessage);
					}
				}
				return _cachedFilePath;				
			}
		}

		public override DateTime? DateModified {
			get {
				return _idPathInfo.DateModified;
			}
		}

		public override ulong? FileLength {
			get {
				// A file reports its own length. A directory reports its entry's length plus the
				// length of every child, and returns null until its children are loaded.
				if(!IsDirectory) {
					return _idPathInfo.FileLength;
				} else {
					if(_childrenAreLoaded != IEFSIChildrenLoadingStatus.Loaded) {
						return null;
					}
					ulong length = _idPathInfo.FileLength;
					lock(_children) {
						// Example: an entry length of 0 and file children of 10 and 20 give 30. A
						// single child that returns null, such as an unloaded subdirectory, makes
						// the whole result null.
						foreach(IEFileSystemItem child in this.Children) {
							ulong? childLength = child.FileLength;
							if(childLength == null) {
								return null;
							} else {
								length += (ulong)childLength;
							}
						}
					}
					return length;
				}
			}
		}

		public override uint WinStyleFileAttributes {
			get {
				uint fileAttribs =  0;

				// Temporarily, set hidden for all dot files, till we come up with another way.
				if (this.RelativePath.Length > 0 && this.RelativePath[0] == '.') {
					fileAttribs |= (uint)FileAttributes.Hidden;
				}

				if(this.IsDirectory) {
					fileAttribs |= (uint)FileAttributes.Directory;
				}

				return fileAttribs;
			}
		}

		internal override bool AcceptsDrop {
			get {
				return this.IsDirectory;			
			}
		}

		public override bool ShouldDelete {
			get {

				// In the media service, the root and these media folders are never deleted.
				if (this._idPathInfo.Service == "com.apple.afc") {
					switch (this.FullPath) {
						case "/":
						case "/DCIM":
						case "/iTunes_Control":
						case "/Photos":
						case "/PhotoData":
							return false;
						default:
							return true;
					}
				}

				return true;
			}
		}

		internal override IETransferActionType GetTransferActionTypeWithFSI(IEFileSystemItem fsi, bool wantsCopy) {
		// Children are loaded first so the check sees current rows. Dropping an item onto the
		// directory that already holds it returns Nothing.
		LoadChildrenIfNeeded();
		if (!this.Children.Contains(fsi)) {
				// A move request from the same device and service stays on the device: Move if the
				// source allows moving, otherwise MakeAlias. Every other case is a Copy.
				if(!wantsCopy && fsi.FSIType == FSItemType.DevicePath) {
					IEDevicePathFSI devPathFSI = fsi as IEDevicePathFSI;
					// if devices the same  and service the same...
					if(devPathFSI.Device == this._idPathInfo.Device && devPathFSI._idPathInfo.Service == this._idPathInfo.Service) {
						if(fsi.ShouldMove) {
							return IETransferActionType.Move;
						}else {
							return IETransferActionType.MakeAlias;
						}
					}
				}
				return IETransferActionType.Copy;

			}
			return IETransferActionType.Nothing;
		}

		public override void WriteStream(Stream stream) {
			if(IsDirectory) {
				base.WriteStream(stream);
				return;
			}
			IEActionWriteStream action = new IEActionWriteStream(this, ref stream);
			lock(action._locker) {
				action.Enqueue();
				// Monitor.Wait releases the lock while it blocks, so the queued action can take
				// the same object and pulse it when it is done.
				System.Threading.Monitor.Wait(action._locker);
			}
		}

		public bool isAppDirectoryRoot {
			get {
				// True for the top directory of an app container, whose parent is the app access
				// row.
				return this.ParentNode.FSIType == FSItemType.AppAccess;
			}
		}

		public override string SpecialIconPath {
			get {
				// App roots use the app's cached image. Other rows use a bundled icon for the
				// known folders, or the base icon.
				if(isAppDirectoryRoot) {
					return Device.AppImageCachedPath(this.Service);					
				}
				else {
					string iconPath = SpecialIconFileWithFullPath(this.FullPath);
					if(iconPath != null) {
						return iconPath;
					}else {
						return base.SpecialIconPath;
					}
				}
			}
		}

		public override void CreateThumbnail() {
			if(isAppDirectoryRoot) {
				Device.AppImageCachedPath(this.Service);
				_specialIconStatus = IESpecialIconStatus.Loaded;
			}else {
				base.CreateThumbnail();
			}
		}

		public override IEFileSystemItem CopyFileNodeIntoChildren(IEFileSystemItem sourceFSI, IETransferActionType transferActionType, bool overwriteWithoutPrompt, out bool overwriteAll, bool incrementIfNeeded = false) {
			IEFileSystemItem createdFSI = null;
			overwriteAll = false;

			// When the source is a device row, reading this may first copy it down to a temp file.
			string sourcePath = sourceFSI.CachedFilePath;
			string targetPathOnDevice = MPUtilities.CombineDevicePath(FullPath, sourceFSI.FileNameForDragging);
			// A name clash is detected by the source's display name, but the target path uses its
			// drag file name.
			IEFileSystemItem toBeOverwritten = ChildWithDisplayName(sourceFSI.DisplayName);
			if(toBeOverwritten != null) {
				if(incrementIfNeeded) {
					// Example: if increments 1 and 2 already exist on the device, the loop stops
					// at 3. The exact name format comes from UnixIncrementPathString.
					int inc = 1;
					string incPath = IDPathInfo.UnixIncrementPathString(targetPathOnDevice, inc);
					while(Device.Exists(incPath, Service)) {
						inc++;
						incPath = IDPathInfo.UnixIncrementPathString(targetPathOnDevice, inc);
					}
					targetPathOnDevice = incPath;
				}else {
					if(overwriteWithoutPrompt) {
						overwriteAll = true;
					} else {
						MPMessageBox box = null;
						bool shouldOverwriteAll = false;
						// The prompt runs synchronously on the UI dispatcher. Choosing No returns
						// null with overwriteAll false; the checkbox value is used only after Yes.
						System.Windows.Application.Current.Dispatcher.Invoke(new Action(delegate() {
							box = new MPMessageBox();
							box.Owner = System.Windows.Application.Current.MainWindow;
							box.Title = "Overwrite Existing?";
							box.MessageHeaderText = "A file with the specified file name already exists in the target directory.  Would you like to overwrite it: \r\n\r\n" + targetPathOnDevice;
							box.LeftButtonText = "Yes";
							box.RightButtonText = "No";
							box.RightButtonFocus();
							box.DontShowText = "Overwrite All?";
							box.Display();
							shouldOverwriteAll = box.IsDontShowChecked;
						}));
						if(box.Result == MPMessageBox.UserResponse.RightButton) {
							return null;
						}
						overwriteAll = shouldOverwriteAll;
					}

					// The existing item is deleted on the device and this listing is refreshed
					// before the new copy starts.
					RemoveChildNode(toBeOverwritten);
				}				
			}
			
			// If the copy fails, null is returned and no row is added.
			if(Device.CopyFromComputerToDevice(sourcePath, targetPathOnDevice, Service)){
				// target path on the device..
				IDPathInfo newPathInfo = new IDPathInfo(Device, targetPathOnDevice, Service, false);
				IEDevicePathFSI newNode = new IEDevicePathFSI(this, newPathInfo);
				this.AddChildNode_ThreadSafe(newNode);
				createdFSI = newNode;
			}
			return createdFSI;
		}

		public override IEFileSystemItem AddNewFolderChild(string folderName, bool focusAndRenameAfterCreation) {
			IEFileSystemItem createdFSI = null;
			string targetPathOnDevice = MPUtilities.CombineDevicePath(FullPath, folderName);
			// A row is added only when the device reports that the folder was created; otherwise
			// the method returns null.
			if(Device.CreateDirectory(targetPathOnDevice, Service)) {
				IDPathInfo newPathInfo = new IDPathInfo(Device, targetPathOnDevice, Service, false);
				IEDevicePathFSI newNode = new IEDevicePathFSI(this, newPathInfo);
				this.AddChildNode_ThreadSafe(newNode);
				createdFSI = newNode;
			}
			return createdFSI;
		}

		public override bool IsReadOnly() {
			return false;
		}

		public override void RemoveChildNode(IEFileSystemItem thisChild) {
			IEDevicePathFSI devPath = (IEDevicePathFSI)thisChild;
			// Directories are deleted recursively. The row is not removed directly: the refresh
			// drops it because it no longer matches the device.
			if (devPath.IsDirectory) {
				Device.DeleteDirectory(devPath.FullPath, true, devPath.Service, false);
			}else {
				Device.DeleteFile(devPath.FullPath, devPath.Service, false);
			}
			this.RefreshChildren();

		}

		/// <summary>
		/// Changes only the in-memory list, for when the device has already changed.
		/// </summary>
		public void RemoveChildNoDelete(IEDevicePathFSI child) {
			this._children.Remove(child);
		}

		public IEDevicePathFSI CreatePaths(string path, bool isDirectory) {
			// Backslashes become '/', and one leading and one trailing empty part are dropped, so
			// "/a/b/" and "a\b" both give [a, b]. A path with no parts left returns this row.
			path = path.Replace("\\", "/");
			List<string> pathComps = new List<string>(path.Split(new char[] { '/' }));
			if (pathComps.Count > 0 && pathComps[0] == "") {
				pathComps.RemoveAt(0);
			}
			if (pathComps.Count > 0 && pathComps[pathComps.Count - 1] == "") {
				pathComps.RemoveAt(pathComps.Count - 1);
			}
			if (pathComps.Count == 0) {
				return this;
			}
			return CreatePaths(pathComps, isDirectory);
		}

		private IEDevicePathFSI CreatePaths(List<string> pathComps, bool isDirectory) {
			if (pathComps.Count == 0) {
				return null;
			}

			string nextComp = pathComps[0];
			// An existing child with the same name is reused. Otherwise intermediate parts and
			// directory targets become folders, and a final file part becomes an empty file.
			IEDevicePathFSI nextFSI = GetChildWithPath(nextComp) as IEDevicePathFSI;
			if (nextFSI == null) {
				if (pathComps.Count > 1 || isDirectory) {
					nextFSI = (IEDevicePathFSI)AddNewFolderChild(nextComp, false);
				} else {
					string childFullPath = this.FullPath;
					if (!childFullPath.EndsWith("/")) {
						childFullPath += "/";
					}
					childFullPath += nextComp;
					// Writing zero bytes creates the file on the device before its row is built.
					this.Device.WriteBytesToFile(childFullPath, this.Service, 0, 0, new byte[0], false);
					IDPathInfo newPathInfo = new IDPathInfo(this.Device, childFullPath, this.Service, false);
					nextFSI = new IEDevicePathFSI(this, newPathInfo, nextComp);
					this.AddChildNode(nextFSI);
				}
			}

			if (pathComps.Count == 1) {
				return nextFSI;
			}
			// The shared list is shortened in place before the call moves down to the child.
			pathComps.RemoveAt(0);
			return nextFSI.CreatePaths(pathComps, isDirectory);

		}

		public override void AddChildNode(IEFileSystemItem thisChild) {
			// This is only called though a CreatePaths, which happens only on a background thread.
			IEMainWindow.InvokeOnActiveOrNow(true, delegate() {
				// The Contains check keeps a repeated call from adding the same row object twice.
				if (!_children.Contains(thisChild)) {
					_children.Add(thisChild);
				}
			});
		}

		public void MoveToParent(IEDevicePathFSI parentNodeInSameService, string newName = null) {
			
			// Runs only when the current parent is a device path. The target path is the new
			// parent's path plus either newName or the current name.
			if(this.ParentNode.FSIType == FSItemType.DevicePath) {
				string parentPath = parentNodeInSameService.FullPath;
				if (!parentPath.EndsWith("/")) {
					parentPath += "/";
				}
				if (newName == null) {
					parentPath += this.RelativePath;
				} else {
					parentPath += newName;
				}
				this.Device.Rename(this.FullPath, parentPath, this.Service);
				IEDevicePathFSI parentPathFSI = this.ParentNode as IEDevicePathFSI;
				// The row leaves the old parent without any device delete. The new parent then
				// lists its children again and shows the moved item as a new row.
				parentPathFSI.RemoveChildNoDelete(this);
				parentNodeInSameService.RefreshChildren();
			}
		}

		public IEDeviceRootFSI DeviceRootFSI {
			get {
				IEFileSystemItem node = this;
				// Requires an ancestor of type Device, because the loop has no other exit.
				while (node.FSIType != FSItemType.Device) {
					node = node.ParentNode;
				}
				return node as IEDeviceRootFSI;
			}
		}

		public override IEFileSystemItem MoveWithNewFullPath(string newFullPath) {
			IEFileSystemItem parentNode = this.ParentNode;
			// The device rename uses '/' separators. The path is then switched to '\' so Path can
			// split it into directory and file name.
			newFullPath = newFullPath.Replace("\\", "/");
			Device.Rename(this.FullPath, newFullPath, this.Service);
			newFullPath = newFullPath.Replace("/", "\\");
			// The new parent is looked up from the top-most node by the part of the new directory
			// below it: in an app's "/Documents" container "\Documents\sub" becomes "\sub", and
			// nothing left means the top-most node itself.
			IEFileSystemItem topMostNode = DefaultTopMostNode();
			string newDirectory = Path.GetDirectoryName(newFullPath).Substring(topMostNode.FullPath.Replace("/", "\\").TrimEnd('\\').Length);
			IEFileSystemItem newParentNode = newDirectory.Trim('\\') == "" ? topMostNode : topMostNode.GetChildWithPath(newDirectory);
			// Both the new and the old parent are refreshed. The returned row is the new one,
			// found by its file name under the new parent.
			newParentNode.RefreshChildren();
			parentNode.RefreshChildren();
			newParentNode.RefreshUI();
			return newParentNode.GetChildWithPath(Path.GetFileName(newFullPath));
		}

		internal override bool IsTopMostType() {
			// Only the device root, whose relative path is "/", counts as top-most; it also cannot
			// be renamed or deleted from the menu.
			return _relativePath == "/";
		}

		public override bool CanBeRenamed {
			get { return _relativePath != "/"; }
		}

		internal override bool CanBeRemoved {
			get { return true; }
		}

		#endregion

		#region context menus

		public override bool HandlesContextMenu_Open {
			get { return true; }
		}
		public override bool HandlesContextMenu_OpenWith {
			get { return !IsDirectory; }
		}
		public override bool HandlesContextMenu_Copy {
			get { return true; }
		}
		public override bool HandlesContextMenu_Paste {
			get { return true; }
		}
		public override bool HandlesContextMenu_Duplicate {
			get { return true; }
		}
		public override bool HandlesContextMenu_Delete {
			get { return RelativePath != "/"; }
		}
		public override bool HandlesContextMenu_NewFolder {
			// New Folder is offered only on folder rows.
			get { return this._fileOrFolder == IEFileSystemItemFolderOrFile.Folder; }
		}
		public override bool HandlesContextMenu_AddFiles {
			get { return true; }
		}
		public override bool HandlesContextMenu_ExportToDestination {
			get { return true; }
		}
		public override bool HandlesContextMenu_ViewInExplorer {
			get { return false; }
		}

		#endregion 

		#region Bytes IO
		public override byte[] ReadBytes(long dataOffset, int dataLength) {
			if(!IsDirectory) {
				// Returns a new buffer of dataLength bytes filled by the device read; directories
				// return null.
				byte[] returnArr = new byte[dataLength];
				Device.ReadBytesFromFile(FullPath, Service, dataOffset, dataLength, returnArr, false);
				return returnArr;
			}
			return null;
		}
		public override int WriteBytes(long dataOffset, byte[] buffer) {
			if(!IsDirectory) {
				// Returns the device's write count cast to int; directories write nothing and
				// return 0.
				return (int)Device.WriteBytesToFile(FullPath, Service, dataOffset, buffer.Length, buffer, true);
			}
			return 0;
		}
		public override void CancelOperation() {
			Device.CancelTransfer();
		}
		#endregion


		public void RefreshPathInfo() {
			// Reloads the info for the current path without touching the children or the cached
			// file, unlike UpdatePathInfo.
			_idPathInfo = new IDPathInfo(Device, FullPath, Service, false);
		}

		public static string SpecialIconFileWithFullPath(string fp) {
			// Maps a few fixed top-level paths to bundled icon URIs; any other path, including
			// subfolders, gives null.
			if (fp == "/DCIM" || fp == "/PhotoData" || fp == "/Photos" || fp == "/PhotoStreamsData") {
				return "pack://application:,,,/Images/Custom Folder Images/Photos256.png";
			} else if (fp == "/") {
				return "pack://application:,,,/Images/Custom Folder Images/Home256.png";
			} else if(fp == "/Books") {
				return "pack://application:,,,/Images/Custom Folder Images/Books256.png";
			} else if(fp == "/Recordings") {
				return "pack://application:,,,/Images/Custom Folder Images/Recordings256.png";
			} else if(fp == "/Purchases") {
				return "pack://application:,,,/Images/Custom Folder Images/Purchases256.png";
			} else if(fp == "/Safari") {
				return "pack://application:,,,/Images/Custom Folder Images/Safari256.png";
			} else if(fp == "/ApplicationArchives") {
				return "pack://application:,,,/Images/Custom Folder Images/Applications256.png";
			} 

			return null;
		}

		public override IESpecialIconStatus SpecialIconStatus {
			get {
				string specialIconPath = SpecialIconFileWithFullPath(this.FullPath);
				// Known folders report Loaded immediately because their icon is bundled. App roots
				// and all other rows report the stored status.
				if(specialIconPath != null && !isAppDirectoryRoot) {
					return IESpecialIconStatus.Loaded;

				}
				return _specialIconStatus;
			}
			set {
				base.SpecialIconStatus = value;
			}
		}

	}
}
