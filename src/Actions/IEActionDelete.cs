/*
 * Removes items from their parent nodes. A single item is removed directly. A list turns each item
 * into an IEActionDeleteInternal subaction, run inline one after another, so the transfer list
 * shows a row per item. In both cases removal goes through the parent's RemoveChildNode, so every
 * item needs a ParentNode.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace iExplorer.Actions
{
    internal class IEActionDelete : IEAction
    {
        private readonly List<IEFileSystemItem> _sourceFSIs;
        private readonly IEFileSystemItem _sourceFSI;

        public IEActionDelete(List<IEFileSystemItem> srcArray) 
            : base(IEActionType.Delete, "removedtoken.png")
        {
            _sourceFSIs = srcArray;
        }

        public IEActionDelete(IEFileSystemItem srcFSI) 
            : base(IEActionType.Delete, "removedtoken.png")
        {
            // Only one of the two fields is set, depending on the constructor, and Start picks its
            // path by whichever is non-null.
            _sourceFSI = srcFSI; 
        }

        public override void StartAction()
        {
            this.Start();
        }

        private bool deleteFSI(IEFileSystemItem fsi)
        {
            bool success = true;
            // Remove the FSI from its parent's children
            fsi.ParentNode.RemoveChildNode(fsi);

            return success;
        }



        public bool Start()
        {
            bool success = true;
            
            // Only dealing with one FSI
            if(_sourceFSI != null)
            {
                // A single item gets no subaction, so numberOfProgressItems stays 0.
                success = deleteFSI(_sourceFSI);
            }           

            // Several FSIs
            else if(_sourceFSIs != null && _sourceFSIs.Count > 0)
            {
                IEFileSystemItem parentFSI = _sourceFSIs[0].ParentNode;
                foreach (IEFileSystemItem fsItem in _sourceFSIs)
                {
                    IEActionDeleteInternal actDeleteInternal = new IEActionDeleteInternal(fsItem);
                    this.SubActions.Add(actDeleteInternal);
                    // success takes the value returned by each subaction in turn.
                    success = actDeleteInternal.StartActionInternal();
                }
            }

            // With neither field set, or an empty list, success stays true.
            b_didFinishSuccessfully = success;
            return success;
        }

        public override string BusyStatusMessage
        {
            get
            {
                return "Deleting...";
            }
        }

        public override string DisplayPathTextBlock
        {
            get
            {
                // " with Errors" is appended once the action has finished with
                // b_didFinishSuccessfully false.
                string errTag = this.b_didFinishSuccessfully || !this.b_isFinished ? "" : " with Errors";
                // For example, a finished list delete reads "Deleted files", or "Deleted files
                // with Errors" when b_didFinishSuccessfully is false.
                if (!this.b_isFinished)
                {
                    if (_sourceFSI != null)
                    {
                        return String.Format("Deleting '{0}'{1}", _sourceFSI.DisplayName, errTag);
                    }
                    else
                    {
                        return String.Format("Deleting file(s){0}", errTag);
                    }
                }
                else
                {
                    if (_sourceFSI != null)
                    {
                        return String.Format("Deleted '{0}'{1}", _sourceFSI.DisplayName, errTag);
                    }
                    else
                    {
                        return String.Format("Deleted files{0}", errTag);
                    }
                }
            }
        }
    }
}
