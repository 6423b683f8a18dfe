/*
 * Holds the busy messages and the top progress fraction in static state. Every change calls
 * IEBottomBarControl.UpdateUI so that all bottom bars show the newest message. SharedInstance
 * creates an instance lazily, but every member shown here is static.
 */
using System.Collections.Generic;

namespace iExplorer
{
    /// <summary>
    /// Shared Singleton class to manage text and progress bars
    /// </summary>
    class IEBusyStatusManager
    {
        /// <summary>
        /// Used as a stack, so the last message added is the one shown. Duplicate strings are
        /// allowed.
        /// </summary>
        private static List<string> _busyStatusMessageQueue = new List<string>();


        public static IEBusyStatusManager SharedInstance
        {
            get
            {
                if (_sharedInstance == null)
                {
                    _sharedInstance = new IEBusyStatusManager();
                }

                return _sharedInstance;
            }
        }

        private static IEBusyStatusManager _sharedInstance = null;

        public IEBusyStatusManager()
        {

        }

        public static void AddBusyStatusMessage(string msg)
        {
            lock (_busyStatusMessageQueue)
            {
                _busyStatusMessageQueue.Add(msg);
            }

            IEBottomBarControl.UpdateUI();
        }

        /// <summary>
        /// List.Remove drops only the first equal string. If the string is absent, nothing changes,
        /// but the bars still refresh.
        /// </summary>
        public static void RemoveBusyStatusMessage(string msg)
        {
            lock (_busyStatusMessageQueue)
            {
                _busyStatusMessageQueue.Remove(msg);
            }

            IEBottomBarControl.UpdateUI();
        }

        /// <summary>
        /// Returns the last entry, or null when the queue is empty, which the bar treats as not
        /// busy.
        /// </summary>
        public static string MessageOnTopOfQueue
        {
            get
            {
                lock (_busyStatusMessageQueue)
                {
                    if (_busyStatusMessageQueue.Count > 0)
                    {
                        return _busyStatusMessageQueue[_busyStatusMessageQueue.Count - 1];
                    }
                }

                return null;
            }

        }

        private static double _currentProgressTopBarPercent = 0;
        private static double _currentProgressBottomBarPercent = 0;

        public static double currentProgressTopBarPercent  { get { return _currentProgressTopBarPercent; } }
        public static double currentProgressBottomBarPercent { get { return _currentProgressBottomBarPercent; } }

        /// <summary>
        /// Expected as a fraction from 0 to 1. The bar shows determinate progress only for values
        /// strictly between those ends.
        /// </summary>
        public static void UpdateTopProgressBar(double currentProgress)
        {
            _currentProgressTopBarPercent = currentProgress;

            IEBottomBarControl.UpdateUI();
        }
    }
}
