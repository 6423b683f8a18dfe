/*
 * Resolves a drop target from where a marker file appears: every fixed drive that is ready gets a
 * watcher for the file name FSW_DRAG_NAME. When a marker changes, the handler reads an integer
 * hash code from it and deletes it. It then looks up the file-system item with that hash and
 * queues a copy of it into the directory two levels above the marker. The watchers are created
 * once, when the singleton is first built.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using iExplorer.Actions;
using System.Threading;
using MPCrashReporter;
using iExplorer.Interops;

namespace iExplorer
{
    class IEFileSystemDropWatcher
    {
        public const string FSW_DRAG_NAME = "iedrag.iexplorer-temp";
        private static IEFileSystemDropWatcher _sharedInstance;
        private List<FileSystemWatcher> _watchers = new List<FileSystemWatcher>();

        public static IEFileSystemDropWatcher SharedInstance
        {
            get
            {
                if (_sharedInstance == null)
                {
                    _sharedInstance = new IEFileSystemDropWatcher();
                }
                return _sharedInstance;
            }
        }

        private IEFileSystemDropWatcher()
        {
            setupFSMs();
        }

        private void setupFSMs()
        {
            // Create a new FileSystemWatcher and set its properties.
            DriveInfo[] drives = DriveInfo.GetDrives();

            foreach (DriveInfo di in drives)
            {
                if (di.DriveType == DriveType.Fixed && di.IsReady)
                {
                    try
                    {
                        // The filter is the marker file name and subdirectories are included, so a
                        // marker written anywhere on the drive raises an event.
                        FileSystemWatcher watcher = new FileSystemWatcher(di.RootDirectory.FullName, FSW_DRAG_NAME);

                        // Add event handlers.
                        watcher.Changed += new FileSystemEventHandler(fsw_Changed);
                        watcher.IncludeSubdirectories = true;
                        watcher.EnableRaisingEvents = true;
                        _watchers.Add(watcher);
                    }
                    catch (Exception e)
                    {
                        // A failure on one drive is logged, and the remaining drives are still
                        // tried.
                        LogViewer.LogEvent("Error setting up FileSystemWatcher: " + e.ToString());
                    }
                }
            }
        }

        private void fsw_Changed(object sender, FileSystemEventArgs e)
        {
            try
            {
                // Changed can fire more than once for one write; because the first handler deletes
                // the marker, later calls find it missing or empty and do nothing.
                string targetPath = e.FullPath;

                // Give the target plenty of time to write the hash value
                Thread.Sleep(500);

                FileInfo fi = new FileInfo(targetPath);
                if (fi.Exists && fi.Length > 0)
                {
                    int hashCode = 0;

                    try
                    {
                        // A file whose content does not parse leaves hashCode at 0.
                        hashCode = int.Parse(File.ReadAllText(targetPath));
                    }
                    catch (Exception) { }

                    try
                    {
                        File.Delete(targetPath);
                    }
                    catch (Exception) { }

                    IEFileSystemItem fsi = IEFileSystemItem.FSIWithHashCode(hashCode);
                    if (fsi != null)
                    {
                        // target hashcode matched
                        string destinationDir = Path.GetDirectoryName(Path.GetDirectoryName(targetPath));

                        // The destination is two directory levels up from the marker; for example,
                        // C:\A\B\iedrag.iexplorer-temp gives C:\A.
                        IELocalFSI destFSI = new IELocalFSI(null, destinationDir, true, true);

                        // Just in case
                        fsi.LoadChildrenIfNeeded();

                        IEAction.AddCopyActionWithSourceFSI(fsi, destFSI);
                    }
                }
            }
            catch (Exception)
            {
                // no need to log this exception.
            }

        }

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(HChangeNotifyEventID wEventId, HChangeNotifyFlags uFlags, IntPtr dwItem1, IntPtr dwItem2);

    }
}
