// Stand-in for the vendor's update service (MPUpdater_WPF), which can't be reached from here:
// no network request is made and a check always reports that there is no update information.
using System.Windows;
using System.Windows.Media;

namespace MPUpdater_WPF
{
    public interface UpdaterCallback
    {
        void finishedCheckingForUpdate(bool shouldCloseWindow);
    }

    public class Updater
    {
        /// <summary>
        /// The icon would head the service's own windows; the stand-in has none.
        /// </summary>
        public Updater(ImageSource icon)
        {
        }

        public static Updater New(ImageSource icon)
        {
            return new Updater(icon);
        }

        /// <summary>
        /// Reports at once that the check is over and the window should stay open.
        /// </summary>
        public void checkUrlForUpdateWithCallbackDelegate(string url, UpdaterCallback callback)
        {
            if (callback != null)
            {
                callback.finishedCheckingForUpdate(false);
            }
        }

        public void manualUpdateCheck(string url)
        {
            MessageBox.Show("No update information could be had from " + url + ".", "Check for Updates",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
