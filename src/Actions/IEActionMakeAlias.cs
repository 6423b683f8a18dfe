/*
 * Holds a target folder and the item an alias would point to, and exposes them through
 * TargetParentFSI and SourceFSI for the transfer list.
 */
using System;

namespace iExplorer.Actions
{
    internal class IEActionMakeAlias : IEAction
    {
        public readonly IEFileSystemItem _targetParentFSI;
        public readonly IEFileSystemItem _aliasTargetFSI;

        public IEActionMakeAlias(IEFileSystemItem targetParentFSI, IEFileSystemItem aliasTarget) 
            : base(IEActionType.MakeAlias, null)
        {
            _targetParentFSI = targetParentFSI;
            _aliasTargetFSI = aliasTarget;
        }

        public override void StartAction()
        {
            // Running it from the queue throws; RunQueue logs the exception, marks this action
            // finished and goes on with the queue.
            throw new NotSupportedException("Creating aliases is not supported.");
        }

        public override string BusyStatusMessage
        {
            get
            {
                // RunQueue reads this before StartAction throws and again after, so the busy
                // message is shown and then removed.
                return String.Format("Creating alias to {0}...", _aliasTargetFSI.DisplayName);
            }
        }

        public override IEFileSystemItem TargetParentFSI
        {
            get { return _targetParentFSI; }
        }

        public override IEFileSystemItem SourceFSI
        {
            get { return _aliasTargetFSI; }
        }
    }
}
