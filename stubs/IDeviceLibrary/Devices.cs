// Stand-in for Apple's iOS device services (IDeviceLibrary): device detection. Each sub-folder of
// the folder named by the environment variable IBROWSE_DEVICES is one connected device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace IDeviceLibrary
{
    public delegate void ConnectEventHandler(object sender, ConnectEventArgs args);

    /// <summary>
    /// Names the device that connected or disconnected: its folder's full path.
    /// </summary>
    public class ConnectEventArgs : EventArgs
    {
        public ConnectEventArgs(string deviceFolder)
        {
            DeviceFolder = deviceFolder;
        }

        public string DeviceFolder { get; private set; }
    }

    /// <summary>
    /// The device's owner, told how far a file copy has got (0 to 1).
    /// </summary>
    public interface IDIDeviceDelegate
    {
        void UpdateFileTransferProgress(double fraction);
    }

    /// <summary>
    /// One app on the device; its container is the folder Apps/&lt;bundle id&gt;.
    /// </summary>
    public class IDDeviceApplicationInfo
    {
        internal IDDeviceApplicationInfo(string bundleId, bool fileSharingEnabled)
        {
            DisplayName = bundleId.Substring(bundleId.LastIndexOf('.') + 1);
            IsFromAppStore = !bundleId.StartsWith("com.apple.", StringComparison.Ordinal);
            FileSharingEnabled = fileSharingEnabled;
        }

        public string DisplayName { get; private set; }

        public bool IsFromAppStore { get; private set; }

        public bool FileSharingEnabled { get; private set; }
    }

    /// <summary>
    /// Polls IBROWSE_DEVICES once a second on a background thread and raises connected for each
    /// sub-folder that appeared (those present at start included) and disconnected for each one
    /// that vanished. Nothing happens when the variable is unset. The set of known folders belongs
    /// to the polling thread alone, so no lock is held while the callbacks run.
    /// </summary>
    public class IDIDeviceManager
    {
        private readonly ConnectEventHandler _connected;
        private readonly ConnectEventHandler _disconnected;
        private readonly string _root;

        public IDIDeviceManager(ConnectEventHandler connected, ConnectEventHandler disconnected)
        {
            _connected = connected;
            _disconnected = disconnected;
            string root = Environment.GetEnvironmentVariable("IBROWSE_DEVICES");
            if (string.IsNullOrEmpty(root))
            {
                return;
            }
            try
            {
                _root = Path.GetFullPath(root);
            }
            catch (Exception e) when (IDIDevice.IsFileError(e))
            {
                return;
            }
            Thread thread = new Thread(Poll);
            thread.IsBackground = true;
            thread.Name = "IDIDeviceManager";
            thread.Start();
        }

        private void Poll()
        {
            HashSet<string> known = new HashSet<string>(StringComparer.Ordinal);
            while (true)
            {
                Thread.Sleep(1000);
                List<string> present = ListDeviceFolders();
                if (present == null)
                {
                    continue;
                }
                HashSet<string> now = new HashSet<string>(present, StringComparer.Ordinal);
                List<string> gone = new List<string>();
                foreach (string folder in known)
                {
                    if (!now.Contains(folder))
                    {
                        gone.Add(folder);
                    }
                }
                gone.Sort(StringComparer.Ordinal);
                foreach (string folder in gone)
                {
                    Raise(_disconnected, folder);
                }
                foreach (string folder in present)
                {
                    if (!known.Contains(folder))
                    {
                        Raise(_connected, folder);
                    }
                }
                known = now;
            }
        }

        /// <summary>
        /// The sub-folders, sorted; empty when the folder is missing, null when it can't be read
        /// just now (then nothing changes this round).
        /// </summary>
        private List<string> ListDeviceFolders()
        {
            try
            {
                if (!Directory.Exists(_root))
                {
                    return new List<string>();
                }
                List<string> folders = new List<string>(Directory.GetDirectories(_root));
                folders.Sort(StringComparer.Ordinal);
                return folders;
            }
            catch (Exception e) when (IDIDevice.IsFileError(e))
            {
                return null;
            }
        }

        /// <summary>
        /// A callback that throws is logged, so the polling thread keeps running.
        /// </summary>
        private void Raise(ConnectEventHandler handler, string folder)
        {
            if (handler == null)
            {
                return;
            }
            try
            {
                handler(this, new ConnectEventArgs(folder));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("IDIDeviceManager: device callback failed: " + e);
            }
        }
    }
}
