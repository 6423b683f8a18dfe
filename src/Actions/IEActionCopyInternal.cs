/*
 * Copies one file into a target folder as a subaction of IEActionCopy, which calls Start directly
 * instead of queueing it. Because RunQueue never sees it, Start sets its own executing flag,
 * timestamp and busy message. The copy goes through the target's CopyNodeIntoChildren. The
 * confirmation result that call returns is written to the parent copy action, so later files reuse
 * the answer.
 */
using System;
using System.Windows;

namespace iExplorer.Actions
{
    internal class IEActionCopyInternal : IEAction
    {
        private IEFileSystemItem _srcFSI;
        private IEFileSystemItem _targetParentFSI;

        private bool _overwriteWithoutPrompt;

        public IEActionCopyInternal(IEFileSystemItem srcFSI, IEFileSystemItem targetParentFSI, bool overwriteWithoutPrompt = false) 
            : base(IEActionType.CopyFileInternal, "copiedtoken.png" )
        {
            _srcFSI = srcFSI;
            _targetParentFSI = targetParentFSI;
            // Marks this as a subaction row, which is indented, gray and has no type string.
            b_isSubaction = true;
            _overwriteWithoutPrompt = overwriteWithoutPrompt;
        }

        public bool Start()
        {
            bool success = true;
            b_isExecuting = true;

            // status bar
            IEBusyStatusManager.AddBusyStatusMessage(BusyStatusMessage);
            
            _dateExecuted = DateTime.Now;
            // Create a new FSI and add it to the target parent FSI's children
            // Copy the contents of srcFSI to the new FSI
            bool wasConfirmed;
            _targetParentFSI.CopyNodeIntoChildren(_srcFSI, IETransferActionType.Copy, _overwriteWithoutPrompt, out wasConfirmed, false);
            // When Parent is set it must be an IEActionCopy, since any other type fails the cast.
            if (this.Parent != null)
            { ((IEActionCopy)(this.Parent)).OverwriteWithoutPrompt = wasConfirmed; }          

            IEBusyStatusManager.RemoveBusyStatusMessage(BusyStatusMessage); 
            b_isExecuting = false;
            b_didFinishSuccessfully = success;

            return success;
        }

        // UI Display strings
        public override string BusyStatusMessage
        {
            get
            {
                return String.Format("Copying {0} to {1}...", _srcFSI.DisplayName, _targetParentFSI.DisplayName);
            }
        }

        public override IEFileSystemItem SourceFSI
        {
            get { return _srcFSI; }
        }

        public override IEFileSystemItem TargetParentFSI
        {
            get { return _targetParentFSI; }
        }

        public override void Cancel()
        {
            // Cancels by asking the target folder to stop its current operation, not through a
            // flag.
            _targetParentFSI.CancelOperation();
        }

        public override string DisplayPathTextBlock
        {
            get
            {
                // Depends on b_isExecuting, which Start sets itself.
                if (this.b_isExecuting)
                {
                    return string.Format("Copying {0} to {1}...", _srcFSI.DisplayName, _targetParentFSI.DisplayName);
                }
                else
                { 
                    return string.Format("Copied {0} to {1}...", _srcFSI.DisplayName, _targetParentFSI.DisplayName);
                }   
            }
        }
    }
}
