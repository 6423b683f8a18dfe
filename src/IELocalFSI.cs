/*
 * Represents one local disk file or folder as a node in the explorer's item tree, with its path,
 * attributes and children read directly from the file system. A folder's children are built lazily
 * by RefreshChildren, which lists the disk and diffs the listing against the existing child nodes
 * by full path, so unchanged children keep their node objects. Copy, move, new-folder and delete
 * act on the disk first and then bring the in-memory tree back in line, either by adding the new
 * node or by relisting the affected folders.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using iExplorer.Utilities;
using MPCrashReporter;

namespace iExplorer
{
    internal class IELocalFSI : IEFileSystemItem
    {
        bool _cannotAccess;
        string _fullLocalPath;
        FileAttributes _fileAttributes;

        /// <summary>
        /// For a root item pathName is the whole local path; otherwise it is one name under the
        /// parent, and the parent must be an IELocalFSI because its FullLocalPath is combined with
        /// that name.
        /// </summary>
        public IELocalFSI(IEFileSystemItem parent, string pathName, bool isRoot, bool addToHash = true) : base(parent, FSItemType.LocalPath, addToHash) 
        {
            if (isRoot)
            {
                _fullLocalPath = pathName;

                // A drive root such as "C:\" is its own path root and keeps the full string as its
                // relative path, while a root like "C:\Users\x" keeps only "x".
                if (Path.GetPathRoot(pathName) == pathName)
                {
                    _relativePath = pathName;
                }
                else
                {
                    _relativePath = Path.GetFileName(pathName);
                }
            }
            else
            {
                _fullLocalPath = Path.Combine(((IELocalFSI)parent).FullLocalPath, pathName);
                _relativePath = pathName;
            }

            DirectoryInfo tmpDI;
            // Only a pathName that is itself a path root gets its display name from
            // DirectoryInfo.Name; every other item shows its relative path.
            if (Path.GetPathRoot(pathName) == pathName)
            {
                tmpDI = new DirectoryInfo(pathName);
                _displayName = tmpDI.Name;
            }
            else
            {
                _displayName = _relativePath;
            }

            // If the attributes cannot be read, _fileAttributes stays at its default of no flags,
            // so the item falls through to being treated as a file.
            try
            {
                _fileAttributes = File.GetAttributes(_fullLocalPath);
            }
            catch (Exception ex)
            {
                LogViewer.LogEvent(LogViewerEventTypes.NORMAL, string.Format("IELocalFSI() - caught exception: {0}", ex.ToString()));
            }

            if ((_fileAttributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
            {
                _fileOrFolder = IEFileSystemItemFolderOrFile.Folder;
                // The children collection is created through IEMainWindow.InvokeOnActiveOrNow, the
                // same route RefreshChildren uses when it changes the collection.
                IEMainWindow.InvokeOnActiveOrNow(true, () =>
                {
                    _children = new ObservableCollection<IEFileSystemItem>();
                });
            }
            else
            {
                _fileOrFolder = IEFileSystemItemFolderOrFile.File;
            }
        }



        /// <summary>
        /// Given an IEFileSystemItem, returns the filepath to the local cached version.
        /// If the IEFSI is already a local file or folder, the path to the original is returned.
        /// </summary>
        public override string CachedFilePath
        {
            get
            {
                // FileInfo.Exists is false for a directory, so folders, and files that no longer
                // exist, return null here; CopyFileNodeIntoChildren treats that null as a failed
                // source.
                FileInfo info = new FileInfo(_fullLocalPath);

                if (info.Exists)
                {
                    return _fullLocalPath;
                }

                return null;
            }
        }

        public override bool CachedFilePathIsLoaded
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Reconciles the children with the disk by full path: with children A and B and a listing
        /// of B and C, A is removed, C is added as a new node, and B keeps its existing node. Files
        /// are only marked Loaded.
        /// </summary>
        public override void RefreshChildren()
        {
            _childrenAreLoaded = IEFSIChildrenLoadingStatus.Loading;
            if (_fileOrFolder == IEFileSystemItemFolderOrFile.Folder)
            {
                IEMainWindow.InvokeOnActiveOrNow(true, () =>
                {
                    if (_children == null) { _children = new ObservableCollection<IEFileSystemItem>(); }

                    // The whole listing and diff run while holding the lock on _children, so the
                    // removals and additions are applied as one step with respect to other code
                    // that locks the collection.
                    lock (_children)
                    {
                        List<string> childrenNames = new List<string>();
                        try
                        {
                            // Directory.GetDirectories and GetFiles return combined full paths,
                            // which is the same form as each child's FullPath, so the string
                            // comparisons below match.
                            childrenNames.AddRange(Directory.GetDirectories(_fullLocalPath));
                            childrenNames.AddRange(Directory.GetFiles(_fullLocalPath));
                            _cannotAccess = false;
                        }
                        catch
                        {
                            // On an access failure the listing is empty, so every existing child
                            // is removed below and CannotAccess becomes true until a listing
                            // succeeds again.
                            childrenNames.Clear();
                            _cannotAccess = true;
                        }


                        List<string> childrenNamesToAdd = new List<string>();
                        List<IEFileSystemItem> IEFSIChildrenToRemove = new List<IEFileSystemItem>();


                        List<string> existingChildrenNames = new List<string>();
                        foreach (IEFileSystemItem pFSIChild in _children)
                        {
                            if (!childrenNames.Contains(pFSIChild.FullPath))
                            {
                                IEFSIChildrenToRemove.Add(pFSIChild);
                            }
                            existingChildrenNames.Add(pFSIChild.FullPath);
                        }

                        foreach (string childName in childrenNames)
                        {
                            if (!existingChildrenNames.Contains(childName))
                            {
                                childrenNamesToAdd.Add(childName);
                            }
                        }

                        foreach (IEFileSystemItem pFSIChild in IEFSIChildrenToRemove)
                        {
                            _children.Remove(pFSIChild);
                        }


                        foreach (string childName in childrenNamesToAdd)
                        {
                            string shortName = System.IO.Path.GetFileName(childName);
                            // New children pass !_optOutOfHashTable as addToHash, so a folder that
                            // opted out of the hash table keeps its new children out of it as
                            // well.
                            IELocalFSI lfsi = new IELocalFSI(this, shortName, false, !_optOutOfHashTable);
                            _children.Add(lfsi);
                        }
                    }
                });
            }

            // A file reaches Loaded here too, so FileLength and other readers of the loading
            // status see every file as loaded after a refresh.
            _childrenAreLoaded = IEFSIChildrenLoadingStatus.Loaded;
            _lastRefreshChildrenDate = DateTime.Now;
        }


        internal override string FullPath
        {
            get
            {
                return FullLocalPath;
            }
        }

        /// <summary>
        /// Rereads the write time from disk on each access; if that throws, the value cached by an
        /// earlier read is returned unchanged.
        /// </summary>
        public override DateTime? DateModified
        {
            get
            {
                try
                {
                    FileInfo info = new FileInfo(FullPath);
                    _date_lastModified = info.LastWriteTime;
                }
                catch
                {

                }
                return _date_lastModified;
            }
        }

        public override void WriteStream(System.IO.Stream stream)
        {
            if (IsDirectory)
            {
                base.WriteStream(stream);
            }
            else
            {
                FileStream tmpReadStream = new FileStream(this.FullLocalPath, FileMode.Open, FileAccess.Read);
                if (tmpReadStream != null)
                {
                    try
                    {
                        tmpReadStream.CopyTo(stream);
                    }
                    finally
                    {
                        tmpReadStream.Close();
                    }
                }
            }
        }

        /// <summary>
        /// A file's length is read from disk once and cached in _num_fileLength, so later size
        /// changes are not picked up. A missing file returns null.
        /// </summary>
        public override UInt64? FileLength
        {
            get
            {
                if (!IsDirectory)
                {
                    if (!_num_fileLength.HasValue)
                    {
                        FileInfo info = new FileInfo(FullPath);
                        if (info.Exists)
                        {
                            _num_fileLength = (UInt64)info.Length;
                        }
                    }
                    return _num_fileLength;
                }
                else
                {
                    // A folder's size is the sum of its children, computed recursively; it is null
                    // if this folder's children are not loaded or if any child reports null. For
                    // example, files of 10 and 20 bytes give 30, but an unloaded subfolder beside
                    // them gives null.
                    if (_childrenAreLoaded != IEFSIChildrenLoadingStatus.Loaded)
                    {
                        return null;
                    }

                    UInt64 totalSize = 0;
                    foreach (IEFileSystemItem pFSItem in Children)
                    {
                        UInt64? lengthOfChild = pFSItem.FileLength;

                        if (!lengthOfChild.HasValue)
                        {
                            return null;
                        }

                        totalSize += lengthOfChild.Value;
                    }

                    return totalSize;
                }
            }
        }

        public override uint WinStyleFileAttributes
        {
            get
            {
                FileInfo info = new FileInfo(FullPath);
                // FileAttributes uses the Win32 attribute bit values, so casting it gives the
                // Windows-style flags directly.
                return (uint)info.Attributes;
            }
        }


        internal override bool AcceptsDrop
        {
            get
            {
                return IsDirectory;
            }
        }

        /// <summary>
        /// A copy needs only a source that can be copied. A move or alias is offered only for
        /// local-path sources that can be copied, and the source's ShouldMove chooses between Move
        /// and MakeAlias.
        /// </summary>
        internal override IETransferActionType GetTransferActionTypeWithFSI(IEFileSystemItem fsi, bool wantsCopy)
        {
            if (wantsCopy)
            {
                if(fsi.CanCopy)
                {
                    return IETransferActionType.Copy;
                }
                else
                {
                    return IETransferActionType.Nothing;
                }
            }
            else // Want Move or Alias
            {
                if (fsi.FSIType == FSItemType.LocalPath && fsi.CanCopy)
                {
                    if (fsi.ShouldMove)
                        return IETransferActionType.Move;
                    else
                        return IETransferActionType.MakeAlias;
                }
                else
                {
                    return IETransferActionType.Nothing;
                }
            }
        }

        public override bool ShouldDelete
        {
            get
            {
                return true;
            }
        }

        private void ApplyDeviceTimestamp(IEFileSystemItem sourceFSI, string targetPath)
        {
        }

        /// <summary>
        /// The source is copied through its CachedFilePath into this folder under its drag file
        /// name, limited to 150 characters. The new child node is added directly, without relisting
        /// the folder. The new node is returned, or null after an error.
        /// </summary>
        public override IEFileSystemItem CopyFileNodeIntoChildren(IEFileSystemItem sourceFSI, IETransferActionType transferActionType, bool overwriteWithoutPrompt, out bool overwriteAll, bool incrementIfNeeded = false)
        {
            IEFileSystemItem newCopiedItem = null;

            // overwriteAll is always reported as false; an existing target is overwritten because
            // File.Copy is given overwrite true, unless incrementIfNeeded picks a different name
            // first.
            overwriteAll = false;

            string srcPath = "";
            string targetPath = "";
            try
            {
                srcPath = sourceFSI.CachedFilePath;
                targetPath = Path.Combine(this.FullPath, MPUtilities.restrictFileNameTo150Chars(sourceFSI.FileNameForDragging));
            }
            catch (ArgumentException)
            {
                LogViewer.LogEvent(LogViewerEventTypes.ERROR, @"Possible invalid path chars in " + this.FullPath + " or " + sourceFSI.FileNameForDragging);
            }
            catch (NullReferenceException nrex)
            {
                if (string.IsNullOrEmpty(srcPath))
                {
                    LogViewer.LogEvent("IELocalFSI CopyFileNodeIntoChildren srcPath was empty");
                }
                if (string.IsNullOrEmpty(targetPath))
                {
                    LogViewer.LogEvent("IELocalFSI CopyFileNodeIntoChildren targetPath was empty");
                }
                LogViewer.LogEvent(nrex.ToString());
            }

            if (srcPath != null)
            {
                try
                {
                    if (File.Exists(targetPath))
                    {
                        if (incrementIfNeeded)
                        {
                            // MPUtilities.IncrementFilePathIfNeeded supplies the new target path;
                            // the child node below is named from this final path, so it matches
                            // the file actually written.
                            targetPath = MPUtilities.IncrementFilePathIfNeeded(targetPath);
                        }
                    }

                    File.Copy(srcPath, targetPath, true);
                    ApplyDeviceTimestamp(sourceFSI, targetPath);
                    IELocalFSI newChild = new IELocalFSI(this, Path.GetFileName(targetPath), false);
                    AddChildNode_ThreadSafe(newChild);
                    newCopiedItem = newChild;
                }
                catch (PathTooLongException)
                {
                    MessageBox.Show(string.Format("Unable to copy '{0}' to the specified folder.\n\nThe file name(s) would be too long for the destination folder. You can shorten the file name and try again, or try a location that has a shorter path.", sourceFSI.FileNameForDragging, this.FullPath), "Error - Path Too Long", MessageBoxButton.OK, MessageBoxImage.Error);
                    return null;
                }
                catch
                {
                    MessageBox.Show(string.Format("Unable to copy '{0}' to the following location: {1}", sourceFSI.FileNameForDragging, this.FullPath), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return null;
                }
            }
            else
            {
                LogViewer.LogEvent("Error copying to localFSI.  Unable to create local cached version of file: " + sourceFSI.FullPath);
                return null;
            }

            return newCopiedItem;
        }


        /// <summary>
        /// Moves the file or folder on disk first and then relists both the old and new parent
        /// folders, so the tree reflects the new location. It returns the node found at the new
        /// path, or null if any step throws.
        /// </summary>
        public override IEFileSystemItem MoveWithNewFullPath(string newFullPath)
        {
            IEFileSystemItem oldParent = this.ParentNode;
            
            // Forward slashes are turned into backslashes so the Windows move calls and
            // GetDirectoryName below all see the same path form.
            newFullPath = newFullPath.Replace("/", @"\");

            IEFileSystemItem itemAfterTheMove = null;

            try
            {
                if (this.IsDirectory)
                {
                    Directory.Move(this.FullPath, newFullPath);
                }
                else
                {
                    File.Move(this.FullPath, newFullPath);
                }

                // The new parent node is looked up from the top of the tree by the destination's
                // directory path; the moved item is then found in that parent by its file name
                // alone, after the parent has been refreshed.
                IEFileSystemItem newParent = this.DefaultTopMostNode().GetChildWithPath(System.IO.Path.GetDirectoryName(newFullPath));

                newParent.RefreshChildren();
                oldParent.RefreshChildren();
                newParent.RefreshUI();
                itemAfterTheMove = newParent.GetChildWithPath(Path.GetFileName(newFullPath));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }

            return itemAfterTheMove;
        }


        public string FullLocalPath
        {
            get { return _fullLocalPath; }
        }


        public bool CannotAccess
        {
            get
            {
                return _cannotAccess;
            }
        }

        /// <summary>
        /// The folder name is cleaned, and any colon becomes a space, before the directory is
        /// created. The new node is added to Children on the application dispatcher; a later
        /// RefreshChildren matches it by full path and keeps it.
        /// </summary>
        public override IEFileSystemItem AddNewFolderChild(string folderName, bool focusAndRenameAfterCreation)
        {
            try
            {
                string fullPath = this.FullPath;
                folderName = MPUtilities.RemoveInvalidFileSystemCharactersFromFileName(folderName);
                folderName = folderName.Replace(':', ' ');
                string newFolderPath = Path.Combine(fullPath, folderName);
                DirectoryInfo newDirInfo = Directory.CreateDirectory(newFolderPath);

                IELocalFSI newDir = null;
                if (newDirInfo.Exists)
                {
                    newDir = new IELocalFSI(this, folderName, false);
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        Children.Add(newDir);
                    }));
                }

                return newDir;
            }
            catch (ArgumentException ex)
            {
                LogViewer.LogEvent("Failed to create directory " + folderName + "in " + this.FullPath);
                LogViewer.LogEvent("Create directory exception: " + ex.ToString());
                // Only ArgumentException is logged and turned into this generic exception; other
                // failures from CreateDirectory reach the caller unchanged.
                throw new Exception("Failed to create directory");
            }
        }



        public override bool IsReadOnly()
        {
            return false;
        }

        /// <summary>
        /// The child must be an IELocalFSI. Folders are deleted recursively with their contents.
        /// </summary>
        public override void RemoveChildNode(IEFileSystemItem thisChild)
        {
            IELocalFSI lfsi = (IELocalFSI)thisChild;
            try
            {
                if (lfsi.IsDirectory)
                {
                    Directory.Delete(lfsi.FullPath, true);
                }
                else
                {
                    File.Delete(lfsi.FullPath);
                }
            }
            catch(UnauthorizedAccessException)
            {
                MessageBox.Show(string.Format("Unable to delete '{0}' due to permissions.", lfsi.DisplayName), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch
            {
                MessageBox.Show(string.Format("Unable to delete '{0}.'", lfsi.DisplayName), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // The folder is relisted whether or not the delete succeeded, so the tree shows what
            // is actually left on disk.
            RefreshChildren();
        }

        public override bool CanBeRenamed
        {
            get { return true; }
        }




        public override bool HandlesContextMenu_Open
        {
            get { return true; }
        }

        public override bool HandlesContextMenu_OpenWith
        {
            get { return !IsDirectory; }
        }

        public override bool HandlesContextMenu_Copy
        {
            get { return true; }
        }

        public override bool HandlesContextMenu_Paste
        {
            get { return true; }
        }

        public override bool HandlesContextMenu_Duplicate
        {
            get { return true; }
        }

        public override bool HandlesContextMenu_Delete
        {
            get { return true; }
        }

        public override bool HandlesContextMenu_NewFolder
        {
            get { return (_fileOrFolder == IEFileSystemItemFolderOrFile.Folder); }
        }

        public override bool HandlesContextMenu_AddFiles
        {
            get { return true; }
        }

        public override bool HandlesContextMenu_ExportToDestination
        {
            get { return true; }
        }

        public override bool HandlesContextMenu_ViewInExplorer
        {
            get { return true; }
        }


        /// <summary>
        /// Returns the bytes starting at offset; near the end of the file BinaryReader.ReadBytes
        /// returns fewer than length, so reading 20 bytes at offset 90 of a 100-byte file gives 10.
        /// Folders and any read error give null.
        /// </summary>
        public override byte[] ReadBytes(long offset, int length)
        {
            if (!IsDirectory)
            {
                try
                {
                    FileStream fileStream = new FileStream(this.FullPath, FileMode.Open);
                    BinaryReader reader = new BinaryReader(fileStream);
                    reader.BaseStream.Seek(offset, SeekOrigin.Begin);
                    byte[] buffer = reader.ReadBytes(length);
                    reader.Close();
                    fileStream.Close();
                    return buffer;
                }
                catch (System.Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }
            }

            return null;
        }

        public override int WriteBytes(long dataOffset, byte[] buffer)
        {
            return 0;
        }
    }
}
