/*
 * Moves each source item into the target folder, asking for confirmation per item on the runner
 * task that calls StartAction. The destination path is the target's FullPath joined with the
 * item's display name. Device targets use the device path joiner and others use
 * System.IO.Path.Combine. The item's MoveWithNewFullPath does the move.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace iExplorer.Actions
{
    internal class IEActionMove : IEAction
    {
        public readonly List<IEFileSystemItem> _sourceFSIs;
        public readonly IEFileSystemItem _targetParentFSI;

        public IEActionMove(List<IEFileSystemItem> srcArray, IEFileSystemItem targetParentFSI) 
            : base(IEActionType.Move, "movedtoken.png")
        {
            _sourceFSIs = srcArray;
            _targetParentFSI = targetParentFSI;
        }

        public IEActionMove(IEFileSystemItem srcFSI, IEFileSystemItem targetParentFSI) 
            : base(IEActionType.Move, "movedtoken.png")
        {
            _sourceFSIs = new List<IEFileSystemItem>();
            _sourceFSIs.Add(srcFSI);
            _targetParentFSI = targetParentFSI;
        }

        public override void StartAction()
        {
            foreach (IEFileSystemItem fsItem in _sourceFSIs)
            {
                MessageBoxResult mbr = MessageBoxResult.None;
                mbr = MessageBox.Show(String.Format("Are you sure you want to move '{0}' into '{1}'?  ", fsItem.FullPath, _targetParentFSI.DisplayName),
                          String.Format("Confirm Moving '{0}'", fsItem.DisplayName), MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);
                // Cancel skips only this item, and the loop goes on to ask about the next.
                if (mbr == MessageBoxResult.OK)
                {
                    // Prepare destination path
                    string pathDestinationFSI = null;
                    // The target's type decides which joiner is used, whatever the item's own
                    // type.
                    if (_targetParentFSI.FSIType == FSItemType.DevicePath)
                    {
                        pathDestinationFSI = IDeviceLibrary.IDPathInfo.UnixPathCombine(_targetParentFSI.FullPath, fsItem.DisplayName);
                    }
                    else
                    {
                        // For example, C:\Docs and a.txt give C:\Docs\a.txt.
                        pathDestinationFSI = System.IO.Path.Combine(_targetParentFSI.FullPath, fsItem.DisplayName);
                    }

                    fsItem.MoveWithNewFullPath(pathDestinationFSI);
                }
            }
        }


        // UI Display strings
        public override string BusyStatusMessage
        {
            get
            {
                return String.Format("Moving file(s) to {0}...", _targetParentFSI.DisplayName);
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
    }
}
