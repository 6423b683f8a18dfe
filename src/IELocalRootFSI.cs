/*
 * Provides the top "Computer" node above the local file system tree and registers it with
 * IEPathControl. The node is read-only: refreshing only clears its children, AddChildNode and
 * RemoveChildNode ignore their input, and although it reports that it accepts drops, every
 * transfer resolves to Nothing.
 */
using System.Windows;
using System.Collections.ObjectModel;
using System;

namespace iExplorer
{
	internal class IELocalRootFSI : IEFileSystemItem
    {
		/// <summary>
		/// Set by the constructor, so it holds the most recently constructed instance.
		/// </summary>
		public static IELocalRootFSI SharedInstance;
        public IELocalRootFSI(IEFileSystemItem parent) : base(parent, FSItemType.LocalRoot, true) 
        {
            SharedInstance = this;
            _fileOrFolder = IEFileSystemItemFolderOrFile.Folder;
            IEMainWindow.InvokeOnActiveOrNow(true, () =>
            {
                _children = new ObservableCollection<IEFileSystemItem>();
            });
            _displayName = "Computer";

            IEPathControl.AddLocalRootFSI(this);
        }

        public override void RefreshChildren()
        {
            // The lock on _children means the constructor's collection must exist before any
            // refresh.
            lock (_children)
            {
                _childrenAreLoaded = IEFSIChildrenLoadingStatus.Loading;
                ClearChildren_ThreadSafe();
                _childrenAreLoaded = IEFSIChildrenLoadingStatus.Loaded;
                _lastRefreshChildrenDate = DateTime.Now;
            }
        }

        public override bool IsReadOnly()
        {
            return true;
        }

        public override void AddChildNode(IEFileSystemItem thisChild)
        {

        }

        public override void RemoveChildNode(IEFileSystemItem thisChild)
        {

        }

        internal override bool AcceptsDrop
        {
            get
            {
                return true;
            }
        }

        internal override IETransferActionType GetTransferActionTypeWithFSI(IEFileSystemItem fsi, bool wantsCopy)
        {
            return IETransferActionType.Nothing;
        }
    }
}
