/*
 * Models one node of a browsable tree of device, backup and local file-system items, and exposes
 * its paths, names, icons and child list for WPF data binding. Each item reaches its parent only
 * through a WeakReference. Its children live in an ObservableCollection that is created and
 * changed inside IEMainWindow.InvokeOnActiveOrNow. The real child loading lives in the virtual
 * RefreshChildren, which LoadChildrenIfNeeded calls lazily before lookups and tree walks.
 * Constructed items are registered in a static hashtable keyed by GetHashCode, so code that passes
 * only an int or its decimal string can get the object back through FSIWithHashCode. Paths come
 * from walking ParentNode upward, and DisplayImage picks between a queued thumbnail, a fallback
 * icon, a cached per-extension shell icon and packaged default images.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Threading;
using IDeviceLibrary;
using MPCrashReporter;
using iExplorer.Utilities;
using iExplorer.Actions;
using System.Windows.Media;
using Odyssey;
using Odyssey.Controls;

namespace iExplorer
{
    /// <summary>
    /// Abstract base for every tree node. IComparable orders folders before files and then by
    /// display name, and INotifyPropertyChanged lets bound views refresh when NotifyPropertyChanged
    /// is raised.
    /// </summary>
    abstract class IEFileSystemItem : INotifyPropertyChanged, IComparable<IEFileSystemItem>
    {
        // Static variables
        // When we initially load a FSI, we add it to this Hashtable, and then
        // always pass HashCodes where we need an FSI. We can then get the FSI
        // that corresponds to the HashCode in O[1] time
        private static Hashtable _allInstancesHashTable = new Hashtable(100000);
        // This stores the image to use for a particular file extension.
        // We add to this as needed, so it's a "cache"
		private static Dictionary<string, ImageSource> _imageSourcesForExtensionIcons = new Dictionary<string, ImageSource>();

        // The type of FSI this is (ie, Device, Generic File, DBFile, BackupData, etc
        internal readonly FSItemType FSIType;

        /// <summary>
        /// Stays null when the first constructor gets a null or empty path, and the second
        /// constructor never sets it; FullPath then returns null.
        /// </summary>
        protected string _relativePath;
        private WeakReference _parentNodeRef;  // we don't want strong references to parents, so we don't get retain loops, so this is a weak reference
        /// <summary>
        /// Null for files built by the first constructor and for items from the second constructor
        /// until a ThreadSafe child method creates it. Every write in this class happens inside
        /// IEMainWindow.InvokeOnActiveOrNow.
        /// </summary>
        protected ObservableCollection<IEFileSystemItem> _children;
        protected string _typeStr;
        /// <summary>
        /// A null value makes the DisplayName getter fall back to RelativePath.
        /// </summary>
        public string _displayName;
        protected IESpecialIconStatus _specialIconStatus; // whether this item has a _specialIconPath
        protected IEFileSystemItemFolderOrFile _fileOrFolder; // whether this item is a file or a directory
        protected DateTime? _date_lastModified;
        protected System.Windows.Controls.Image _img_icon;
        protected bool _optOutOfHashTable;
        /// <summary>
        /// LoadChildrenIfNeeded refreshes only from NotLoaded, and GetChildWithPath,
        /// NumberOfChildDirectories and NumberOfChildFiles check for Loaded before trusting
        /// Children.
        /// </summary>
        public IEFSIChildrenLoadingStatus _childrenAreLoaded = IEFSIChildrenLoadingStatus.NotLoaded; // whether the _children of this FSI have been loaded
        /// <summary>
        /// Filled lazily by BackupRootFSI. Once an ancestor is found, it is never looked up again
        /// for this item.
        /// </summary>
        private IEBackupFSI _backupRootFSI;
        /// <summary>
        /// Null until a refresh records a date; exposed read-only through LastRefreshChildrenDate.
        /// </summary>
        protected DateTime? _lastRefreshChildrenDate = null;
        /// <summary>
        /// A non-null value is what CachedFilePathIsLoaded reports as loaded.
        /// </summary>
        protected string _cachedFilePath;
        /// <summary>
        /// Null means the length is unknown. FileLengthString then shows an empty string, and the
        /// preview details leave out the Size row.
        /// </summary>
        protected ulong? _num_fileLength = null;

        private object loadingLocker = new object();

        /// <summary>
        /// Thumbnail state read by DisplayImage. Unknown queues the item with
        /// IEThumbnailCacheManager, Loaded lets the getter build SpecialImage from SpecialIconPath,
        /// and NotAvailable stops both, so only the generic icons are shown.
        /// </summary>
        public enum IESpecialIconStatus
        {
            Unknown,
            Loading,
            Loaded,
            NotAvailable
        }

        /// <summary>
        /// Because LoadChildrenIfNeeded acts only on NotLoaded, an item marked Loading is not
        /// refreshed a second time by the lazy-loading path.
        /// </summary>
        public enum IEFSIChildrenLoadingStatus
        {
            NotLoaded,
            Loading,
            Loaded
        }
		
        /// <summary>
        /// Builds an item that mirrors a path under its parent. It records type, parent, path and
        /// name, creates the child collection for directories, and registers the item in the static
        /// hash table.
        /// </summary>
        public IEFileSystemItem(
			IEFileSystemItem parentFSI,
            FSItemType fsiType,
            string relativePath,
            string displayName,
            bool isDirectory)
        {
            FSIType = fsiType;
            ParentNode = parentFSI;

            // An empty string is treated like null. Such an item has no RelativePath, so FullPath
            // returns null and DisplayName falls back to null unless a display name was given.
            if (!String.IsNullOrEmpty(relativePath))
            {
                _relativePath = relativePath;
            }

            _displayName = displayName;

            if (isDirectory)
            {
                _fileOrFolder = IEFileSystemItemFolderOrFile.Folder;
            }
            else
            {
                _fileOrFolder = IEFileSystemItemFolderOrFile.File;
            }

            // Do this on the main thread, because we can't be sure that we're not going to populate an
            // observable collection, which can only be done on the UI thread
            if (isDirectory)
            {
                IEMainWindow.InvokeOnActiveOrNow(true, () =>
                    {
                        _children = new ObservableCollection<IEFileSystemItem>();
                    });
            }

            // Keep a hash table for every object we've created
            int hashCode = this.GetHashCode();
            // If another item already holds the same hash code, the table keeps that earlier item,
            // and FSIWithHashCode never returns this one.
            if (!_allInstancesHashTable.ContainsKey(hashCode))
            {
                _allInstancesHashTable.Add(hashCode, this);
            }
        }

        // This constructor is only really used for working-folder FSIs, as they don't really mirror
        // the Device's file system, and have totally different constructor parameters
        public IEFileSystemItem(
            IEFileSystemItem parentFSI,
            FSItemType fsiType,
            bool addToHash = true
        )
        {
            FSIType = fsiType;
            ParentNode = parentFSI;
            // Records the opt-out so the item knows it was never added to the table, and
            // FSIWithHashCode will not find it.
            _optOutOfHashTable = !addToHash;
            if (addToHash && !_allInstancesHashTable.ContainsKey(GetHashCode()))
            {
                _allInstancesHashTable.Add(GetHashCode(), this);
            }
        }

        // Returns the path, from the device root
        internal virtual string FullPath
        {
            get
            {
                if (RelativePath == null)
                {
                    return null;
                }
                else
                {
                    string fullPath = RelativePath;
                    String parentFullPath = ParentNode.FullPath;
                    if (parentFullPath != null)
                    {
                        fullPath = MPUtilities.CombineDevicePath(parentFullPath, fullPath);
                    }
                    // Ordinal comparison keeps the leading-slash test free of culture rules. This
                    // guarantees every non-null result starts with "/".
                    if (!fullPath.StartsWith("/", StringComparison.Ordinal))
                    {
                        fullPath = "/" + fullPath;
                    }
                    return fullPath;
                }
            }
        }

        /// <summary>
        /// Built from display names rather than relative paths, and it includes the topmost item.
        /// For example, a parentless item "Root" with a child "Docs" gives "/Root" joined with
        /// "Docs". The static GetFileSystemItemWithDisplayPath(string) splits such paths on '/' and
        /// skips the first two pieces.
        /// </summary>
        internal virtual string DisplayPath
        {
            get
            {
                if (ParentNode == null)
                    { return "/" + DisplayName; }
                else
                    { return MPUtilities.CombineDevicePath(ParentNode.DisplayPath, DisplayName); }
            }
        }

        internal virtual bool IsDirectory
        {
            get { return _fileOrFolder == IEFileSystemItemFolderOrFile.Folder; }
        }

        // Returns the relative path. Override this if the path that should be displayed is different from "RelativePath"
        public virtual string RelativePath
        {
            get { return _relativePath; }
            set { _relativePath = value; }
        }

        /// <summary>
        /// The getter returns null once the weakly held parent has been collected, so every upward
        /// walk here (Depth, Ancestry, FullPath) treats that point as the top. The parent must stay
        /// strongly referenced elsewhere for the chain to stay whole.
        /// </summary>
        public IEFileSystemItem ParentNode
        {
            get
            {
                if (_parentNodeRef == null)
                    { return null; }
                return _parentNodeRef.Target as IEFileSystemItem;
            }
            set
            {
                if (value == null)
                {
                    _parentNodeRef = null;
                }
                else if (_parentNodeRef == null)
                {
                    _parentNodeRef = new WeakReference(value);
                }
                else
                {
                    // Retargets the existing WeakReference instead of allocating a new one when
                    // the parent changes.
                    _parentNodeRef.Target = value;
                }
            }
        }

        /// <summary>
        /// Null for plain files. Callers that enumerate it without checking rely on the item being
        /// a directory.
        /// </summary>
        public virtual ObservableCollection<IEFileSystemItem> Children
        {
            get { return _children; }
        }

        /// <summary>
        /// Folders report "Folder". A file named "photo.jpg" gives extension ".jpg", which is
        /// uppercased and stripped to "JPG", and a name with no extension gives null. ToUpper
        /// follows the current culture.
        /// </summary>
        public virtual string TypeString
        {
            get
            {
                if (IsDirectory)
                {
                    return "Folder";
                }
                string extension = IDPathInfo.UnixGetPathExtension(DisplayName);
                if (extension == null)
                {
                    return null;
                }
                return extension.ToUpper().TrimStart('.');
            }
        }

        /// <summary>
        /// The getter prefers the stored name and falls back to RelativePath. The setter never
        /// stores the value itself: it either rejects it, queues a rename action, or just raises a
        /// change so bound editors reread the current name. SetDisplayNameWithoutIEAction is the
        /// direct assignment.
        /// </summary>
        public virtual string DisplayName
        {
            get
            {
                if (_displayName == null)
                    { return RelativePath; }
                return _displayName;
            }
            set
            {
                // Comparing with the getter, not the field, means setting the same visible name
                // does nothing, even when that name came from the RelativePath fallback.
                if (value == DisplayName)
                {
                    return;
                }
                string validName = MPUtilities.RemoveInvalidFileSystemCharactersFromFileName(value);
                // Any character stripped by the cleaner makes the cleaned name differ from the
                // input, so the whole rename is refused rather than silently adjusted.
                if (validName != value)
                {
                    MessageBox.Show(String.Format("The filename '{0}' contains invalid characters.", value), "Rename Failed", MessageBoxButton.OK, MessageBoxImage.Hand);
                    // Asks every window to redraw this item so an in-place edit box shows the old
                    // name again after the refusal.
                    RefreshUI();
                    return;
                }
                // An empty string passes the character check unchanged but fails the length test
                // here, so it ends up in the plain notification below and leaves the name as it
                // was.
                if (CanBeRenamed && validName.Length > 0)
                {
                    IEAction.AddRenameActionWithSourceFSI(this, validName);
                    return;
                }
                // Reached for items that cannot be renamed or for an empty name. Raising the
                // change makes a bound editor reread and show the unchanged name.
                NotifyPropertyChanged("DisplayName");
            }
        }

        /// <summary>
        /// Write-only: assigns the field with no validation, no rename action and no change
        /// notification, so bound views update only when something else raises DisplayName.
        /// </summary>
        public virtual string SetDisplayNameWithoutIEAction
        {
            set { _displayName = value; }
        }

        // Folders sort before files, then by display name
        public int CompareTo(IEFileSystemItem other)
        {
            if (IsDirectory && !other.IsDirectory)
            {
                return -1;
            }
            if (!IsDirectory && other.IsDirectory)
            {
                return 1;
            }
            return DisplayName.CompareTo(other.DisplayName);
        }

        /// <summary>
        /// Returns the item itself, so a binding path can reach the whole object as a named
        /// property.
        /// </summary>
        public IEFileSystemItem This
        {
            get { return this; }
        }

        /// <summary>
        /// Marks the thumbnail as ready and raises DisplayImage, so the getter runs again and
        /// builds SpecialImage from SpecialIconPath.
        /// </summary>
        public virtual void CreateThumbnail()
        {
            string cachedPath = CachedFilePath;
            _specialIconStatus = IESpecialIconStatus.Loaded;
            NotifyPropertyChanged("DisplayImage");
        }

        public virtual IESpecialIconStatus SpecialIconStatus
        {
            get { return _specialIconStatus; }
            set { _specialIconStatus = value; }
        }

        /// <summary>
        /// Reads the field directly, so an override of CachedFilePath that computes a path does not
        /// change this answer.
        /// </summary>
        public virtual bool CachedFilePathIsLoaded
        {
            get { return _cachedFilePath != null; }
        }

        /// <summary>
        /// DisplayImage loads the thumbnail from this path once the status is Loaded. By default it
        /// is the cached local copy of the file.
        /// </summary>
        public virtual string SpecialIconPath
        {
            get { return CachedFilePath; }
        }

        public virtual ImageSource SpecialImage { get; set; }

        public virtual ImageSource DefaultImage { get; set; }

        public virtual ulong? FileLength
        {
            get { return _num_fileLength; }
            set { _num_fileLength = value; }
        }

        /// <summary>
        /// Null length gives an empty string rather than "0", so unknown sizes show as blank.
        /// </summary>
        public string FileLengthString
        {
            get
            {
                ulong? fileLength = FileLength;
                if (fileLength.HasValue)
                {
                    return MPUtilities.getFileLengthString(fileLength.Value);
                }
                return "";
            }
        }

        public virtual DateTime? DateModified
        {
            get { return _date_lastModified; }
            set { _date_lastModified = value; }
        }

        public virtual uint WinStyleFileAttributes
        {
            get { return 0; }
        }

        public virtual string FileType
        {
            get { return null; }
        }
		
        internal List<IEFileSystemItem> DeepFileItemList
        {
            get { return null; }
        }

        internal bool IsExpandable
        {
            get
            {
                return IsDirectory;
            }
        }

        // This function gets the display path to a particular descendant of this item
        public string GetDisplayPathToDecendant(IEFileSystemItem decendant)
        {
            if (decendant == this)
            {
                return "\\";
            }
            IEFileSystemItem currentItem = decendant;
            String localPath = "";
            while (currentItem != this && currentItem != null)
            {
                localPath = "\\" + currentItem.DisplayName + localPath;
                currentItem = currentItem.ParentNode;
            }
            return localPath;
        }

        public virtual bool CanBeRenamed
        {
            get { return false; }
        }



        /// <summary>
        /// The base version logs an error and answers false. Subclasses that allow removal must
        /// override it.
        /// </summary>
        internal virtual bool CanBeRemoved
        {
            get
            {
                LogViewer.LogEvent(LogViewerEventTypes.ERROR,
                    "IEFileSystemItem: base method (" + MethodBase.GetCurrentMethod() + ") called, but it does nothing.");
                return false;
            }
        }
        /// <summary>
        /// Counts ancestors, not including the item. The top item has depth 0 and its direct child
        /// 1. A collected parent ends the count early.
        /// </summary>
        internal uint Depth
        {
            get
            {
                uint count = 0;
                IEFileSystemItem nextUpNode = this.ParentNode;
                while (nextUpNode != null)
                {
                    count++;
                    nextUpNode = nextUpNode.ParentNode;
                }
                return count;
            }
        }
        public virtual string LocalPath
        {
            get
            {
                return null;
            }
        }

        public abstract bool IsReadOnly();


        public bool IsDeleteable
        {
            get
            {
                return false;
            }
        }
        public virtual bool ShouldDelete
        {
            get
            {
                return false;
            }
        }
		
		/// <summary>
		/// Applies the dot-file convention only to LocalPath and DevicePath items. ".profile" is
		/// hidden, while "profile" and any item of another type are not.
		/// </summary>
		public bool IsHidden
		{
			get
			{
                if ((FSIType == FSItemType.LocalPath) || (FSIType == FSItemType.DevicePath))
				{
					if(DisplayName != null && DisplayName.Length > 0)
					{
                        return DisplayName[0] == '.';
					}
				}
				return false;
			}
		}

        /// <summary>
        /// This returns a name to display in the DeviceName column, eg, in the "Directory Contents List" item
        /// </summary>
        /// <value></value>
        public virtual string DeviceName
        {
            get
            {
                // We override this in FSIs that belong to device root, and at the device root
                IEDeviceRootFSI device = this.GetDeviceRootFSI();
                // Null when no ancestor of type Device is found.
                if (device == null)
                    { return null; }
                return device.DisplayName;
            }
        }

        internal static IEFileSystemItem Root
        {
            get { return IERootFSI.SharedInstance; }
        }

        /// <summary>
        /// Lazily finds the nearest item of type DeviceBackupRoot, the item itself included, and
        /// caches it. The cast assumes any such item is an IEBackupFSI. While none is found, the
        /// field stays null and the walk repeats on every call.
        /// </summary>
        public IEBackupFSI BackupRootFSI
        {
            get
            {
                if (_backupRootFSI == null)
                {
                    _backupRootFSI = (IEBackupFSI)NearestAncestorOfType(FSItemType.DeviceBackupRoot);
                }
                return _backupRootFSI;
            }
        }

        // "this" is synonymous with the name of the root directory of this FSI, eg, "/", Root and "LocalRoot"
        // This method finds the greatest common ancestor that the itemlist has, eg, the root path of the items
        // For example: consider three local items, "/Desktop/Foo/Bar/a.c", "/Desktop/Bar/fdaf/b.c" and "/Desktop/Foo/c.c"
        // this would return the ancestor "/Desktop", since "/Desktop" is the last entry that all 3 items share
        internal static IEFileSystemItem CommonGrandparentOf(List<IEFileSystemItem> itemList)
        {
            if (itemList.Count == 0)
            {
                return Root;
            }

            int currentEntryIndex = 0;

            IEFileSystemItem firstItem = itemList[0];

            // A null first item gives Root. Only the first element is checked for null before the
            // loop.
            if (firstItem == null)
            {
                return Root;
            }

            // First, get a list of everything in the ancestry of the first file
            List<IEFileSystemItem> commonAncestry = new List<IEFileSystemItem>(firstItem.Ancestry());

            // Now go through each other first, and see what their ancestry is
            // Only keep comparing until we know what the common ancestry is
            for (currentEntryIndex = 1; currentEntryIndex < itemList.Count; currentEntryIndex++)
            {
                IEFileSystemItem currentItem = itemList[currentEntryIndex];
                List<IEFileSystemItem> itemAncestry = currentItem.Ancestry();

                // itemIndex 0 is never "/", so this is a guarantee that at least the second
                // item will compared
                int ancestorIndex;
                for (ancestorIndex = 0; ancestorIndex < commonAncestry.Count
                    && ancestorIndex < itemAncestry.Count; ancestorIndex++)
                {
                    // No == or != operator is defined for IEFileSystemItem here, so this compares
                    // object references, not names or paths.
                    if (commonAncestry[ancestorIndex] != itemAncestry[ancestorIndex])
                    {
                        break;
                    }
                }

                // ancestorIndex is the index after the last entry in commonAncestry that is
                // equal to the corresponding entry in entry in itemAncestry

                // Remove the rest of the entries in commonAncestry, since they're not relevant anymore
                if (ancestorIndex < commonAncestry.Count)
                {
                    // Everything from the first mismatch onward is dropped. If one ancestry is
                    // shorter and fully matches, the list is cut to that shorter length.
                    commonAncestry.RemoveRange(ancestorIndex, commonAncestry.Count - ancestorIndex);
                }

                // Once at most the topmost node is shared, no later item can lengthen the common
                // prefix, so the remaining items are not examined.
                if (commonAncestry.Count <= 1)
                {
                    break;
                }
            }

            // If the list is empty, pass back "/" node
            //(it's impossible for the common ancestry to be empty otherwise)
            if (commonAncestry.Count == 0)
            {
                return Root;
            }

            // Return the last entry
            return commonAncestry[commonAncestry.Count - 1];
        }

        public virtual string FileNameForDragging
        {
            get { return DisplayName; }
        }

        // Returns the path that windows explorer uses for drag and dropping files
        public string WindowsStylePathToChild(IEFileSystemItem childItem)
        {
            // Special case: this == childItem
            if (childItem == this)
            {
                // Dragging the item itself yields just its own cleaned file name, with no
                // separators.
                return MPUtilities.RemoveInvalidFileSystemCharactersFromFileName(FileNameForDragging);
            }

            IEFileSystemItem[] ancestors = childItem.AncestryToAncestor(this);

            string path = "";

            // We should always have at least two members here
            if (ancestors.Length >= 2)
            {
                // Start at second index.. first index is "this", which we don't need to include in the path
                for (int ancestorIndex = 1; ancestorIndex < ancestors.Length; ancestorIndex++)
                {
                    if (ancestorIndex != 1)
                        { path += @"\"; }

                    path += MPUtilities.RemoveInvalidFileSystemCharactersFromFileName(ancestors[ancestorIndex].FileNameForDragging);
                }
            }
            return path;
        }

        /// <summary>
        /// Returns the chain from ancestor down to this item, both included, by inserting at the
        /// front while walking up. If ancestor is never met, the array starts at the topmost
        /// reachable item instead.
        /// </summary>
        public IEFileSystemItem[] AncestryToAncestor(IEFileSystemItem ancestor)
        {
            List<IEFileSystemItem> retList = new List<IEFileSystemItem>();
            IEFileSystemItem currentItem = this;

            // Work backwards through our ancestry until we hit the ancester we're looking for
            while (currentItem != null)
            {
                retList.Insert(0, currentItem);
                if (currentItem == ancestor)
                {
                    break;
                }
                currentItem = currentItem.ParentNode;
            }
            return retList.ToArray();
        }

        /// <summary>
        /// Subclasses override this to fill Children and move _childrenAreLoaded. The base version
        /// only logs, so lazy loading on a base-only item leaves the status at NotLoaded.
        /// </summary>
        public virtual void RefreshChildren()
        {
            LogViewer.LogEvent(LogViewerEventTypes.ERROR,
                "IEFileSystemItem: base method (" + MethodBase.GetCurrentMethod() + ") called, but it does nothing.");
        }
        /// <summary>
        /// LastRefreshChildrenDate gets the date on which the current Children array was last refreshed. It's null if we've never refreshed
        /// </summary>
        /// <value></value>
        public virtual DateTime? LastRefreshChildrenDate
        {
            get
            {
                return _lastRefreshChildrenDate;
            }
        }

        public virtual void AddChildNode(IEFileSystemItem thisChild)
        {
            LogViewer.LogEvent(LogViewerEventTypes.ERROR,
                "IEFileSystemItem: base method (" + MethodBase.GetCurrentMethod() + ") called, but it does nothing.");
        }

        public virtual void RemoveChildNode(IEFileSystemItem thisChild)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Loads the children first, then does an exact, case-sensitive string comparison, so
        /// "Docs" and "docs" are different names. Files, whose Children is null, answer false.
        /// </summary>
        public bool HasChildWithDisplayName(string dispName)
        {
            LoadChildrenIfNeeded();
            bool hasChildWithDisplayName = false;
            if (Children != null)
            {
                foreach (IEFileSystemItem fsi in Children)
                {
                    if (fsi.DisplayName == dispName)
                    {
                        hasChildWithDisplayName = true;
                        break;
                    }
                }
            }
            return hasChildWithDisplayName;
        }

        /// <summary>
        /// Accepts '\' or '/' separators and ignores leading slashes. For "Docs/Sub/a.txt", the
        /// components are ["Docs", "Sub", "a.txt"]. A match on "Docs" calls
        /// Docs.GetChildWithPath("\Sub\a.txt"), which normalises again and continues. The loop does
        /// not stop at a match, so with duplicate names the last matching child decides the result.
        /// No match gives null.
        /// </summary>
        public IEFileSystemItem GetChildWithPath (string displayPath)
        {
            IEFileSystemItem foundFsi = null;
            displayPath = displayPath.Replace("\\", "/").TrimStart('/');
            string[] pathComponents = displayPath.Split('/');

            LoadChildrenIfNeeded();
            if (_childrenAreLoaded != IEFSIChildrenLoadingStatus.Loaded)
            {
                // If the load left the status anywhere but Loaded, for example still Loading, the
                // lookup throws instead of returning null.
                throw new Exception("Children aren't loaded");
            }

            foreach (IEFileSystemItem fsi in Children)
            {
                if (fsi.DisplayName == pathComponents[0])
                {
                    if (pathComponents.Length > 1)
                    {
                        string secondHalfPath = "";
                        for (int i = 1; i < pathComponents.Length; i++)
                        {
                            secondHalfPath += String.Format(@"\{0}", pathComponents[i]);
                        }
                        foundFsi = fsi.GetChildWithPath(secondHalfPath);
                    }
                    else
                    {
                        foundFsi = fsi;
                    }
                }
            }
            return foundFsi;
        }

        /// <summary>
        /// Strict test: the item itself does not count as its own ancestor, unlike
        /// ContainsGrandChild.
        /// </summary>
        public bool HasAncestor(IEFileSystemItem maybeAncestor)
        {
            IEFileSystemItem currentItem = this.ParentNode;

            while (currentItem != null)
            {
                if (currentItem == maybeAncestor)
                {
                    return true;
                }
                currentItem = currentItem.ParentNode;
            }

            return false;
        }

        /// <summary>
        /// "/" means the item itself. Any other string is split on '/', so "/Docs/a.txt" becomes
        /// ["", "Docs", "a.txt"], and the list overload trims the empty ends.
        /// </summary>
        public IEFileSystemItem FindGrandchildWithPath(string path)
        {
            if (path == "/")
            {
                return this;
            }
            else
            {
                List<string> components = new List<string>(path.Split('/'));
                return FindGrandchildWithPath(components);
            }
        }

        /// <summary>
        /// Walks upward from the candidate, so this returns true when the candidate is this item,
        /// as well as for any descendant.
        /// </summary>
        public bool ContainsGrandChild(IEFileSystemItem grandChildFSI)
        {
            IEFileSystemItem currentItem = grandChildFSI;

            while (currentItem != null)
            {
                if (this == currentItem)
                {
                    return true;
                }

                currentItem = currentItem.ParentNode;
            }

            return false;
        }

        /// <summary>
        /// Modifies the list it is given. One leading and one trailing empty component are removed,
        /// so ["", "Docs", "a.txt", ""] becomes ["Docs", "a.txt"]. "Docs" is matched, removed, and
        /// the rest is passed to that child. Empty components in the middle, as from "a//b", stay
        /// and match no child.
        /// </summary>
        public IEFileSystemItem FindGrandchildWithPath(List<string> components)
        {
            if (components[0] == "")
            {
                components.RemoveAt(0);
            }

            if (components.Count == 0)
            {
                return null;
            }

            if (components[components.Count - 1] == "")
            {
                components.RemoveAt(components.Count - 1);
            }

            if (components.Count == 0)
            {
                return null;
            }

            string nameOfNextChild = components[0];

            LoadChildrenIfNeeded();

            // Children is enumerated without a null check, so the path must lead through
            // directories until its last component.
            foreach (IEFileSystemItem child in Children)
            {
                if (child.DisplayName == nameOfNextChild)
                {
                    if (components.Count == 1)
                    {
                        return child;
                    }
                    else
                    {
                        components.RemoveAt(0);
                        return child.FindGrandchildWithPath(components);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the item and its ancestors ordered from the topmost down to the item, which is
        /// the ordering CommonGrandparentOf compares by index.
        /// </summary>
        internal List<IEFileSystemItem> Ancestry()
        {
            IEFileSystemItem nextUpNode = this;
            List<IEFileSystemItem> ancestry = new List<IEFileSystemItem>();
            while (nextUpNode != null)
            {
                ancestry.Insert(0, nextUpNode);
                nextUpNode = nextUpNode.ParentNode;
            }
            return ancestry;
        }

        internal bool HasAncestorOfType(FSItemType aType)
        {
            return NearestAncestorOfType(aType) != null;
        }

        /// <summary>
        /// Checks the item itself before its ancestors, so an item of the requested type returns
        /// itself.
        /// </summary>
        internal IEFileSystemItem NearestAncestorOfType(FSItemType aType)
        {
            IEFileSystemItem currentItem = this;
            while (currentItem != null)
            {
                if (currentItem.FSIType == aType)
                {
                    return currentItem;
                }
                currentItem = currentItem.ParentNode;
            }
            return null;
        }

        /// <summary>
        /// Flattens a tree into the copyable files beneath it. Directories are descended into but
        /// never added themselves. It uses whatever Children already holds and does not trigger
        /// loading, so unloaded folders contribute nothing.
        /// </summary>
        internal void AddCopyableChildrenToList(List<IEFileSystemItem> list)
        {
            if (this.IsDirectory)
            {
                foreach (IEFileSystemItem childFSI in Children)
                {
                    if (childFSI.IsDirectory)
                    {
                        childFSI.AddCopyableChildrenToList(list);
                    }
                    else
                    {
                        if (childFSI.CanCopy)
                        {
                            list.Add(childFSI);
                        }
                    }
                }
            }
            else
            {
                if (this.CanCopy)
                {
                    list.Add(this);
                }
            }
        }

        // Find the "DOS" path, meaning the path that would be com
        // patible with C:\ working directory in Windows
        internal string DOSSubpath (IEFileSystemItem baseItem)
        {
            string dosPath = this.DOSPath;

            if (baseItem != null && dosPath != null)
            {
                string itemPathToBeRemoved = baseItem.DOSPath;
                if (!String.IsNullOrEmpty(itemPathToBeRemoved))
                {
                    int index = dosPath.IndexOf(itemPathToBeRemoved);
                    if (index == 0)
                    {
                        dosPath = dosPath.Remove(0, itemPathToBeRemoved.Length);
                    }
                }
            }

            return dosPath;
        }

        /// <summary>
        /// Device paths return a new string instance with the same characters as FullPath; every
        /// other type returns FullPath as is. Null stays null.
        /// </summary>
        internal string DOSPath
        {
            get
            {
                if (FSIType == FSItemType.DevicePath)
                {
                    String fullPath = this.FullPath;
                    if (fullPath == null)
                    {
                        return null;
                    }
                    else
                    {
                        return String.Copy(this.FullPath);
                    }
                }
                else
                {
                    return this.FullPath;
                }
            }
        }

        public virtual IEFileSystemItem AddNewFolderChild(string folderName, bool focusAndRenameAfterCreation)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Picks the first free name by probing HasChildWithDisplayName. If "New Folder" is taken,
        /// it tries "New folder (2)", then "(3)", and so on. The folder is then created through an
        /// action rather than directly.
        /// </summary>
        internal void Action_NewFolder()
        {
            LoadChildrenIfNeeded();

            string desiredFolderName = "New Folder";
            int numberToAppend = 2;

            while (HasChildWithDisplayName(desiredFolderName))
            {
                desiredFolderName = String.Format("New folder ({0})", numberToAppend++);
            }

            IEAction.AddNewFolderActionWithName(desiredFolderName, this);
        }

        public virtual void CancelOperation()
        {
            Console.WriteLine("Cancel not implemented for {0}", this.ToString());
        }




        //********  Static Methods  ********//

        internal static IEFileSystemItem GetFileSystemItemWithDisplayPath (List<string> pathComps, IEFileSystemItem withinNode)
        {
            string thisDisplayName = pathComps[0];
            IEFileSystemItem foundChild = null;
            foreach (IEFileSystemItem child in withinNode.Children) {
                if (child.DisplayName.Equals (thisDisplayName)) {
                    // We have a match
                    if (pathComps.Count == 1) {
                        foundChild = child;
                        break;
                    }
                    else {
                        pathComps.RemoveAt (0);
                        foundChild = GetFileSystemItemWithDisplayPath (pathComps, child);
                        break;
                    }
                }
            }
            return foundChild;
        }

        /// <summary>
        /// Loads children if needed, then returns the first child whose name matches exactly. The
        /// scan holds a lock on _children. Files and missing names give null.
        /// </summary>
        public IEFileSystemItem ChildWithDisplayName(string dispName)
        {
            if (this.IsDirectory)
            {
                LoadChildrenIfNeeded();

                if (Children != null)
                {
                    lock (_children)
                    {
                        foreach (IEFileSystemItem child in Children)
                        {
                            if (child.DisplayName == dispName)
                            {
                                return child;
                            }
                        }
                    }
                }
            }
            return null;
        }
		
        // Starting at index 2 skips the root node and the first path component
        internal static IEFileSystemItem GetFileSystemItemWithDisplayPath(string displayPath)
        {
            string[] splitDisplayPath = displayPath.Split('/');
            IEFileSystemItem currentNode = IERootFSI.SharedInstance;

            // For "/Root/Docs/a.txt", the split gives ["", "Root", "Docs", "a.txt"]. Resolution
            // starts at the shared root and looks up "Docs" and then "a.txt". A path of just
            // "/Root" returns the shared root itself.
            for (int i = 2; i < splitDisplayPath.Length; i++)
            {
                string thisDisplayName = splitDisplayPath[i];
                currentNode = currentNode.ChildWithDisplayName(thisDisplayName);
                if (currentNode == null)
                {
                    break;
                }
            }

            return currentNode;
        }

        /// <summary>
        /// Paths that do not resolve are skipped, so the result can be shorter than the input and
        /// its positions need not match the input's. A null list gives an empty result.
        /// </summary>
        internal static List<IEFileSystemItem> GetFileSystemItemsWithDisplayPaths(List<string> displayPaths)
        {
            var foundItems = new List<IEFileSystemItem>(displayPaths != null ? displayPaths.Count : 0);
            if (displayPaths != null)
            {
                IEFileSystemItem fileSystemItem;
                foreach (string displayPath in displayPaths)
                {
                    fileSystemItem = GetFileSystemItemWithDisplayPath(displayPath);
                    if (fileSystemItem != null)
                    {
                        foundItems.Add(fileSystemItem);
                    }
                }
            }
            return foundItems;
        }

        /*******************************************/

        internal List<IEFileSystemItem> GetAllChildrenAndSubchildren()
        {
            List<IEFileSystemItem> all = new List<IEFileSystemItem>();
            all.Add(this);
            AddAllChildrenAndSubchildrenToList(all);
            return all;
        }

        private void AddAllChildrenAndSubchildrenToList(List<IEFileSystemItem> all)
        {
            LoadChildrenIfNeeded();
            if (this.Children != null)
            {
                foreach (IEFileSystemItem fsi in Children)
                {
                    all.Add(fsi);
                    if (fsi.IsDirectory)
                    {
                        fsi.AddAllChildrenAndSubchildrenToList(all);
                    }
                }
            }
        }

        // If it's not there, we just get null back from Hashtable
        public static IEFileSystemItem FSIWithHashCode(int hashCode)
        {
            if (_allInstancesHashTable.ContainsKey(hashCode))
            {
                return (IEFileSystemItem)_allInstancesHashTable[hashCode];
            }

            return null;
        }

        /// <summary>
        /// Int32.Parse throws on text that is not a decimal int, such as "" or "12ab".
        /// </summary>
        public static IEFileSystemItem FSIWithHashCode(string hashCode)
        {
            return FSIWithHashCode(Int32.Parse(hashCode));
        }

        /// <summary>
        /// Unknown hash codes add null entries, so the result stays the same length and order as
        /// the input array.
        /// </summary>
        public static List<IEFileSystemItem> GetFSIWithHashStrings(string[] hashStrings)
        {
            List<IEFileSystemItem> fsis = new List<IEFileSystemItem>();
            foreach (string hashString in hashStrings)
            {
                fsis.Add(FSIWithHashCode(hashString));
            }

            return fsis;
        }

        /// <summary>
        /// The top-level kinds (Root, LocalRoot, Device, DeviceBackupRoot) are never copyable.
        /// Every other type is.
        /// </summary>
        internal bool CanCopy
        {
            get
            {
                return FSIType != FSItemType.Root
                    && FSIType != FSItemType.LocalRoot
                    && FSIType != FSItemType.Device
                    && FSIType != FSItemType.DeviceBackupRoot;
            }
        }

        public bool ShouldMove
        {
            get
            {
                return ShouldDelete;
            }
        }


        internal virtual IETransferActionType GetTransferActionTypeWithFSI(IEFileSystemItem fsi, bool wantsCopy)
        {
            return IETransferActionType.Nothing;
        }

        // This returns any new items, so that we can be informed of the change through the undo connection
        public virtual IEFileSystemItem CopyFileNodeIntoChildren (IEFileSystemItem sourceFSI, IETransferActionType transferActionType, bool overwriteWithoutPrompt, out bool overwriteAll, bool incrementIfNeeded = false)
        {
            throw new NotImplementedException();
        }

        // This is only implemented for individual files and folders at the moment
        public void CopyNodeIntoChildren (IEFileSystemItem sourceFSI, IETransferActionType transferActionType, bool overwriteWithoutPrompt, out bool overwriteAll, bool incrementIfNeeded = false)
        {
            if (sourceFSI.IsDirectory)
            {
                // We call the CopyFolder function
                throw new Exception("This should be handled by iEActions");
            }

            this.CopyFileNodeIntoChildren(sourceFSI, transferActionType, overwriteWithoutPrompt, out overwriteAll, incrementIfNeeded);
        }

        /// <summary>
        /// Writes the object to Stream. For folders, this is just the HashCode of the item.
        /// </summary>
        /// <param name="stream"></param>
        public virtual void WriteStream(Stream stream)
        {

            if (IsDirectory)
            {
                UTF8Encoding utf8 = new UTF8Encoding();
                byte[] data = utf8.GetBytes(this.GetHashCode().ToString());
                stream.Write(data, 0, data.Length);
            }
            else
            {
                throw new NotImplementedException();
            }
            stream.Close();
        }

        public virtual string CachedFilePath
        {
            get { return _cachedFilePath; }
        }

        internal virtual bool AcceptsDrop
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Asks every main window to redraw this item, so views that hold it update even without a
        /// property-change event.
        /// </summary>
        protected internal void RefreshUI ()
        {
            IEMainWindow.UpdateFSIForAll (this);
        }





        #region Actions

        /// <summary>
        /// These flags decide which context-menu entries apply to the item. In the base class only
        /// Open is enabled, and only for directories; subclasses override the rest.
        /// </summary>
        public virtual bool HandlesContextMenu_Open
        {
            get
            {
                return IsDirectory;
            }
        }

        public virtual bool HandlesContextMenu_OpenWith
        {
            get
            {
                return false;
            }
        }

        public virtual bool HandlesContextMenu_Copy
        {
            get
            {
                return false;
            }
        }

        public virtual bool HandlesContextMenu_Paste
        {
            get
            {
                return false;
            }
        }

        public virtual bool HandlesContextMenu_Duplicate
        {
            get
            {
                return false;
            }
        }

        public virtual bool HandlesContextMenu_Delete
        {
            get
            {
                return false;
            }
        }

        public virtual bool HandlesContextMenu_NewFolder
        {
            get
            {
                return false;
            }
        }

        public virtual bool HandlesContextMenu_AddFiles
        {
            get
            {
                return false;
            }
        }

        public virtual bool HandlesContextMenu_ExportToDestination
        {
            get
            {
                return false;
            }
        }

        public virtual bool HandlesContextMenu_ViewInExplorer
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Opens by selecting this item as the directory shown in the active window. With no active
        /// window nothing happens.
        /// </summary>
        public void Action_Open()
        {
            // By default, open is to open the FSI as the "SelectedItem" in the outline view
            if (IEMainWindow.ActiveWindow != null)
            {
				IEMainWindow.ActiveWindow.SelectedFSIDirectory = this;
            }
        }

        public void Action_OpenWith()
        {
        }

        public void Action_Paste()
        {
        }

        public void Action_Delete()
        {
        }

        public void Action_AddFiles()
        {
        }

        /// <summary>
        /// Exports this FSI to the chosen export destination. For the "Export" context menu item 
        /// </summary>
        /// <param name="targetPath"></param>
        public virtual void Action_ExportToDestination(string targetPath)
        {
            // iEFSI we are exporting to
            IELocalFSI destFSI = new IELocalFSI(null, targetPath, true, false);

            // Add action
            IEAction.AddCopyActionWithSourceFSI(this, destFSI);
        }

        public virtual void Action_ViewInExplorer()
        {
            // Only items that enable the View in Explorer menu entry ever launch anything.
            if (HandlesContextMenu_ViewInExplorer)
            {
                try
                {
                    // Process.Start hands the item's file on disk (LocalPath) to the shell, or
                    // FullPath where it has none. Any failure to open is ignored.
                    Process.Start(LocalPath ?? FullPath);
                }
                catch (Exception)
                {
                }
            }
        }

        public virtual IEFileSystemItem MoveWithNewFullPath(string newFullPath)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Null or empty names are ignored. Only RelativePath changes, so FullPath moves while a
        /// non-null _displayName keeps its old value.
        /// </summary>
        public virtual void RenameWithRelativePath(string newName)
        {
            if (!string.IsNullOrEmpty(newName))
            {
                RelativePath = newName;
            }
        }

        #endregion

        /// <summary>
        /// Uppercased text after the last period: "song.mp3" gives "MP3". With no period,
        /// LastIndexOf returns -1 and Substring(0) keeps the whole name, so "README" gives
        /// "README", unlike TypeString, which returns null. Directories give "Directory".
        /// </summary>
        internal string Kind()
        {
            if (IsDirectory)
            {
                return "Directory";
            }
			string kind = DisplayName;
			int period = kind.LastIndexOf('.');
			kind = kind.Substring(period + 1);
			kind = kind.ToUpper();
			return kind;
        }

        internal virtual bool IsTopMostType()
        {
            return false;
        }

        /// <summary>
        /// Returns the nearest item, starting with this one, whose IsTopMostType is true. If none
        /// is found up the chain, the shared root is returned.
        /// </summary>
        internal IEFileSystemItem DefaultTopMostNode()
        {
            IEFileSystemItem currentNode = this;
            if (currentNode.IsTopMostType())
            {
                return currentNode;
            }
            while (currentNode.ParentNode != null)
            {
                if (currentNode.ParentNode.IsTopMostType())
                {
                    return currentNode.ParentNode;
                }
                else
                {
                    currentNode = currentNode.ParentNode;
                }
            }
            return IERootFSI.SharedInstance;
        }

        /// <summary>
        /// Counts files only and recurses into every subdirectory, so a folder with 2 files and a
        /// subfolder holding 3 files gives 5. A refresh runs only for items still at NotLoaded.
        /// </summary>
        internal int NumberOfChildFilesRecursive()
        {
            int count = 0;
            if (_childrenAreLoaded == IEFSIChildrenLoadingStatus.NotLoaded)
            {
                RefreshChildren();
            }

            foreach (IEFileSystemItem child in Children)
            {
                if (child.IsDirectory)
                {
                    count += child.NumberOfChildFilesRecursive();
                }
                else
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Returns -1 instead of 0 while children are not Loaded, so callers can tell "unknown"
        /// from "empty". The preview details show the count only when it is positive.
        /// </summary>
        internal int NumberOfChildDirectories()
        {
            if (_childrenAreLoaded == IEFSIChildrenLoadingStatus.Loaded)
            {
                int count = 0;
                foreach (IEFileSystemItem child in Children)
                {
                    if (child.IsDirectory)
                    {
                        count++;
                    }
                }
                return count;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Same rule as NumberOfChildDirectories, counting non-directories: -1 until the children
        /// are Loaded.
        /// </summary>
        internal int NumberOfChildFiles()
        {
            if (_childrenAreLoaded == IEFSIChildrenLoadingStatus.Loaded)
            {
                int count = 0;
                foreach (IEFileSystemItem child in Children)
                {
                    if (!child.IsDirectory)
                    {
                        count++;
                    }
                }
                return count;
            }
            else
            {
                return -1;
            }
        }

        internal bool Exists()
        {
            return true;
        }

        /// <summary>
        /// Looks up the shell's icon for an extension by creating a real empty file with that
        /// extension, because ExtractAssociatedIcon needs an existing path. The result is cached
        /// per extension. A null or empty extension skips all this and gives the default file
        /// image.
        /// </summary>
        private static ImageSource getImageSourceWithFileExtension(string extension)
        {
            if (extension == null || extension.Length == 0)
                { return DefaultFileImage; }
			if (!_imageSourcesForExtensionIcons.ContainsKey(extension))
            {
                // Create a temporary file, change its extension, then check what system icon it'd get
				string tempFileName = System.IO.Path.GetTempFileName();
				// GetTempFileName already created a zero-byte file, and ChangeExtension only
				// computes a new name, such as "tmpX.tmp" to "tmpX.mp3". That is why both paths
				// are deleted afterwards.
				string tempPath = Path.ChangeExtension(tempFileName, extension);
                File.Create(tempPath).Close();
                using (System.Drawing.Icon sysicon = System.Drawing.Icon.ExtractAssociatedIcon(tempPath))
				{
					BitmapSource bitmapSourceFromSysIcon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                        sysicon.Handle,
                        Int32Rect.Empty,
                        BitmapSizeOptions.FromEmptyOptions());
					// A missing bitmap is cached as the default file image, so the extension is
					// not probed again.
					if (bitmapSourceFromSysIcon == null) {
						bitmapSourceFromSysIcon = DefaultFileImage;
					}
                    _imageSourcesForExtensionIcons.Add(extension, bitmapSourceFromSysIcon);
				}
				File.Delete(tempPath);
				File.Delete(tempFileName);
			}
			return _imageSourcesForExtensionIcons[extension ];
		}


		/// <summary>
		/// Built once from the application's packaged resource, decoded at 256 pixels, and shared
		/// by all directories.
		/// </summary>
		public static BitmapImage DefaultFolderImage
		{
			get {
				if (_defaultFolderImage == null) {
					BitmapImage src = new BitmapImage();
					src.BeginInit();
					src.UriSource = new Uri("pack://application:,,,/Folder256.png");

					// To save significant application memory, set the DecodePixelWidth or
					// DecodePixelHeight. The BitmapImage internally will decode the image
					// to the specified width or height (whichever is set first) respecting
					// the aspect ratio. This results in a smaller bitmap in memory.
					src.DecodePixelWidth = 256;
					src.DecodePixelHeight = 256;
					src.EndInit();
					_defaultFolderImage = src;
				}
				return _defaultFolderImage;
			}
		}
		/// <summary>
		/// Built once from the packaged file icon, decoded at 120 pixels, and used when an
		/// extension has no icon of its own.
		/// </summary>
		public static BitmapImage DefaultFileImage
		{
            get {
				if (_defaultFileImage == null) {
					BitmapImage src = new BitmapImage();
					src.BeginInit();
					src.UriSource = new Uri("pack://application:,,,/FileIcon.png");

					// To save significant application memory, set the DecodePixelWidth or
					// DecodePixelHeight. The BitmapImage internally will decode the image
					// to the specified width or height (whichever is set first) respecting
					// the aspect ratio. This results in a smaller bitmap in memory.
					src.DecodePixelWidth = 120;
					src.DecodePixelHeight = 120;
					src.EndInit();
					_defaultFileImage = src;
				}
				return _defaultFileImage;
			}
		}
		private static BitmapImage _defaultFolderImage = null;
		private static BitmapImage _defaultFileImage = null;


        // INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged through IEMainWindow.InvokeOnActiveOrNow, so bound WPF controls
        /// are notified from the dispatcher path rather than the caller's thread. Exceptions from
        /// that call are written to the console and not rethrown.
        /// </summary>
        public void NotifyPropertyChanged(string name)
        {
            try {
                IEMainWindow.InvokeOnActiveOrNow (false, () =>
                    {
                        if (PropertyChanged != null)
                        {
                            PropertyChanged(this, new PropertyChangedEventArgs(name));
                        }
                    });
            } catch (Exception exc) {
                Console.WriteLine ("Err updating property: " + exc.ToString());
            }
        }

        // Visible UI: Returns the image for display, which might be a .thm screennail for an mp3
        public virtual ImageSource DisplayImage
        {
            get
            {
                // Load the image if we haven't already
                try
                {
                    // Order matters here. A thumbnail is queued while the status is Unknown.
                    // The special image is only built once the status is Loaded. Everything else
                    // falls through to the fallback, extension or folder icon, so the first call
                    // returns a generic icon while the thumbnail is still pending.
                    IEFileSystemItem fsi = this;
                    if (fsi.SpecialIconStatus == IESpecialIconStatus.Unknown)
                    {
                        IEThumbnailCacheManager.AddFSIToQueue(fsi);
                    }

                    ImageSource retImageSource = null;

                    // SpecialImage is built once and then reused. CacheOption OnLoad reads the
                    // whole file during EndInit, so the file is not held open afterwards, and the
                    // image is decoded 256 pixels wide.
                    if (fsi.SpecialIconStatus == IESpecialIconStatus.Loaded)
                    {
                        try
                        {
                            if (fsi.SpecialImage == null && fsi.SpecialIconPath != null)
                            {
                                var source = new Uri(fsi.SpecialIconPath, UriKind.RelativeOrAbsolute);
                                BitmapImage image = new BitmapImage();
                                image.BeginInit();
                                image.CacheOption = BitmapCacheOption.OnLoad;
                                image.UriSource = source;
                                image.CreateOptions |= BitmapCreateOptions.IgnoreColorProfile;

                                // To save significant application memory, set the DecodePixelWidth or
                                // DecodePixelHeight. The BitmapImage internally will decode the image
                                // to the specified width or height (whichever is set first) respecting
                                // the aspect ratio. This results in a smaller bitmap in memory.
                                image.DecodePixelWidth = 256;

                                image.EndInit();
                                fsi.SpecialImage = image;

                                return fsi.SpecialImage;
                            }
                            else if (fsi.SpecialIconPath == null && fsi.SpecialImage == null)
                            {
                                // Loaded with neither a path nor an image means no thumbnail
                                // exists. Marking NotAvailable stops both the queueing and this
                                // branch on later calls.
                                fsi.SpecialIconStatus = IESpecialIconStatus.NotAvailable;
                            }
                            else
                            {
                                return fsi.SpecialImage;
                            }
                        }
                        catch (NotSupportedException)
                        {
                            // An unsupported image format or a read failure marks the thumbnail as
                            // unavailable, so it is not retried and the generic icon is used
                            // below.
                            fsi.SpecialIconStatus = IESpecialIconStatus.NotAvailable;
                        }
                        catch (System.IO.IOException)
                        {
                            // Just don't do anything for the thumbnail
                            fsi.SpecialIconStatus = IESpecialIconStatus.NotAvailable;
                        }
                    }

                    // First, the fallback icon
                    if (FallbackIcon != null)
                    {
                        retImageSource = FallbackIcon;
                    }
                    else
                    {
                        // Second, get the file's image from its extension; folders have no extension
                        if (fsi.IsDirectory == false)
                        {
                            // The extension comes from RelativePath, not DisplayName, so a renamed
                            // display label does not change the icon.
                            string extensionWithLeadingPeriod = IDPathInfo.UnixGetPathExtension(fsi.RelativePath);
                            retImageSource = getImageSourceWithFileExtension(extensionWithLeadingPeriod);
                        }
                        // Directories get the Folder Image
                        else
                            { retImageSource = IEFileSystemItem.DefaultFolderImage; }
                    }
                    return retImageSource;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged, and the getter returns null instead of throwing
                    // into the binding.
                    MPCrashReporter.LogViewer.LogException(ex);
                }
                return null;
            }
            // The assigned value is ignored; setting the property only raises DisplayImage so
            // bindings fetch it again.
            set { NotifyPropertyChanged("DisplayImage"); }
        }

        public virtual BitmapImage FallbackIcon
        {
            get { return null; }
        }

        protected ImageSource _smallDisplayImage;
        protected ImageSource _mediumDisplayImage;
        protected ImageSource _largeDisplayImage;
        protected ImageSource _extraLargeDisplayImage;

        /// <summary>
        /// Each size builds its bitmap once from the subclass's source path at that size's decode
        /// width (32, 64, 128 or 256) and caches it in its own field. Without a source path it
        /// falls back to DisplayImage.
        /// </summary>
        internal virtual ImageSource SmallDisplayImage
        {
            get
            {
                if (SourceSmallImage != null)
                {
                    if (_smallDisplayImage == null)
                    {
                        var source = new Uri(SourceSmallImage, UriKind.RelativeOrAbsolute);
                        BitmapImage image = new BitmapImage();
                        image.BeginInit();
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        image.UriSource = source;
                        image.CreateOptions |= BitmapCreateOptions.IgnoreColorProfile;

                        // To save significant application memory, set the DecodePixelWidth or
                        // DecodePixelHeight. The BitmapImage internally will decode the image
                        // to the specified width or height (whichever is set first) respecting
                        // the aspect ratio. This results in a smaller bitmap in memory.
                        image.DecodePixelWidth = this.SmallImageWidth;

                        image.EndInit();
                        _smallDisplayImage = image;
                    }
                    return _smallDisplayImage;
                }
                return DisplayImage;
            }
            set { NotifyPropertyChanged("SmallDisplayImage"); }
        }

        /// <summary>
        /// Same pattern as SmallDisplayImage, using SourceMediumImage at MediumImageWidth and
        /// caching the result in _mediumDisplayImage.
        /// </summary>
        internal virtual ImageSource MediumDisplayImage
        {
            get
            {
                if (SourceMediumImage != null)
                {
                    if (_mediumDisplayImage == null)
                    {
                        var source = new Uri(SourceMediumImage, UriKind.RelativeOrAbsolute);
                        BitmapImage image = new BitmapImage();
                        image.BeginInit();
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        image.UriSource = source;
                        image.CreateOptions |= BitmapCreateOptions.IgnoreColorProfile;

                        // To save significant application memory, set the DecodePixelWidth or
                        // DecodePixelHeight. The BitmapImage internally will decode the image
                        // to the specified width or height (whichever is set first) respecting
                        // the aspect ratio. This results in a smaller bitmap in memory.
                        image.DecodePixelWidth = this.MediumImageWidth;

                        image.EndInit();
                        _mediumDisplayImage = image;
                    }
                    return _mediumDisplayImage;
                }
                return DisplayImage;
            }
            set { NotifyPropertyChanged("MediumDisplayImage"); }
        }

        /// <summary>
        /// Same pattern as SmallDisplayImage, using SourceLargeImage at LargeImageWidth and caching
        /// the result in _largeDisplayImage.
        /// </summary>
        internal virtual ImageSource LargeDisplayImage
        {
            get
            {
                if (SourceLargeImage != null)
                {
                    if (_largeDisplayImage == null)
                    {
                        var source = new Uri(SourceLargeImage, UriKind.RelativeOrAbsolute);
                        BitmapImage image = new BitmapImage();
                        image.BeginInit();
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        image.UriSource = source;
                        image.CreateOptions |= BitmapCreateOptions.IgnoreColorProfile;

                        // To save significant application memory, set the DecodePixelWidth or
                        // DecodePixelHeight. The BitmapImage internally will decode the image
                        // to the specified width or height (whichever is set first) respecting
                        // the aspect ratio. This results in a smaller bitmap in memory.
                        image.DecodePixelWidth = this.LargeImageWidth;

                        image.EndInit();
                        _largeDisplayImage = image;
                    }
                    return _largeDisplayImage;
                }
                return DisplayImage;
            }
            set { NotifyPropertyChanged("LargeDisplayImage"); }
        }

        /// <summary>
        /// Same pattern as SmallDisplayImage, using SourceExtraLargeImage at ExtraLargeImageWidth
        /// and caching the result in _extraLargeDisplayImage.
        /// </summary>
        internal virtual ImageSource ExtraLargeDisplayImage
        {
            get
            {
                if (SourceExtraLargeImage != null)
                {
                    if (_extraLargeDisplayImage == null)
                    {
                        var source = new Uri(SourceExtraLargeImage, UriKind.RelativeOrAbsolute);
                        BitmapImage image = new BitmapImage();
                        image.BeginInit();
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        image.UriSource = source;
                        image.CreateOptions |= BitmapCreateOptions.IgnoreColorProfile;

                        // To save significant application memory, set the DecodePixelWidth or
                        // DecodePixelHeight. The BitmapImage internally will decode the image
                        // to the specified width or height (whichever is set first) respecting
                        // the aspect ratio. This results in a smaller bitmap in memory.
                        image.DecodePixelWidth = this.ExtraLargeImageWidth;

                        image.EndInit();
                        _extraLargeDisplayImage = image;
                    }
                    return _extraLargeDisplayImage;
                }
                return DisplayImage;
            }
            set { NotifyPropertyChanged("ExtraLargeDisplayImage"); }
        }

        /// <summary>
        /// Null by default, which makes every sized image fall back to DisplayImage until a
        /// subclass supplies a path.
        /// </summary>
        protected virtual string SourceSmallImage
        {
            get { return null; }
        }

        protected virtual string SourceMediumImage
        {
            get { return null; }
        }

        protected virtual string SourceLargeImage
        {
            get { return null; }
        }

        protected virtual string SourceExtraLargeImage
        {
            get { return null; }
        }

        /// <summary>
        /// Decode widths in pixels; the sized getters pass them to DecodePixelWidth so large
        /// sources are not decoded at full size.
        /// </summary>
        protected virtual int SmallImageWidth
        {
            get { return 32; }
        }

        protected virtual int MediumImageWidth
        {
            get { return 64; }
        }

        protected virtual int LargeImageWidth
        {
            get { return 128; }
        }

        protected virtual int ExtraLargeImageWidth
        {
            get { return 256; }
        }

        internal void ClearDisplayImage()
        {
            _img_icon = null;
        }

        private Odyssey.Controls.BreadcrumbItem _breadcrumbItem = null;
        
        public Odyssey.Controls.BreadcrumbItem breadcrumbItem
        {
            get { 
                return _breadcrumbItem; 
            }
        }

        /*************************************/
        #region Lazy Loading
		
        // This small handler method is a nice spot to be able to actually load the Children dynamically after the FileSystem
        // has conenctd and we actually know the device revision number, etc, etc
        public virtual void LoadChildrenIfNeeded()
        {
            // Refreshes only from NotLoaded and only for items not marked File, so a second call
            // after loading, or during Loading, does nothing.
            if (_childrenAreLoaded == IEFSIChildrenLoadingStatus.NotLoaded && _fileOrFolder != IEFileSystemItemFolderOrFile.File)
            {
                RefreshChildren();
            }
        }

        #endregion
        /***//***//***/


        /*=================================================*/
        // Updates the forwardingFSI variable to self.. only in code here
        // so that we can easily (experimentally) tell the breadcrumb view
        // to create double breadcrumbs to show forwarding paths...
        protected IEFileSystemItem _forwardingFSI;

        /// <summary>
        /// Follows _forwardingFSI from this item while each item says it should forward. It stops
        /// at the first item that does not, or at null if a forwarding item has no saved target.
        /// </summary>
        public IEFileSystemItem ForwardingFSI
        {
            get {
                IEFileSystemItem forwardFSI = this;
                while (forwardFSI != null && forwardFSI.ShouldForward())
                {
                    forwardFSI = forwardFSI._forwardingFSI;
                }
                return forwardFSI;
            }
        }

        public virtual bool ShouldForward()
        {
            return false;
        }

        /// <summary>
        /// Walks the leaf's ancestry from the top down and points each forwarding item at its child
        /// on the path to the leaf, stopping at the first item that does not forward. For ancestry
        /// [R, D, L] where only R forwards, R's target becomes D and the walk stops, so
        /// R.ForwardingFSI returns D.
        /// </summary>
        public static void SaveForwardingPath (IEFileSystemItem leafFSI)
        {
            var leafAncestry = leafFSI.Ancestry();
            IEFileSystemItem prevFSI = null;
            foreach (IEFileSystemItem ancestorFSI in leafAncestry)
            {
                if (prevFSI != null)
                {
                    if (!prevFSI.ShouldForward())
                    {
                        break;
                    }
                    prevFSI._forwardingFSI = ancestorFSI;
                }
                prevFSI = ancestorFSI;
            }
        }
        /*=================================================*/

		public IEDeviceRootFSI GetDeviceRootFSI ()
		{
			// Checks the item itself first, then each parent. It returns null when no Device-typed
			// item is found, or when that item is not an IEDeviceRootFSI.
			IEFileSystemItem curFSI = this;
			while (curFSI.FSIType != FSItemType.Device) {
				curFSI = curFSI.ParentNode;
				if (curFSI == null) {
					return null;
				}
			}
			
			return curFSI as IEDeviceRootFSI;
		}

        /// <summary>
        /// Every item shares one menu instance by default, and the Handles flags decide which of
        /// its entries apply.
        /// </summary>
        public virtual System.Windows.Controls.ContextMenu ContextMenu
        {
            get { return IEContextMenuManager.SharedFSIContextMenu; }
        }

        public virtual byte[] ReadBytes(long dataOffset, int dataLength)
        {
            return null;
        }

        public virtual int WriteBytes(long dataOffset, byte[] buffer)
        {
            return 0;
        }

        /// <summary>
        /// Builds label/value rows for the preview pane. Child counts appear only when the children
        /// are loaded and the count is positive, Size only when the length is above zero, and Type
        /// always, even when it is null.
        /// </summary>
        public virtual List<IEPreviewDetailsBindingItem> GetPreviewDetailsBindingItems()
        {
            List<IEPreviewDetailsBindingItem> items = new List<IEPreviewDetailsBindingItem>();
            if (IsDirectory)
            {
                int childDirectories = NumberOfChildDirectories();
                int childFiles = NumberOfChildFiles();
                if (childDirectories > 0)
                {
                    items.Add(new IEPreviewDetailsBindingItem("Child Directories:", childDirectories.ToString()));
                }
                if (childFiles > 0)
                {
                    items.Add(new IEPreviewDetailsBindingItem("Child Files:", childFiles.ToString()));
                }
            }

            ulong? fileLength = FileLength;
            if (fileLength.HasValue && fileLength.Value > 0)
            {
                items.Add(new IEPreviewDetailsBindingItem("Size:", MPUtilities.getFileLengthString(fileLength.Value)));
            }

            if (DateModified.HasValue)
            {
                items.Add(new IEPreviewDetailsBindingItem("Last Modified:", DateModified.ToString()));
            }
            items.Add(new IEPreviewDetailsBindingItem("Type:", TypeString));

            try
            {
                // The location is the directory part of FullPath. When that is null or empty, the
                // parent's display name is used instead, and one fixed location name is left out
                // of the rows.
                string location = Path.GetDirectoryName(FullPath);
                if (String.IsNullOrEmpty(location) && ParentNode != null)
                {
                    location = ParentNode.DisplayName;
                }
                if (location != "iBrowse")
                {
                    items.Add(new IEPreviewDetailsBindingItem("Location:", location));
                }
            }
            catch (ArgumentException ex)
            {
                // A path that Path.GetDirectoryName rejects is logged with its details and then
                // reported through a new, more general exception.
                LogViewer.LogEvent("Error getting directory name for " + FullPath);
                LogViewer.LogEvent("Exception details: " + ex.ToString());
                throw new Exception("Error getting directory name for preview details");
            }
            return items;
        }

        #region Thread Safe Children

        /// <summary>
        /// Leaves the item with an empty, non-null collection. An existing collection is cleared
        /// rather than replaced, so bindings to it stay attached.
        /// </summary>
        public void SetChildrenAsEmpty_ThreadSafe ()
        {
            IEMainWindow.InvokeOnActiveOrNow(true, () =>
                {
                    if (_children == null)
                    {
                        _children = new ObservableCollection<IEFileSystemItem> ();
                    }
                    else
                    {
                        _children.Clear ();
                    }
                });
        }
		
        /// <summary>
        /// Clears an existing collection and does nothing when there is none; unlike
        /// SetChildrenAsEmpty_ThreadSafe, it never creates one.
        /// </summary>
        public void ClearChildren_ThreadSafe ()
        {
            IEMainWindow.InvokeOnActiveOrNow( true, () =>
                {
                    if (_children != null)
                    {
                        _children.Clear ();
                    }
                });
        }

        /// <summary>
        /// Creates the collection on first use, then appends. Duplicates are not checked, so adding
        /// the same item twice lists it twice.
        /// </summary>
        public void AddChildNode_ThreadSafe (IEFileSystemItem fsi)
        {
            IEMainWindow.InvokeOnActiveOrNow(true, () =>
                {
                    if (_children == null)
                    {
                        _children = new ObservableCollection<IEFileSystemItem> ();
                    }

                    try
                    {
                        _children.Add(fsi);
                    }
                    catch (NullReferenceException ex)
                    {
                        LogViewer.LogEvent ("AddChildNode exception details: " + ex.ToString ());
                        throw new Exception ("AddChildNode_ThreadSafe NullReferenceException");
                    }
                });
        }

        /// <summary>
        /// Removes the child. If that child was the forwarding target, forwarding moves to the
        /// first remaining child, or to null when none remain. The collection must already exist.
        /// </summary>
        public void RemoveChildNode_ThreadSafe (IEFileSystemItem fsi)
        {
            IEMainWindow.InvokeOnActiveOrNow(true, () =>
                {
                    _children.Remove(fsi);

                    if (_forwardingFSI == fsi)
                    {
                        if (_children.Count > 0)
                        {
                            _forwardingFSI = _children[0];
                        }
                        else
                        {
                            _forwardingFSI = null;
                        }
                    }
                });
        }

        #endregion
        /***//***//***/


    }
}
