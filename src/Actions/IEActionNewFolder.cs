/*
 * Creates a named folder under a target parent, either queued on its own or run inline by
 * IEActionCopy. When run inline, IEActionCopy uses the folder item that Start returns as the
 * parent for the copied children.
 */
using System;

namespace iExplorer.Actions
{
    internal class IEActionNewFolder : IEAction
    {
        private readonly string _newName;
        private readonly IEFileSystemItem _targetParentFSI;

        public IEActionNewFolder(string newFolderName, IEFileSystemItem targetParentFSI, bool isSubAction) 
            : base(IEActionType.NewFolder, "newfoldertoken.png")
        {
            // A null name or parent throws at construction, before anything is queued.
            if (newFolderName == null)
            {
                throw new Exception("New folder name cannot be null");
            }
            
            if (targetParentFSI == null)
            {
                throw new Exception("Target Parent FSI for the new folder cannot be null");
            }

            _newName = newFolderName;
            _targetParentFSI = targetParentFSI;
            this.b_isSubaction = isSubAction;
        }

        public override void StartAction()
        {
            // The returned folder is discarded when the action runs from the queue.
            this.Start();
        }

        public IEFileSystemItem Start()
        {
            _dateExecuted = DateTime.Now;
            // Add the child directory and return it as our result
            IEFileSystemItem childDir = _targetParentFSI.AddNewFolderChild(this._newName, false);

            // Do a recursion load 
            childDir.LoadChildrenIfNeeded();
            // Refreshes the parent rather than the new child, so the new folder appears in its
            // listing.
            _targetParentFSI.RefreshUI();

            return childDir;
        }


        // UI Display strings
        public override string BusyStatusMessage
        {
            get
            {
                return String.Format("Creating new folder named {0}...", _newName);
            }
        }


        public override string newName
        {
            // Lets the base DisplayPathTextBlock append the folder name, as in "Creating New
            // Folder Photos to /DCIM".
            get { return _newName; }
        }

        public override IEFileSystemItem TargetParentFSI
        {
            get { return _targetParentFSI; }
        }
    }
}
