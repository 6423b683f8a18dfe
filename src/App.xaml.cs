using System.Windows;

namespace iExplorer
{
    /// <summary>
    /// The start: shows the main window, whose constructor starts the device manager, the drop
    /// watcher and the iPod drive scanner.
    /// </summary>
    internal partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            IEMainWindow.ShowAnyWindow();
        }
    }
}
