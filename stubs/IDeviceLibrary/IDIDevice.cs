// Stand-in for Apple's iOS device services (IDeviceLibrary): one device, kept in a folder of this
// computer. Media/ is service "com.apple.afc", Root/ is "com.apple.afc2", Apps/<bundle id>/ is the
// app's container (the service is the bundle id), and lockdown.txt holds Key=Value lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace IDeviceLibrary
{
    /// <summary>
    /// Device paths are POSIX and absolute within the service folder; none may leave it. Every
    /// call may come from any thread and fails softly (false, 0, null or empty) after Disconnect.
    /// The lock guards only the fields; no file work or callback runs under it.
    /// </summary>
    public class IDIDevice
    {
        private const int ChunkSize = 64 * 1024;
        private const string DefaultProductVersion = "9.0";

        private static readonly bool IgnoreCase = Path.DirectorySeparatorChar == '\\';
        private static readonly StringComparison PathComparison = IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        private readonly IDIDeviceDelegate _owner;
        private readonly object _lock = new object();
        private string _folder;
        private bool _connected;
        private Dictionary<string, string> _lockdown = new Dictionary<string, string>();
        private string _deviceID;
        private volatile bool _cancelRequested;

        public IDIDevice(IDIDeviceDelegate owner)
        {
            _owner = owner;
        }

        #region Connection

        /// <summary>
        /// Binds to the args' folder and reads its lockdown.txt; false when the folder is missing.
        /// The stand-in ignores the flag.
        /// </summary>
        public bool ConnectToPhone(ConnectEventArgs args, bool ignored)
        {
            string folder = args == null ? null : NormalizeFolder(args.DeviceFolder);
            if (folder == null || !Directory.Exists(folder))
            {
                return false;
            }
            Dictionary<string, string> lockdown = ReadLockdown(Path.Combine(folder, "lockdown.txt"));
            string deviceID = Sha1Hex(folder);
            lock (_lock)
            {
                _folder = folder;
                _lockdown = lockdown;
                _deviceID = deviceID;
                _connected = true;
            }
            return true;
        }

        public bool eventArgsContainDeviceHandle(ConnectEventArgs args)
        {
            string folder = args == null ? null : NormalizeFolder(args.DeviceFolder);
            lock (_lock)
            {
                return folder != null && string.Equals(folder, _folder, PathComparison);
            }
        }

        /// <summary>
        /// Also stops a copy in progress.
        /// </summary>
        public void Disconnect()
        {
            lock (_lock)
            {
                _connected = false;
            }
            _cancelRequested = true;
        }

        internal bool IsConnected
        {
            get
            {
                lock (_lock)
                {
                    return _connected;
                }
            }
        }

        #endregion

        #region Device values

        /// <summary>
        /// The lockdown DeviceName, else the folder's name.
        /// </summary>
        public string deviceName
        {
            get
            {
                lock (_lock)
                {
                    string name;
                    if (_lockdown.TryGetValue("DeviceName", out name) && name.Length > 0)
                    {
                        return name;
                    }
                    return _folder == null ? null : Path.GetFileName(_folder);
                }
            }
        }

        /// <summary>
        /// 40 lower-case hex characters: the SHA-1 of the UTF-8 bytes of the folder's full path
        /// (no trailing separator), so a backup folder can be named to match it.
        /// </summary>
        public string deviceID
        {
            get
            {
                lock (_lock)
                {
                    return _deviceID;
                }
            }
        }

        public string ProductVersion
        {
            get
            {
                lock (_lock)
                {
                    string version;
                    if (_lockdown.TryGetValue("ProductVersion", out version) && version.Length > 0)
                    {
                        return version;
                    }
                    return DefaultProductVersion;
                }
            }
        }

        /// <summary>
        /// A blank placeholder picture, a Resource of this assembly.
        /// </summary>
        public Uri DeviceImageUri
        {
            get
            {
                return new Uri("/IDeviceLibrary;component/Images/device.png", UriKind.Relative);
            }
        }

        /// <summary>
        /// The lockdown.txt value, or null (also after Disconnect).
        /// </summary>
        public string CopyDeviceValue(string key)
        {
            lock (_lock)
            {
                string value;
                if (!_connected || key == null || !_lockdown.TryGetValue(key, out value))
                {
                    return null;
                }
                return value;
            }
        }

        #endregion

        #region Apps

        /// <summary>
        /// Bundle id to app, one for each folder in Apps/; empty when there is none.
        /// </summary>
        public Dictionary<string, IDDeviceApplicationInfo> AppBundles()
        {
            Dictionary<string, IDDeviceApplicationInfo> bundles = new Dictionary<string, IDDeviceApplicationInfo>();
            string folder = ConnectedFolder();
            if (folder == null)
            {
                return bundles;
            }
            try
            {
                string apps = Path.Combine(folder, "Apps");
                if (Directory.Exists(apps))
                {
                    foreach (string container in Directory.GetDirectories(apps))
                    {
                        string bundleId = Path.GetFileName(container);
                        if (IsValidName(bundleId))
                        {
                            bundles[bundleId] = new IDDeviceApplicationInfo(bundleId, Directory.Exists(Path.Combine(container, "Documents")));
                        }
                    }
                }
            }
            catch (Exception e) when (IsFileError(e))
            {
                bundles.Clear();
            }
            return bundles;
        }

        /// <summary>
        /// The container's icon.png, or null when it has none.
        /// </summary>
        public string AppImageCachedPath(string bundleId)
        {
            string icon = LocalPath("/icon.png", bundleId);
            return icon != null && File.Exists(icon) ? icon : null;
        }

        #endregion

        #region Files

        public bool Exists(string path, string service)
        {
            string local = LocalPath(path, service);
            return local != null && (File.Exists(local) || Directory.Exists(local));
        }

        public bool CopyFromDeviceToComputer(string devicePath, string localPath, string service)
        {
            _cancelRequested = false;
            if (devicePath == null || string.IsNullOrEmpty(localPath))
            {
                return false;
            }
            return CopyFile(LocalPath(devicePath, service), localPath);
        }

        public bool CopyFromComputerToDevice(string localPath, string devicePath, string service)
        {
            _cancelRequested = false;
            if (string.IsNullOrEmpty(localPath) || devicePath == null)
            {
                return false;
            }
            return CopyFile(localPath, LocalPath(devicePath, service));
        }

        /// <summary>
        /// Makes a running copy fail and return false.
        /// </summary>
        public void CancelTransfer()
        {
            _cancelRequested = true;
        }

        /// <summary>
        /// True also when the folder exists already; missing parents are made too.
        /// </summary>
        public bool CreateDirectory(string path, string service)
        {
            string local = LocalPath(path, service);
            if (local == null || File.Exists(local))
            {
                return false;
            }
            try
            {
                Directory.CreateDirectory(local);
                return true;
            }
            catch (Exception e) when (IsFileError(e))
            {
                return false;
            }
        }

        /// <summary>
        /// The service root itself is never deleted. The stand-in ignores the flag.
        /// </summary>
        public bool DeleteDirectory(string path, bool recursive, string service, bool ignored)
        {
            string local = LocalPath(path, service);
            if (local == null || local == ServiceRoot(service) || !Directory.Exists(local))
            {
                return false;
            }
            try
            {
                Directory.Delete(local, recursive);
                return true;
            }
            catch (Exception e) when (IsFileError(e))
            {
                return false;
            }
        }

        /// <summary>
        /// The stand-in ignores the flag.
        /// </summary>
        public bool DeleteFile(string path, string service, bool ignored)
        {
            string local = LocalPath(path, service);
            if (local == null || !File.Exists(local))
            {
                return false;
            }
            try
            {
                File.Delete(local);
                return true;
            }
            catch (Exception e) when (IsFileError(e))
            {
                return false;
            }
        }

        /// <summary>
        /// Moves a file or folder within the service; both paths are taken from the service root
        /// (a leading '/' is optional). An existing file at the new path is replaced; an existing
        /// folder makes it fail.
        /// </summary>
        public bool Rename(string oldPath, string newPath, string service)
        {
            string root = ServiceRoot(service);
            string from = LocalPath(oldPath, service);
            string to = LocalPath(newPath, service);
            if (from == null || to == null || from == root || to == root)
            {
                return false;
            }
            if (from == to)
            {
                return File.Exists(from) || Directory.Exists(from);
            }
            bool caseOnly = IgnoreCase && string.Equals(from, to, StringComparison.OrdinalIgnoreCase);
            try
            {
                if (Directory.Exists(from))
                {
                    if (caseOnly)
                    {
                        // Directory.Move refuses a change of case alone on Windows.
                        string temporary = from + "." + Guid.NewGuid().ToString("N");
                        Directory.Move(from, temporary);
                        from = temporary;
                    }
                    Directory.Move(from, to);
                    return true;
                }
                if (File.Exists(from))
                {
                    if (!caseOnly && File.Exists(to))
                    {
                        File.Delete(to);
                    }
                    File.Move(from, to);
                    return true;
                }
                return false;
            }
            catch (Exception e) when (IsFileError(e))
            {
                return false;
            }
        }

        /// <summary>
        /// Reads up to length bytes (no more than the buffer holds) from offset; returns the count
        /// read, 0 on any failure. The stand-in ignores the flag.
        /// </summary>
        public int ReadBytesFromFile(string path, string service, long offset, int length, byte[] buffer, bool ignored)
        {
            string local = LocalPath(path, service);
            if (local == null || buffer == null || offset < 0 || !File.Exists(local))
            {
                return 0;
            }
            int count = Math.Min(length, buffer.Length);
            try
            {
                using (FileStream stream = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    stream.Seek(offset, SeekOrigin.Begin);
                    int total = 0;
                    int read;
                    while (total < count && (read = stream.Read(buffer, total, count - total)) > 0)
                    {
                        total += read;
                    }
                    return total;
                }
            }
            catch (Exception e) when (IsFileError(e))
            {
                return 0;
            }
        }

        /// <summary>
        /// With 0 bytes at offset 0 it makes the file empty (creating it); otherwise it writes
        /// length bytes (no more than the buffer holds) at offset, creating the file when missing,
        /// and returns the count written, 0 on any failure. The stand-in ignores the flag.
        /// </summary>
        public int WriteBytesToFile(string path, string service, long offset, int length, byte[] buffer, bool ignored)
        {
            string local = LocalPath(path, service);
            if (local == null || offset < 0 || Directory.Exists(local))
            {
                return 0;
            }
            int count = buffer == null ? 0 : Math.Max(0, Math.Min(length, buffer.Length));
            FileMode mode = (count == 0 && offset == 0) ? FileMode.Create : FileMode.OpenOrCreate;
            try
            {
                using (FileStream stream = new FileStream(local, mode, FileAccess.Write, FileShare.Read))
                {
                    if (count > 0)
                    {
                        stream.Seek(offset, SeekOrigin.Begin);
                        stream.Write(buffer, 0, count);
                    }
                }
                return count;
            }
            catch (Exception e) when (IsFileError(e))
            {
                return 0;
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// The local folder of a service, or null when the device is disconnected, the service is
        /// unknown or its folder is missing.
        /// </summary>
        internal string ServiceRoot(string service)
        {
            string folder = ConnectedFolder();
            if (folder == null || service == null)
            {
                return null;
            }
            string root;
            if (service == "com.apple.afc")
            {
                root = Path.Combine(folder, "Media");
            }
            else if (service == "com.apple.afc2")
            {
                root = Path.Combine(folder, "Root");
            }
            else if (IsValidName(service))
            {
                root = Path.Combine(folder, "Apps", service);
            }
            else
            {
                return null;
            }
            return Directory.Exists(root) ? root : null;
        }

        /// <summary>
        /// The local path of a device path, or null when it can't be had or would leave the
        /// service folder. "/" (or "") gives the service folder itself.
        /// </summary>
        internal string LocalPath(string path, string service)
        {
            string root = ServiceRoot(service);
            if (root == null || path == null)
            {
                return null;
            }
            string local = root;
            foreach (string part in path.Split('/', '\\'))
            {
                if (part.Length == 0 || part == ".")
                {
                    continue;
                }
                if (!IsValidName(part))
                {
                    return null;
                }
                local = Path.Combine(local, part);
            }
            try
            {
                string full = Path.GetFullPath(local);
                if (full != root && !full.StartsWith(root + Path.DirectorySeparatorChar, PathComparison))
                {
                    return null;
                }
            }
            catch (Exception e) when (IsFileError(e))
            {
                return null;
            }
            return local;
        }

        private string ConnectedFolder()
        {
            lock (_lock)
            {
                return _connected ? _folder : null;
            }
        }

        /// <summary>
        /// One plain path component: not "." or "..", no separator, drive colon or other
        /// character that can't be in a file name.
        /// </summary>
        private static bool IsValidName(string name)
        {
            return !string.IsNullOrEmpty(name) && name != "." && name != ".."
                && name.IndexOf(':') < 0 && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Copies in chunks, overwriting the target, and reports progress to the owner. A
        /// cancelled, disconnected or failed copy removes the partial target and returns false.
        /// </summary>
        private bool CopyFile(string source, string target)
        {
            if (source == null || target == null || !File.Exists(source) || Directory.Exists(target))
            {
                return false;
            }
            bool opened = false;
            bool finished = false;
            try
            {
                if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), PathComparison))
                {
                    return false;
                }
                using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (FileStream output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    opened = true;
                    long total = input.Length;
                    long copied = 0;
                    byte[] buffer = new byte[ChunkSize];
                    ReportProgress(0.0);
                    while (true)
                    {
                        if (_cancelRequested || !IsConnected)
                        {
                            return false;
                        }
                        int read = input.Read(buffer, 0, buffer.Length);
                        if (read <= 0)
                        {
                            break;
                        }
                        output.Write(buffer, 0, read);
                        copied += read;
                        ReportProgress(total > 0 ? Math.Min(1.0, (double)copied / total) : 1.0);
                    }
                }
                finished = true;
                ReportProgress(1.0);
                return true;
            }
            catch (Exception e) when (IsFileError(e))
            {
                return false;
            }
            finally
            {
                if (opened && !finished)
                {
                    TryDelete(target);
                }
            }
        }

        private void ReportProgress(double fraction)
        {
            if (_owner == null)
            {
                return;
            }
            try
            {
                _owner.UpdateFileTransferProgress(fraction);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("IDIDevice: progress callback failed: " + e);
            }
        }

        private static void TryDelete(string file)
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception e) when (IsFileError(e))
            {
                Console.Error.WriteLine("IDIDevice: could not remove partial file " + file);
            }
        }

        private static string NormalizeFolder(string folder)
        {
            if (string.IsNullOrEmpty(folder))
            {
                return null;
            }
            try
            {
                string full = Path.GetFullPath(folder);
                string trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return trimmed.Length == 0 ? full : trimmed;
            }
            catch (Exception e) when (IsFileError(e))
            {
                return null;
            }
        }

        private static string Sha1Hex(string text)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                byte[] hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(text));
                StringBuilder hex = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    hex.Append(b.ToString("x2"));
                }
                return hex.ToString();
            }
        }

        /// <summary>
        /// Key=Value lines; blank lines, lines without '=' and lines starting with '#' are
        /// skipped. Empty when the file is missing or unreadable.
        /// </summary>
        private static Dictionary<string, string> ReadLockdown(string file)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            try
            {
                if (File.Exists(file))
                {
                    foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
                    {
                        int equals = line.IndexOf('=');
                        string key = equals > 0 ? line.Substring(0, equals).Trim() : "";
                        if (key.Length > 0 && key[0] != '#')
                        {
                            values[key] = line.Substring(equals + 1).Trim();
                        }
                    }
                }
            }
            catch (Exception e) when (IsFileError(e))
            {
                values.Clear();
            }
            return values;
        }

        /// <summary>
        /// The failures a file call turns into a soft false, 0 or null.
        /// </summary>
        internal static bool IsFileError(Exception e)
        {
            return e is IOException || e is UnauthorizedAccessException || e is ArgumentException
                || e is NotSupportedException || e is SecurityException;
        }

        #endregion
    }
}
