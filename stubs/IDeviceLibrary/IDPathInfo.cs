// Stand-in for Apple's iOS device services (IDeviceLibrary): what one device path is (kind, size,
// date, children), read from the device's folder when the object is made, plus POSIX path helpers.
using System;
using System.Collections.Generic;
using System.IO;

namespace IDeviceLibrary
{
    public class IDPathInfo
    {
        private static readonly char[] Separators = new char[] { '/', '\\' };

        private readonly object _childrenLock = new object();
        private List<IDPathInfo> _children;

        /// <summary>
        /// The stand-in ignores the flag. A missing path, a missing service folder or a
        /// disconnected device give Exists false, never a throw.
        /// </summary>
        public IDPathInfo(IDIDevice device, string fullPath, string service, bool ignored)
        {
            Device = device;
            FullPath = fullPath;
            Service = service;
            string local = device == null ? null : device.LocalPath(fullPath, service);
            if (local == null)
            {
                return;
            }
            try
            {
                DirectoryInfo dir = new DirectoryInfo(local);
                FileInfo file = new FileInfo(local);
                if (dir.Exists)
                {
                    Exists = true;
                    IsDirectory = true;
                    DateModified = dir.LastWriteTime;
                }
                else if (file.Exists)
                {
                    Exists = true;
                    FileLength = (ulong)file.Length;
                    DateModified = file.LastWriteTime;
                }
            }
            catch (Exception e) when (IDIDevice.IsFileError(e))
            {
                Exists = false;
                IsDirectory = false;
                FileLength = 0;
                DateModified = null;
            }
        }

        public IDIDevice Device { get; private set; }

        public string Service { get; private set; }

        public string FullPath { get; private set; }

        public bool Exists { get; private set; }

        public bool IsDirectory { get; private set; }

        /// <summary>
        /// 0 for folders.
        /// </summary>
        public ulong FileLength { get; private set; }

        public DateTime? DateModified { get; private set; }

        /// <summary>
        /// The last component; "/" for the service root.
        /// </summary>
        public string Filename
        {
            get
            {
                string trimmed = (FullPath ?? "").TrimEnd(Separators);
                string name = trimmed.Substring(trimmed.LastIndexOfAny(Separators) + 1);
                return name.Length == 0 ? "/" : name;
            }
        }

        /// <summary>
        /// Read once, on first use, sorted by name; empty (never null) for files, missing folders
        /// and after Disconnect. Each call returns a new list.
        /// </summary>
        public List<IDPathInfo> Children
        {
            get
            {
                lock (_childrenLock)
                {
                    if (_children == null)
                    {
                        _children = new List<IDPathInfo>();
                        string local = IsDirectory ? Device.LocalPath(FullPath, Service) : null;
                        if (local != null)
                        {
                            try
                            {
                                string[] entries = Directory.GetFileSystemEntries(local);
                                Array.Sort(entries, StringComparer.OrdinalIgnoreCase);
                                foreach (string entry in entries)
                                {
                                    IDPathInfo child = new IDPathInfo(Device, UnixPathCombine(FullPath, Path.GetFileName(entry)), Service, false);
                                    if (child.Exists)
                                    {
                                        _children.Add(child);
                                    }
                                }
                            }
                            catch (Exception e) when (IDIDevice.IsFileError(e))
                            {
                                _children.Clear();
                            }
                        }
                    }
                    return new List<IDPathInfo>(_children);
                }
            }
        }

        public override bool Equals(object obj)
        {
            IDPathInfo other = obj as IDPathInfo;
            return other != null
                && other.Device == Device
                && other.Service == Service
                && other.FullPath == FullPath
                && other.Exists == Exists
                && other.IsDirectory == IsDirectory
                && other.FileLength == FileLength
                && other.DateModified == DateModified;
        }

        public override int GetHashCode()
        {
            int hash = (FullPath ?? "").GetHashCode();
            hash = hash * 31 + (Service ?? "").GetHashCode();
            hash = hash * 31 + FileLength.GetHashCode();
            hash = hash * 31 + (DateModified.HasValue ? DateModified.Value.GetHashCode() : 0);
            return hash * 2 + (IsDirectory ? 1 : 0);
        }

        /// <summary>
        /// ".jpg" for "/DCIM/a.b.jpg"; null for "/DCIM/a", ".hidden", "a." and null. Both '/' and
        /// '\' separate components.
        /// </summary>
        public static string UnixGetPathExtension(string path)
        {
            if (path == null)
            {
                return null;
            }
            string name = path.Substring(path.LastIndexOfAny(Separators) + 1);
            int dot = name.LastIndexOf('.');
            if (dot <= 0 || dot == name.Length - 1)
            {
                return null;
            }
            return name.Substring(dot);
        }

        /// <summary>
        /// "/DCIM/a.jpg" and 2 give "/DCIM/a (2).jpg"; "/DCIM/a" and 2 give "/DCIM/a (2)".
        /// </summary>
        public static string UnixIncrementPathString(string path, int increment)
        {
            if (path == null)
            {
                return null;
            }
            string trimmed = path.TrimEnd(Separators);
            int slash = trimmed.LastIndexOfAny(Separators);
            string folder = trimmed.Substring(0, slash + 1);
            string name = trimmed.Substring(slash + 1);
            string extension = UnixGetPathExtension(name) ?? "";
            string stem = name.Substring(0, name.Length - extension.Length);
            return folder + stem + " (" + increment + ")" + extension;
        }

        /// <summary>
        /// Joined with a single '/': "/" and "a" give "/a", "/DCIM/" and "/a" give "/DCIM/a".
        /// </summary>
        public static string UnixPathCombine(string directory, string name)
        {
            if (string.IsNullOrEmpty(directory))
            {
                return name;
            }
            if (string.IsNullOrEmpty(name))
            {
                return directory;
            }
            return directory.TrimEnd('/') + "/" + name.TrimStart('/');
        }
    }
}
