using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using IDeviceLibrary;
using System.Windows.Controls;
using iExplorer.File_System_Item;
using iExplorer.Utilities;
using MPCrashReporter;
using System.Threading;
using static iExplorer.IEFileSystemItem;


namespace iExplorer
{
    /// <summary>
    /// Makes thumbnails on a worker thread, newest requests first, with at most MAX_QUEUE_SIZE
    /// items waiting.
    /// </summary>
    class IEThumbnailCacheManager
    {
        private bool _isPaused;
        private bool _appIsRunning;

        private static IEThumbnailCacheManager _sharedInstance;

        public static IEThumbnailCacheManager SharedInstance
        {
            get
            {
                if (_sharedInstance == null)
                {
                    _sharedInstance = new IEThumbnailCacheManager();
                }

                return _sharedInstance;
            }
        }

        List<IEFileSystemItem> queue = new List<IEFileSystemItem>();

        private IEThumbnailCacheManager()
        {
            _appIsRunning = true;
            // Starts paused so the first request launches the worker thread.
            _isPaused = true;

            queue = new List<IEFileSystemItem>();

            // The Exit subscription is queued through the dispatcher and only made if
            // Application.Current still exists when it runs.
            Application.Current.Dispatcher.BeginInvoke((Action)delegate()
            {
                if (Application.Current != null)
                {
                    Application.Current.Exit += Current_Exit;
                }
            });
        }

        void Current_Exit(object sender, ExitEventArgs e)
        {
            _appIsRunning = false;
        }

        /// <summary>
        /// Takes from the front under the lock. Because new items go in at index 0, the most
        /// recently requested item is made first. An empty queue marks the worker paused under
        /// the same lock, so a request queued after it starts a new thread.
        /// </summary>
        private IEFileSystemItem pullNextFSIOffQueue()
        {
            IEFileSystemItem fsi = null;

            lock (queue)
            {
                if (queue.Count > 0)
                {
                    fsi = queue[0];
                    queue.Remove(fsi);
                }
                else
                {
                    _isPaused = true;
                }
            }

            return fsi;
        }

        private void processQueue()
        {
            _isPaused = false;
            IEFileSystemItem fsi;

            fsi = pullNextFSIOffQueue();

            while(fsi != null && _appIsRunning)
            {
                fsi.CreateThumbnail();

                // release memory taken by the imagePath
                fsi.DisplayImage = null;

                fsi = pullNextFSIOffQueue();
            }

            // Marked paused also when the app is exiting, so the next request starts a new
            // thread. An empty queue was marked under its lock, and another worker may run now.
            if (fsi != null)
            {
                _isPaused = true;
            }
        }


        #region external thumb queue management
        /// <summary>
        /// Items taken out of the queue go back to Unknown so they can be queued again later.
        /// </summary>
        internal static void KillQueue()
        {
            lock(SharedInstance.queue)
            {
                foreach(IEFileSystemItem fsi in SharedInstance.queue)
                {
                    fsi.SpecialIconStatus = IESpecialIconStatus.Unknown;
                }
                SharedInstance.queue.Clear();
            }
        }

        const int MAX_QUEUE_SIZE = 40;

        /// <summary>
        /// Only Unknown items are handled, so an item that is Loading or NotAvailable is never
        /// queued twice.
        /// </summary>
        private void AddFSIToQueueInternal(IEFileSystemItem fsi)
        {
            if (fsi.SpecialIconStatus == IESpecialIconStatus.Unknown)
            {
                ulong? fsiLength = fsi.FileLength;
                // 20971520 bytes is 20 MiB. An item with no length qualifies only if it is a
                // device path directly under the Apps node.
                if ((fsiLength.HasValue && fsiLength < 20971520)
                    || (fsi.FSIType == FSItemType.DevicePath && fsi.ParentNode.FSIType == FSItemType.AppAccess))
                {
                    fsi.SpecialIconStatus = IESpecialIconStatus.Loading;
                    lock(queue)
                    {
                        if (!queue.Contains(fsi))
                        {
                            queue.Insert(0, fsi);

                            // Manage how many thumbs exist in the queue
                            if (queue.Count > MAX_QUEUE_SIZE)
                            {
                                // With 41 items, the oldest one at index 40 is dropped and reset
                                // to Unknown so it can be requested again.
                                queue[MAX_QUEUE_SIZE].SpecialIconStatus = IESpecialIconStatus.Unknown;
                                queue.RemoveAt(MAX_QUEUE_SIZE);
                            }
                        }
                    }
                }
                else
                {
                    // NotAvailable is final here, since only Unknown items are considered.
                    fsi.SpecialIconStatus = IESpecialIconStatus.NotAvailable;
                }

                // Checked and cleared under the queue lock, so only one worker is started.
                lock(queue)
                {
                    if (_isPaused)
                    {
                        _isPaused = false;
                        Thread thumbnailProcessingThread = new Thread(this.processQueue);
                        thumbnailProcessingThread.Name = "ThumbnailCacheManagerThread";
                        thumbnailProcessingThread.Start();
                    }
                }
            }
        }

        public static void AddFSIToQueue(IEFileSystemItem fsi)
        {
            SharedInstance.AddFSIToQueueInternal(fsi);

        }
        #endregion
    }
}
