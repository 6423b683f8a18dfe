/*
 * Shows content as a modal overlay inside the window instead of a separate window.
 * ShowCustomDialog puts the element into the bordered area, disables the parent set by SetParent,
 * hides the media preview host and then keeps pumping the dispatcher until HideHandlerDialog sets
 * _hideRequest. OK, Cancel and the supplied done button set _result and hide the overlay; the
 * caller then gets _result and the preview visibility is restored. SetParent must be called before
 * any dialog is shown.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using MPCrashReporter;

namespace iExplorer
{
    /// <summary>
    /// Interaction logic for IEModalDialog.xaml
    /// </summary>
    internal partial class IEModalDialog : UserControl
    {
        public IEModalDialog()
        {
            this.InitializeComponent();
            // The overlay stays hidden until a dialog is shown.
            this.Visibility = Visibility.Hidden;
        }

        public void SetParent(UIElement parent)
        {
            this._parent = parent;
        }

        public bool ShowCustomDialog(UIElement uiel, Button btnDone, bool includeBackground)
        {
            // These checks only log; the method continues afterwards either way.
            if (uiel == null)
            {
                LogViewer.LogEvent(LogViewerEventTypes.ERROR, "ShowCustomDialog - UIElement is null");
            }
            if (btnDone == null)
            {
                LogViewer.LogEvent(LogViewerEventTypes.ERROR, "ShowCustomDialog - btnDone is null");
            }
            if (this._parent == null)
            {
                LogViewer.LogEvent(LogViewerEventTypes.ERROR, "ShowCustomDialog - _parent is null");
            }
            // The preview host's visibility is read and hidden on its own dispatcher, and the
            // saved value is put back after the dialog ends.
            var previewVis = System.Windows.Visibility.Hidden;
            var dispatcher = IEMainControl.ActiveMainControl.previewControl.ctrl_mediaPreviewControl.Dispatcher;
            dispatcher.Invoke(new Action(() =>
            {
                previewVis = IEMainControl.ActiveMainControl.previewControl.ctrl_mediaPreviewControl.qtHost.Visibility;
                IEMainControl.ActiveMainControl.previewControl.ctrl_mediaPreviewControl.qtHost.Visibility = System.Windows.Visibility.Hidden;
            }));
            if (includeBackground)
            {
                this.border_ContentArea.Background = Brushes.AliceBlue;
                this.border_ContentArea.BorderBrush = Brushes.Black;
            }
            else
            {
                this.border_ContentArea.BorderBrush = null;
                this.border_ContentArea.Background = null;
            }
            this.border_ContentArea.Child = uiel;
            // The done button routes to the OK path, so pressing it returns true.
            btnDone.Click += this.btnDone_Click;
            this.Visibility = Visibility.Visible;
            this._parent.IsEnabled = false;
            this._hideRequest = false;
            // Each pass runs an empty action at Background priority, which lets higher-priority
            // work such as input and rendering be handled first, then sleeps 20 ms; the loop also
            // ends when the dispatcher shuts down, returning whatever _result holds.
            while (!this._hideRequest)
            {
                if (this.Dispatcher.HasShutdownStarted || this.Dispatcher.HasShutdownFinished)
                {
                    break;
                }
                this.Dispatcher.Invoke(DispatcherPriority.Background, new ThreadStart(() => { }));
                Thread.Sleep(20);
            }
            if (IEMainControl.ActiveMainControl != null)
            {
                IEMainControl.ActiveMainControl.previewControl.ctrl_mediaPreviewControl.Dispatcher.Invoke(new Action(() =>
                {
                    IEMainControl.ActiveMainControl.previewControl.ctrl_mediaPreviewControl.qtHost.Visibility = previewVis;
                }));
            }
            return this._result;
        }

        /// <summary>
        /// Shows the message with OK and Cancel and waits like ShowCustomDialog. True means OK.
        /// </summary>
        public bool ShowHandlerDialog(string message)
        {
            this.MessageTextBlock.Text = message;
            return this.ShowCustomDialog(this.grid_TopContentArea, this.OkButton, true);
        }

        /// <summary>
        /// Sets the flag the waiting loop polls; called directly it leaves _result unchanged, so
        /// the caller gets the previous result.
        /// </summary>
        public void HideHandlerDialog()
        {
            this._hideRequest = true;
            this.Visibility = Visibility.Hidden;
            this._parent.IsEnabled = true;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this._result = true;
            this.HideHandlerDialog();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this._result = false;
            this.HideHandlerDialog();
        }

        private void btnDone_Click(object sender, RoutedEventArgs e)
        {
            this.OkButton_Click(sender, e);
        }

        private bool _hideRequest;

        /// <summary>
        /// Kept between dialogs and false until the first OK.
        /// </summary>
        private bool _result;

        private UIElement _parent;
    }
}
