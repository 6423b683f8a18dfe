using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using MPCrashReporter;
using iExplorer;

namespace iExplorer
{
    /// <summary>
    /// Interaction logic for IEModalDialog.xaml
    /// </summary>
    internal partial class IEModalDialog : UserControl
    {
        // Token: 0x06000545 RID: 1349 RVA: 0x000241E2 File Offset: 0x000223E2
        public IEModalDialog()
        {
            this.InitializeComponent();
            base.Visibility = Visibility.Hidden;
        }

        // Token: 0x06000546 RID: 1350 RVA: 0x000241F6 File Offset: 0x000223F6
        public void SetParent(UIElement parent)
        {
            this._parent = parent;
        }

        // Token: 0x06000547 RID: 1351 RVA: 0x00024200 File Offset: 0x00022400
        public bool ShowCustomDialog(UIElement uiel, Button btnDone, bool includeBackground)
        {
            if (uiel == null)
            {
                LogViewer.LogEvent(1, "ShowCustomDialog - UIElement is null");
            }
            if (btnDone == null)
            {
                LogViewer.LogEvent(1, "ShowCustomDialog - btnDone is null");
            }
            if (this._parent == null)
            {
                LogViewer.LogEvent(1, "ShowCustomDialog - _parent is null");
            }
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
            btnDone.Click += this.btnDone_Click;
            this.Visibility = Visibility.Visible;
            this._parent.IsEnabled = false;
            this._hideRequest = false;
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

        // Token: 0x06000548 RID: 1352 RVA: 0x00024398 File Offset: 0x00022598
        public void HideHandlerDialog()
        {
            this._hideRequest = true;
            this.Visibility = Visibility.Hidden;
            this._parent.IsEnabled = true;
        }

        // Token: 0x06000549 RID: 1353 RVA: 0x000243B8 File Offset: 0x000225B8
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this._result = true;
            this.HideHandlerDialog();
        }

        // Token: 0x0600054A RID: 1354 RVA: 0x000243C7 File Offset: 0x000225C7
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this._result = false;
            this.HideHandlerDialog();
        }

        // Token: 0x0600054B RID: 1355 RVA: 0x000243D6 File Offset: 0x000225D6
        private void btnDone_Click(object sender, RoutedEventArgs e)
        {
            this.OkButton_Click(sender, e);
        }

        // Token: 0x04000210 RID: 528
        private bool _hideRequest;

        // Token: 0x04000211 RID: 529
        private bool _result;

        // Token: 0x04000212 RID: 530
        private UIElement _parent;
    }
}
