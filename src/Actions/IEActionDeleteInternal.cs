/*
 * Deletes a single item as a row under IEActionDelete, which calls StartActionInternal directly
 * rather than queueing it. StartActionInternal brackets the removal with the executing and
 * finished flags, so DisplayPathTextBlock switches from "Deleting 'name'..." to "Deleted 'name'".
 */
using System;
using System.Linq;

namespace iExplorer.Actions
{
    internal class IEActionDeleteInternal : IEAction
    {
        private readonly IEFileSystemItem _sourceFSI;

        public IEActionDeleteInternal(IEFileSystemItem srcFSI) 
            : base(IEActionType.DeleteInternal, null)
        {
            // With no image file name the row has no icon, and it is marked as a subaction.
            _sourceFSI = srcFSI;
            b_isSubaction = true;
        }

        private bool deleteFSI(IEFileSystemItem fsi)
        {
            bool success = true;
            // Remove the FSI from its parent's children
            // There should always be a ParentNode
            fsi.ParentNode.RemoveChildNode(fsi);

            return success;
        }


        public bool StartActionInternal()
        {
            this.b_isExecuting = true;
            this.b_isFinished = false;

            bool success = deleteFSI(_sourceFSI);
            this.b_isFinished = true;
            this.b_isExecuting = false;
            b_didFinishSuccessfully = success;


            return success;
        }

        public override string DisplayPathTextBlock
        {
            get
            {
                if (!this.b_isFinished)
                {
                    return String.Format("Deleting '{0}'...", _sourceFSI.DisplayName);
                }
                else
                {
                    return String.Format("Deleted '{0}'", _sourceFSI.DisplayName);
                }
            }
        }
    }
}
