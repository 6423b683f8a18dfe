/*
 * A user control that shows a progress bar for three seconds after it loads and then swaps it for
 * a connect-device image. Loading starts a timer whose Elapsed handler runs on a thread-pool
 * thread, so the handler stops the timer and marshals the visibility change onto the dispatcher. A
 * hyperlink handler opens its URI through the shell and shows a message box if that throws. A
 * button asks the active main window to remove this screen.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Media.Animation;
using System.Diagnostics;
using System.Timers;

namespace iExplorer
{
    /// <summary>
    /// Interaction logic for IEConnectDeviceScreen.xaml
    /// </summary>
    internal partial class IEConnectDeviceScreen : System.Windows.Controls.UserControl
    {
        public IEMainWindow _mainWindow = null;
        public IEConnectDeviceScreen()
        {
            this.InitializeComponent();
        }
        
        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            //we have 3 seconds to find a device before we terminate the preloader
            var timer = ( Timer )sender;
            // Stopping here makes the interval fire once; with AutoReset at its default the timer
            // would otherwise raise Elapsed every three seconds.
            timer.Stop();
            
            //invoke a subroutine to display the image, and shut off the progress bar
            this.Dispatcher.BeginInvoke( (Action)(() => 
            {
                this.pi_progressBar1.Visibility = System.Windows.Visibility.Hidden;
                this.img_connectDeviceImage.Visibility = Visibility.Visible;
            } ));
        }

        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            //must be run only once. 
            var timer = new System.Timers.Timer(3000);
            timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
            // Setting Enabled to true already starts the timer, so the Start call that follows
            // adds nothing.
            timer.Enabled = true;
            timer.Start();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // Passing the URI string as the file name lets the shell open it with its default
                // handler; Handled is set only when the launch succeeds.
                Process.Start(new ProcessStartInfo(e.Uri.ToString()));
                e.Handled = true;
            }
            catch
            {
                // Any exception from the launch lands here; the box shows only the right-hand OK
                // button, with the failing URI as its body text.
                MPMessageBox navigationErrorMessageBox = new MPMessageBox();
                navigationErrorMessageBox.Owner = Application.Current.MainWindow;
                navigationErrorMessageBox.Title = "iExplorer - Navigate to Webpage";
                navigationErrorMessageBox.MessageHeaderText = "An error occurred while navigating to the following webpage:";
                navigationErrorMessageBox.MessageBodyText = e.Uri.ToString();

                // OK
                navigationErrorMessageBox.LeftButtonVisibility = false;
                navigationErrorMessageBox.RightButtonText = "OK";
                navigationErrorMessageBox.RightButtonFocus();

                navigationErrorMessageBox.DontShowText = null;

                navigationErrorMessageBox.Display();
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The removal is queued on the application dispatcher instead of running inside the
            // click handler, so it happens after this event finishes.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Threading.ThreadStart(delegate
            {
                IEMainWindow.ActiveWindow.RemoveConnectDeviceScreen();
            }));
        }
    }
}
