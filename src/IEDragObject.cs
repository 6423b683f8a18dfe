/*
 * Starts a shell drag of tree items as virtual files. BeginFSIDrag turns each item into file
 * descriptors whose contents are produced on demand by the item's WriteStream. It attaches a
 * comma-separated list of the items' hash codes under a custom clipboard format and runs the drag.
 * ConvertFSIHashArrayDataToList reverses that list so an in-app drop target can map the data back
 * to the items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using iExplorer.Utilities;

using Odyssey;

namespace iExplorer
{
    internal class IEDragObject
    {
        public const string CFSTR_FSI_HASH_ARRAY = "FSI HASH ARRAY";
        public static readonly string FSIDragType = "selmelin.iExplorer.FSIDrag";

        /// <summary>
        /// A count of -1 means unknown, and the items are then counted by enumerating fsiList;
        /// callers that know the count can pass it to skip that pass.
        /// </summary>
        public static DragDropEffects BeginFSIDrag(DependencyObject dragSource, IEnumerable<IEFileSystemItem> fsiList, int count = -1)
        {
            if (count == -1)
            {
                count = 0;
                foreach (IEFileSystemItem fsi in fsiList)
                {
                    count++;
                }
            }

            List<Delay.VirtualFileDataObject.FileDescriptor> fileDescriptorsList = new List<Delay.VirtualFileDataObject.FileDescriptor>();

            List<IEFileSystemItem> filteredFSIList = new List<IEFileSystemItem>();
            IEFileSystemItem parentFSI = IEFileSystemItem.CommonGrandparentOf(new List<IEFileSystemItem>(fsiList));
            // Paths are written relative to parentFSI. The common ancestor moves up a level when
            // it is a file, and also when a single folder is dragged, so the path is taken from
            // one level above.
            if (!parentFSI.IsDirectory)
            {
                parentFSI = parentFSI.ParentNode;
            }
            else if (count == 1)
            {
                parentFSI = parentFSI.ParentNode;
            }
            foreach (IEFileSystemItem fsi in fsiList)
            {
                filteredFSIList.Add(fsi);
            }
            MPUtilities.RemoveDuplicates<IEFileSystemItem>(filteredFSIList);
            foreach (IEFileSystemItem childFSI in filteredFSIList)
            {
                string parentChildPath = parentFSI.WindowsStylePathToChild(childFSI);
                // A file yields one descriptor. A folder yields a directory entry plus a
                // placeholder file inside it, named by IEFileSystemDropWatcher.FSW_DRAG_NAME,
                // whose contents also come from the folder's WriteStream. Every item adds at least
                // one descriptor, so the empty check below fires only for an empty list.
                if (!childFSI.IsDirectory)
                {
                    Delay.VirtualFileDataObject.FileDescriptor fd = new Delay.VirtualFileDataObject.FileDescriptor
                    {
                        Name = parentChildPath,
                        StreamContents = childFSI.WriteStream
                    };
                    fileDescriptorsList.Add(fd);
                }
                else
                {
                    Delay.VirtualFileDataObject.FileDescriptor directoryFD = new Delay.VirtualFileDataObject.FileDescriptor
                    {
                        Name = parentChildPath,
                        IsDirectory = true
                    };
                    fileDescriptorsList.Add(directoryFD);

                    Delay.VirtualFileDataObject.FileDescriptor placeholderFD = new Delay.VirtualFileDataObject.FileDescriptor
                    {
                        Name = System.IO.Path.Combine(parentChildPath, IEFileSystemDropWatcher.FSW_DRAG_NAME),
                        StreamContents = childFSI.WriteStream
                    };
                    fileDescriptorsList.Add(placeholderFD);
                }
            }

            if (fileDescriptorsList.Count == 0)
            {
                MPCrashReporter.LogViewer.LogEvent(LogViewerEventTypes.NORMAL, "No copy events created for the FSI");
                return DragDropEffects.None;
            }

            // The completion callback only logs, and only for a Copy or Move drop.
            Delay.VirtualFileDataObject vfDataObject = new Delay.VirtualFileDataObject(null, delegate(Delay.VirtualFileDataObject vfdo)
            {
                if (vfdo.PerformedDropEffect == DragDropEffects.Copy || vfdo.PerformedDropEffect == DragDropEffects.Move)
                {
                    MPCrashReporter.LogViewer.LogEvent(LogViewerEventTypes.NORMAL, "Finished drag operation");
                }
            });


            vfDataObject.SetData(fileDescriptorsList);

            // supply an array of the FSIs hash codes that were passed into this function as a list
            List<string> fsiHashesStringList = new List<string>();
            // Hashes are taken from the unfiltered fsiList; for example, items with hash codes 123
            // and -45 give "123,-45".
            foreach (IEFileSystemItem fsi in fsiList)
            {
                fsiHashesStringList.Add(fsi.GetHashCode().ToString());
            }
            string allHashes = String.Join(",", fsiHashesStringList);
            // The bytes are written with the system default encoding and read back as UTF-8 in
            // ConvertFSIHashArrayDataToList; both give the same bytes for the ASCII digits, commas
            // and minus signs used here.
            vfDataObject.SetData((short)DataFormats.GetDataFormat(CFSTR_FSI_HASH_ARRAY).Id, System.Text.Encoding.Default.GetBytes(allHashes));

            return Delay.VirtualFileDataObject.DoDragDrop(dragSource, vfDataObject, DragDropEffects.All);
        }

        public static List<IEFileSystemItem> ConvertFSIHashArrayDataToList(MemoryStream hashedFSIMemStream)
        {
            // Splits the bytes written by BeginFSIDrag back into hash strings; for example,
            // "123,-45" gives "123" and "-45".
            string[] hashStrings = System.Text.Encoding.UTF8.GetString(hashedFSIMemStream.ToArray()).Split(',');
            return IEFileSystemItem.GetFSIWithHashStrings(hashStrings);
        }

        private IEFileSystemItem _fsi;

        public IEDragObject()
        {
        }

        public IEDragObject(IEFileSystemItem fsi)
        {
            this._fsi = fsi;
        }
    }
}
