/*
 * Copies a list of items into a target folder, recursing through directories and recording each
 * step as a subaction for the transfer list. A source folder is matched by name among the target's
 * children and reused, or else created inline with a nested IEActionNewFolder. Each file is handed
 * to an IEActionCopyInternal whose Start does the copy. The overwrite answer from each file copy
 * is written back to OverwriteWithoutPrompt and passed to the next one. Cancel sets a flag that is
 * checked between items and forwards Cancel to every subaction.
 */
using System;
using System.Collections.Generic;
using iExplorer.Utilities;
using iExplorer.Interops;

namespace iExplorer.Actions
{
    // File system copy action.  
    internal class IEActionCopy : IEAction
    {
        /// <summary>
        /// Starts false. After each file copy, the child IEActionCopyInternal overwrites it with
        /// its wasConfirmed result, and the next child is built with that value.
        /// </summary>
        public bool OverwriteWithoutPrompt { get; set; }

        private readonly List<IEFileSystemItem> _sourceFSIs;
        private readonly IEFileSystemItem _targetParentFSI;

        /// <summary>
        /// Set by Cancel, which cancelAll can call from another thread. Polled before each item and
        /// before each child of a folder.
        /// </summary>
        private bool _isCancelled;

        public IEActionCopy(List<IEFileSystemItem> srcArray, IEFileSystemItem targetParentFSI) 
            : base(IEActionType.Copy, "copiedtoken.png")
        {
            _sourceFSIs = srcArray;
            _targetParentFSI = targetParentFSI;
        }

        public IEActionCopy(IEFileSystemItem srcFSI, IEFileSystemItem targetParentFSI)
            : base(IEActionType.Copy, "copiedtoken.png")
        {
            _sourceFSIs = new List<IEFileSystemItem>();
            _sourceFSIs.Add(srcFSI);
            _targetParentFSI = targetParentFSI;
        }

        /// <summary>
        /// Returns false when cancelled, when no target folder is obtained, or when any child copy
        /// fails; inside a folder it stops at the first failing child. For example, copying folder
        /// A that holds x and y into T finds or creates T/A, copies x and y into T/A, then
        /// refreshes T.
        /// </summary>
        private bool CopySrcFSI(IEFileSystemItem srcFSI, IEFileSystemItem targetFSI)
        {
            if (_isCancelled)
                return false;

            bool result = true;

            if (srcFSI.IsDirectory)
            {
                // Create new target folder
                IEFileSystemItem newFolderFSI = null;
                // Before creating a new folder, ensure that it does not already exist
                targetFSI.LoadChildrenIfNeeded();
                if (targetFSI.Children != null)
                {
                    foreach (IEFileSystemItem childFSI in targetFSI.Children)
                    {
                        // Only a directory with the same display name counts, so copying A into a
                        // folder that already has A merges into it.
                        if (childFSI.IsDirectory && srcFSI.DisplayName == childFSI.DisplayName)
                        {
                            newFolderFSI = childFSI;
                            break;
                        }
                    }
                }
                // New folder does not exist, create it.
                if (newFolderFSI == null)
                {
                    // We want this to appear as a sub action.
                    IEActionNewFolder actNewFolder = new IEActionNewFolder(srcFSI.DisplayName, targetFSI, true);
                    this.SubActions.Add(actNewFolder);
                    // Started inline rather than queued, so the folder exists before the
                    // recursion. The item it returns becomes the new parent.
                    newFolderFSI = actNewFolder.Start();
                }
                IETransferDetailsControl.UpdateAllInstances();
                if (newFolderFSI != null)
                {
                    srcFSI.LoadChildrenIfNeeded();
                    if (srcFSI.Children != null)
                    {
                        foreach (IEFileSystemItem childFSI in srcFSI.Children)
                        {
                            if (_isCancelled)
                                return false;

                            // Recurse in to copy all inner files and folders
                            if (!CopySrcFSI(childFSI, newFolderFSI))
                            {
                                result = false;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // With no folder to copy into, the children are left untouched and failure is
                    // reported.
                    result = false;
                }
            }
            else
            {
                if (_isCancelled)
                    return false;

                // Use IEActionCopyInternal to do the copy and store this outer one in our
                // subactions queue to be displayed in the ProgressView list.
                IEActionCopyInternal actCopyInternal = new IEActionCopyInternal(srcFSI, targetFSI, OverwriteWithoutPrompt);
                // Parent lets the child pass its overwrite answer back to this action.
                actCopyInternal.Parent = this;
                this.SubActions.Add(actCopyInternal);
                IETransferDetailsControl.UpdateAllInstances();

                if (!actCopyInternal.Start())
                    result = false;

                IETransferDetailsControl.UpdateAllInstances();
            }
            
            // End result: now we've recursively added all sub-items to targetParentFSI
            // Show them all (will only refresh the paths that were updated (and uncached))
            targetFSI.RefreshChildren();
            return result;
        }

        public override void StartAction()
        {
            this.Start();
        }

        public bool Start()
        {
            bool result = true;
            // A failing item sets the result to false, but the loop goes on to the rest; only
            // cancellation stops it early. StartAction ignores the returned value.
            foreach (IEFileSystemItem fsItem in _sourceFSIs)
            {
                if (!CopySrcFSI(fsItem, _targetParentFSI))
                {
                    result = false;
                }

                IETransferDetailsControl.UpdateAllInstances();
                
                if (_isCancelled)
                {
                    b_didFinishSuccessfully = false;
                    result = false;
                    break;
                }
            }
            return result;
        }

        // UI Display strings
        public override string BusyStatusMessage
        {
            get
            {
                return String.Format("Copying file(s) to {0}...", _targetParentFSI.DisplayName);
            }
        }

        public override List<IEFileSystemItem> SourceFSIs
        {
            get { return _sourceFSIs; }
        }

        public override IEFileSystemItem TargetParentFSI
        {
            get { return _targetParentFSI; }
        }

        public override void Cancel()
        {
            _isCancelled = true;
            // CopyInternal children stop their target's running operation, while nested NewFolder
            // subactions use the base Cancel.
            foreach (IEAction a in this.SubActions)
            {
                a.Cancel();
            }
        }
    }
}
