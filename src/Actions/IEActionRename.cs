/*
 * Renames one item after a confirmation dialog shown from the runner task. Device items are
 * renamed through the device, with a path built from the parent part of FullPath and the new name.
 * Local items are renamed with System.IO.Directory.Move. Both branches then set the display name
 * through SetDisplayNameWithoutIEAction and refresh the item, its children and its parent. Nothing
 * happens when CanBeRenamed is false or the new name is empty.
 */
using iExplorer.Utilities;
using System;
using System.Collections.Generic;
using System.Windows;

namespace iExplorer.Actions
{
    internal class IEActionRename : IEAction
    {
        private readonly string _newName;

        private readonly IEFileSystemItem _srcFSI;
        /// <summary>
        /// Captured at construction so the finished text still shows the old name after DisplayName
        /// has changed.
        /// </summary>
        private readonly string _oldName;

        /// <summary>
        /// Cached on first read so the text RunQueue removes after the run matches the text it
        /// added before, even though DisplayName changes in between.
        /// </summary>
        private string _busyStatusMsg;

        public IEActionRename(string newName, IEFileSystemItem targetFSI) 
            : base(IEActionType.Rename, "renamedtoken.png")
        {
            _newName = newName;
            _srcFSI = targetFSI;
            _oldName = targetFSI.DisplayName;
        }

        // UI specific impl
        public override void StartAction()
        {
            // An empty name, or an item with CanBeRenamed false, returns without showing a dialog.
            if (_srcFSI.CanBeRenamed && _newName.Length > 0)
            {
                MessageBoxResult mbr = MessageBoxResult.None;
                mbr = MessageBox.Show(String.Format("Are you sure you want to rename '{0}' to '{1}'?  ", _srcFSI.DisplayName, _newName),
                          String.Format("Confirm Rename to '{0}'", _newName), MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);
                if (mbr == MessageBoxResult.OK)
                {
                    if (_srcFSI.FSIType == FSItemType.DevicePath)
                    {
                        IEDevicePathFSI devFSI = _srcFSI as IEDevicePathFSI;
                        string oldName = _srcFSI.FullPath;
                        // Strips the last path segment before joining the new name, so
                        // /DCIM/100APPLE/a.jpg becomes /DCIM/100APPLE. A path with no '/' makes
                        // Remove throw.
                        string newName = MPUtilities.CombineDevicePath(oldName.Remove(oldName.LastIndexOf('/')), _newName);

                        devFSI.Device.Rename(oldName, newName, devFSI.Service);

                        _srcFSI.SetDisplayNameWithoutIEAction = _newName;
                        _srcFSI.RefreshChildren();
                        _srcFSI.ParentNode.RefreshChildren();
                        _srcFSI.RefreshUI();
                    }
                    else if (_srcFSI.FSIType == FSItemType.LocalPath)
                    {
                        // Get the directory name
                        string fullName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_srcFSI.FullPath.Replace("/", "\\")), _newName);
                        // fullName is the parent folder of FullPath, with '/' turned into '\',
                        // joined with the new name. For example, C:/Docs/a.txt renamed to b.txt
                        // moves to C:\Docs\b.txt.
                        System.IO.Directory.Move(_srcFSI.FullPath, fullName);
                        _srcFSI.SetDisplayNameWithoutIEAction = _newName;
                        _srcFSI.RefreshChildren();
                        _srcFSI.ParentNode.RefreshChildren();
                        _srcFSI.RefreshUI();
                    }
                    else
                    {
                       // Any other type throws on the runner task, where RunQueue logs it and goes
                       // on to the next action.
                       throw new Exception("Are you sure you can rename this type of file: " + _srcFSI.FSIType.ToString());
                    }
                }
                else
                {
                    // Cancelled, so nothing is renamed and only the item's UI is refreshed.
                    _srcFSI.RefreshUI();
                }
            }


        }

        public override string BusyStatusMessage
        {
            get
            {
                if (_busyStatusMsg == null)
                {
                    _busyStatusMsg = String.Format("Renaming {0} to {1}", _srcFSI.DisplayName, _newName);
                }
                return _busyStatusMsg;
            }
        }

        public override IEFileSystemItem SourceFSI
        {
            get { return _srcFSI; }
        }

        public override string DisplayPathTextBlock
        {
            get
            {
                if (!this.b_isFinished)
                {
                    return string.Format("Renaming '{0}' to '{1}'", _srcFSI.DisplayName, _newName);
                }
                else
                {
                    // Uses the captured old name, since _srcFSI.DisplayName already holds the new
                    // one by now.
                    return string.Format("Renamed '{0}' to '{1}'", _oldName, _newName);
                }
            }
        }
    }
}
