/*
 * Links the device library's connect and disconnect events to the file tree and the connect-device
 * screen. On a connect it builds an IDIDevice with this object as delegate, connects it, adds a
 * root item and hides the connect screen. On a disconnect it finds the matching iOS root item,
 * removes it from the tree and path control, and disconnects the device. It shows the connect
 * screen when no device items remain. As the device delegate, it also forwards transfer progress
 * to the top progress bar.
 */
using System;
using IDeviceLibrary;
using MPCrashReporter;
using System.Windows.Threading;
using System.Windows;
using iExplorer.Utilities;
using System.Threading;


namespace iExplorer
{
    class IEDeviceManager : IDIDeviceDelegate
    {
        private static IEDeviceManager _sharedInstance;
        private static IDIDeviceManager _deviceManager;

        /// <summary>
        /// Each construction creates a new IDIDeviceManager and overwrites the static
        /// _deviceManager, while _sharedInstance keeps only the first instance made.
        /// </summary>
        public IEDeviceManager()
        {
            if (_sharedInstance == null)
            {
                _sharedInstance = this;
            }

            _deviceManager = new IDIDeviceManager(DeviceConnectedCallback, DeviceDisconnectedCallback);
        }

        public static IEDeviceManager SharedInstance
        {
            get
            {
                if (_sharedInstance == null)
                {
                    _sharedInstance = new IEDeviceManager();
                }
                return _sharedInstance;
            }
        }

        void DeviceConnectedCallback(Object sender, ConnectEventArgs args)
        {
            Console.WriteLine("Device detected, attempting to connect...");
            IDIDevice device = new IDIDevice(this);

            bool didConnect = device.ConnectToPhone(args, false);

            if (didConnect)
            {
                MPCrashReporter.LogViewer.LogEvent("**Device connected**");

                IERootFSI.AddDeviceItem(device);

                if (IEMainWindow.ActiveWindow != null)
                {

                    // The screen change is queued on the application dispatcher with BeginInvoke,
                    // so it runs on the UI thread asynchronously to this callback.
                    Application.Current.Dispatcher.BeginInvoke((ThreadStart)delegate()
                    {
                        IEMainWindow.ActiveWindow.RemoveConnectDeviceScreen();
                    }, null);
                }
            }
            else
            {
                MPCrashReporter.LogViewer.LogEvent("**Device failed to connect**");
            }
        }

        void DeviceDisconnectedCallback(Object sender, ConnectEventArgs args)
        {
            Console.WriteLine("Device disconnect detected, looking for reference...");
            IEDeviceRootFSI deviceRootToRemove = null;

            // The loop does not stop at a match, so if several iOS items match the event, the last
            // one is removed; items that are not iOS devices, such as drive-based ones, are
            // skipped.
            foreach (IEDeviceRootFSI rootDeviceFSI in IERootFSI.AllDeviceItems)
            {
                if (rootDeviceFSI.IsIOSTypeDevice)
                {
                    if (rootDeviceFSI.Device.eventArgsContainDeviceHandle(args))
                    {
                        deviceRootToRemove = rootDeviceFSI;
                    }
                }
            }

            if (deviceRootToRemove != null)
            {
                Console.WriteLine("Found device to remove");
                IERootFSI.RemoveDeviceRootFSI(deviceRootToRemove);
                IEPathControl.RemoveDeviceRootItem(deviceRootToRemove);

                deviceRootToRemove.Device.Disconnect();
            }

            // Checked even when no item matched, so the connect screen appears whenever the tree
            // holds no device items.
            if (IERootFSI.AllDeviceItems.Count == 0)
            {
                // show the connect screen
                if (IEMainWindow.ActiveWindow != null)
                {

                    Application.Current.Dispatcher.BeginInvoke((ThreadStart)delegate()
                    {
                        IEMainWindow.ActiveWindow.DisplayConnectDeviceScreen();
                    }, null);

                }
            }
        }

        public void UpdateFileTransferProgress(double newPercentComplete)
        {
            IEBusyStatusManager.UpdateTopProgressBar(newPercentComplete);
        }


    }
}
