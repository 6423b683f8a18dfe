/*
 * Polls the drive list on a background thread and turns removable drives that hold an
 * iPod_Control\iTunes folder into device items in the file tree, removing them again when their
 * drive disappears. The private constructor of the lazily built singleton starts DriveScanLoop,
 * which compares the drive count with the previous poll every 100 ms. A higher count runs
 * HandleDriveConnected and a lower count runs HandleDriveDisconnected. Tracked drives are keyed by
 * root directory name, and tree and window updates go through IEMainWindow.InvokeOnActiveOrNow.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using iExplorer.File_System_Item;
using iExplorer;
using MPCrashReporter;
using System.Text;


namespace  iExplorer.Device_Manager
{

	internal class IEClassicDeviceManager
	{
		const String ITUNES_LIBRARY_ITDB_PATH = @"iPod_Control\iTunes\iTunes Library.itlp\Library.itdb"; 
		const String ITUNES_DIRECTORY_PATH = @"iPod_Control\iTunes";

		const String ITUNES_PREFS_PATH_ON_DEVICE = @"iPod_Control\iTunes\iTunesPrefs";

		
		/// <summary>
		/// Root directory names, such as "E:\", of drives already added as device items; scans use
		/// them to skip known drives and to find ones that vanished.
		/// </summary>
		List<string> ConnectedClassicDeviceDrives;
		
		// Singleton behavior methods
        private static IEClassicDeviceManager _sharedInstance;
        public static IEClassicDeviceManager SharedInstance()
        {
            if (_sharedInstance == null)
            {
                _sharedInstance = new IEClassicDeviceManager();
            }

            return _sharedInstance;
        }

		// Main Loop variables
		private bool _appIsRunning = true;

		private IEClassicDeviceManager()
		{
			ConnectedClassicDeviceDrives = new List<string>();

			// The Exit handler clears the flag that ends the scan loop, which checks it once per
			// 100 ms pass.
			Application.Current.Exit += Current_Exit;

			Thread driveMountThread = new Thread(DriveScanLoop);
			driveMountThread.Start();
		}

		// When the app exits, have the loop thread exit
        void Current_Exit(object sender, ExitEventArgs e)
        {
            _appIsRunning = false;
        }

		/// <summary>
		/// Starts at 0, so the first poll treats every present drive as an increase and picks up
		/// devices already plugged in at startup.
		/// </summary>
		private static int numberOfConnectedDrives;

		
		// This method keeps running until app exits
		private void DriveScanLoop()
		{
			while(_appIsRunning)
			{
				DriveCountChange driveChange = numberOfConnectedDrivesDidChange();
				switch(driveChange)
				{
					case DriveCountChange.DriveAdded:
						HandleDriveConnected();
						break;
					case DriveCountChange.DriveRemoved:
						HandleDriveDisconnected();
						break;
				}

				Thread.Sleep(100);
			}
		}

		// DriveScan Handler Methods
		private void HandleDriveConnected()
		{
			DriveInfo[] allDrives = DriveInfo.GetDrives();
			foreach(DriveInfo di in allDrives)
			{
                String pathName = di.RootDirectory.Name;
                // Drives already in the list are skipped, so a later rise in the drive count does
                // not add the same device twice; drives that are not ready are not probed.
                if (di.IsReady && di.DriveType == DriveType.Removable && !ConnectedClassicDeviceDrives.Contains(pathName) )
				{

					String checkForPath = System.IO.Path.Combine(di.RootDirectory.ToString(), ITUNES_DIRECTORY_PATH);
					if (Directory.Exists(checkForPath))
					{
						ConnectedClassicDeviceDrives.Add(pathName);

						IEMainWindow.InvokeOnActiveOrNow(true, delegate()
						{
							IEDeviceRootFSI deviceRootFSI = IERootFSI.AddDeviceItem(di);

							if (IEMainWindow.ActiveWindow != null)
							{
								IEMainWindow.ActiveWindow.DisplayOrHideConnectDeviceScreen();
								IEMainWindow.ActiveWindow.SelectedFSIDirectory = deviceRootFSI;
							}
						});
					}
				}
			}
		}

		private void HandleDriveDisconnected()
		{
			DriveInfo[] allDrives = DriveInfo.GetDrives();
			List<string> disconnectedDriveNames = new List<string>();

			// Vanished drives are collected into a separate list first, because removing from
			// ConnectedClassicDeviceDrives while enumerating it would throw.
			foreach(string dName in ConnectedClassicDeviceDrives)
			{
				bool driveStillExists = false;
				foreach(DriveInfo di in allDrives)
				{
					if(di.RootDirectory.Name == dName)
					{
						driveStillExists = true;
						break;
					}
				}
				if(!driveStillExists)
				{
					disconnectedDriveNames.Add(dName);
				}
			}

			foreach(string dName in disconnectedDriveNames)
			{
				ConnectedClassicDeviceDrives.Remove(dName);


				IEMainWindow.InvokeOnActiveOrNow(true, delegate()
				{
					IERootFSI.RemoveDeviceWithDriveName(dName);

					if (IEMainWindow.ActiveWindow != null)
					{
						IEMainWindow.ActiveWindow.DisplayOrHideConnectDeviceScreen();
					}
				});

			}
		}
		
		// Drive Count Change Methods
		private enum DriveCountChange
		{
			NoChange  = 0,
			DriveAdded = 1,
			DriveRemoved = 2
		}
		
		/// <summary>
		/// Reports only the direction of change and stores the new count for the next call; for
		/// example, 3 drives last poll and 4 now gives DriveAdded.
		/// </summary>
		private DriveCountChange numberOfConnectedDrivesDidChange()
		{
			DriveCountChange change;
			int driveCount = DriveInfo.GetDrives().Length;
			if (numberOfConnectedDrives < driveCount)
			{
				change = DriveCountChange.DriveAdded;
			}
			else if (numberOfConnectedDrives > driveCount)
			{
				change = DriveCountChange.DriveRemoved;
			}
			else
			{
				// No Change
				change = DriveCountChange.NoChange;
			}
			numberOfConnectedDrives = driveCount;
			return change;
		}

        /// <summary>
        /// When the EnableDiskModeHijacking setting is on, reads the whole iTunesPrefs file and, if
        /// the byte at offset 0x1f is not 1, rewrites the file from its start with that byte set to
        /// 1. Any exception, such as a missing file or one shorter than 32 bytes, is only written
        /// to the console.
        /// </summary>
        private void EnableDiskModeIfNeeded(DriveInfo di)
        {
			if (iBrowse.Properties.Settings.Default.EnableDiskModeHijacking)
			{
				try
				{
					FileStream stream = null;
	                stream = new FileStream(System.IO.Path.Combine(di.RootDirectory.ToString(), ITUNES_PREFS_PATH_ON_DEVICE), FileMode.Open, FileAccess.ReadWrite);
	                // The reader is opened with leaveOpen set to true, so closing it leaves the
	                // stream usable for the write below.
	                BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true);

	                byte[] bytes = new byte[reader.BaseStream.Length];
	                reader.Read(bytes, 0, (int)reader.BaseStream.Length);

	                reader.Close();

	                // if the disk mode flag isnt enabled, enable it
	                if (bytes[0x1f] != 0x01)
	                {
	                    bytes[0x1f] = 0x01;
	                    stream.Seek(0, SeekOrigin.Begin);
	                    BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8);
	                    writer.Write(bytes);

	                    writer.Close();
	                }
	                stream.Close();

				}catch(Exception e)
				{
                    Console.WriteLine(e.ToString());
				}                
			}
        }

	}

}
