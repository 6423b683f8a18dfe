/*
 * Carries the items whose thumbnails are wanted. StartAction does nothing, so a queued request
 * only passes through RunQueue, which shows its busy message and marks it finished.
 */
using System.Collections.Generic;

namespace iExplorer.Actions
{
    internal class IEActionThumbnailRequest : IEAction
    { 
        public readonly List<IEFileSystemItem> _sourceList;

        public IEActionThumbnailRequest(IEFileSystemItem fsiSource)
            : base(IEActionType.ThumbnailRequest, null)
        {
            _sourceList = new List<IEFileSystemItem>();
            _sourceList.Add(fsiSource);
        }

        public IEActionThumbnailRequest(List<IEFileSystemItem> fsis)
            : base(IEActionType.ThumbnailRequest, null)
        {
            // Keeps a reference to the caller's list rather than a copy.
            _sourceList = fsis;
        }

        public override void StartAction()
        {
        }


        // UI Display strings
        public override string BusyStatusMessage
        {
            get
            {
                return "Loading thumbnail(s)...";
            }
        }
    }
}
