// Stand-in for Delay's VirtualFileDataObject: instead of virtual files, the dragged items are
// written to a new temporary folder and dragged as plain files. Only the members iBrowse calls.
// WPF's DataObject is sealed, so this class holds one and drags it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace Delay
{
    public class VirtualFileDataObject
    {
        private readonly DataObject _data = new DataObject();
        private readonly Action<VirtualFileDataObject> _startAction;
        private readonly Action<VirtualFileDataObject> _endAction;

        public VirtualFileDataObject(Action<VirtualFileDataObject> startAction, Action<VirtualFileDataObject> endAction)
        {
            _startAction = startAction;
            _endAction = endAction;
        }

        /// <summary>
        /// One dragged file or folder. Name is a path relative to the drop target, with '\'
        /// between its parts; a file's contents are written by StreamContents.
        /// </summary>
        public class FileDescriptor
        {
            public string Name { get; set; }
            public bool IsDirectory { get; set; }
            public Action<Stream> StreamContents { get; set; }
        }

        /// <summary>
        /// The effect of the last DoDragDrop; None until then.
        /// </summary>
        public DragDropEffects PerformedDropEffect { get; private set; }

        /// <summary>
        /// Writes the descriptors, in order, under a new temporary folder and offers its top-level
        /// entries as FileDrop. Each file is written under a part name and moved into place when
        /// complete. Names that are empty or climb out with ".." are skipped.
        /// </summary>
        public void SetData(IEnumerable<FileDescriptor> fileDescriptors)
        {
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(root);
            List<string> topLevel = new List<string>();

            foreach (FileDescriptor fd in fileDescriptors)
            {
                string[] parts = (fd.Name ?? "").Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(p => p != ".").ToArray();
                if (parts.Length == 0 || parts.Contains(".."))
                {
                    continue;
                }
                string path = Path.Combine(root, Path.Combine(parts));
                string top = Path.Combine(root, parts[0]);
                if (!topLevel.Contains(top))
                {
                    topLevel.Add(top);
                }

                if (fd.IsDirectory)
                {
                    Directory.CreateDirectory(path);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    string partPath = path + ".part";
                    using (FileStream stream = new FileStream(partPath, FileMode.Create, FileAccess.Write))
                    {
                        if (fd.StreamContents != null)
                        {
                            fd.StreamContents(stream);
                        }
                    }
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                    File.Move(partPath, path);
                }
            }

            _data.SetData(DataFormats.FileDrop, topLevel.ToArray());
        }

        public void SetData(short dataFormat, IEnumerable<byte> data)
        {
            _data.SetData(DataFormats.GetDataFormat(dataFormat).Name, new MemoryStream(data.ToArray()));
        }

        /// <summary>
        /// The temporary files stand in for virtual files, which a drop target can only copy, so
        /// only Copy is offered: a move on the same drive would skip the drop watcher's marker.
        /// </summary>
        public static DragDropEffects DoDragDrop(DependencyObject dragSource, VirtualFileDataObject data, DragDropEffects allowedEffects)
        {
            if (data._startAction != null)
            {
                data._startAction(data);
            }
            DragDropEffects effect = DragDrop.DoDragDrop(dragSource, data._data, allowedEffects & DragDropEffects.Copy);
            data.PerformedDropEffect = effect;
            if (data._endAction != null)
            {
                data._endAction(data);
            }
            return effect;
        }
    }
}
