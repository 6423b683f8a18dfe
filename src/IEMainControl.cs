using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using iExplorer.Utilities;
using IEExplorerViewMode = iExplorer.Utilities.MPUtilities.IEExplorerViewMode;

namespace iExplorer
{
    // Token: 0x0200005F RID: 95
    internal partial class IEMainControl : UserControl
    {
        // Token: 0x06000631 RID: 1585 RVA: 0x0002B6C0 File Offset: 0x000298C0
        public IEMainControl(IEMainWindow parentWin)
        {
            this.ParentWindow = parentWin;
            this.InitializeComponent();
            this._explorerControl = new IEExplorerControl(this);
            this.centerViewArea.Children.Add(this._explorerControl);
            this.changeViewPopup = new Popup();
            var changeViewTypeControl = new ChangeViewTypeControl(this)
            {
                Width = 175.0,
                Height = 195.0
            };
            this.changeViewPopup.Child = changeViewTypeControl;
            this.changeViewPopup.PlacementTarget = this.btn_ViewModeMenu;
            this.changeViewPopup.StaysOpen = false;
            this.img_ViewMode.Source = new BitmapImage(new Uri("pack://application:,,,/Images/View Types/Details.png"));
            this.previewControl.ParentMainControl = this;
            this.pathControl.ParentMainControl = this;
            this.updateCenterContentAreaWithFSI(null);
        }

        // Token: 0x1700007F RID: 127
        // (get) Token: 0x0600063C RID: 1596 RVA: 0x0002C28B File Offset: 0x0002A48B
        public IEExplorerControl ExplorerControl
        {
            get
            {
                if (string.IsNullOrEmpty(this.tb_Search.Text))
                {
                    this.SetupSearchBox(true, "Search iBrowse");
                }
                return this._explorerControl;
            }
        }

        // Token: 0x0600063D RID: 1597 RVA: 0x0002C2A9 File Offset: 0x0002A4A9
        public void UpdateFSI(IEFileSystemItem fsi)
        {
            this._explorerControl.RefreshWithFSI(fsi);
            this.pathControl.RefreshFSI(fsi);
            this.previewControl.RefreshFileSystemItemPreview(fsi);
        }

        // Token: 0x17000081 RID: 129
        // (get) Token: 0x06000642 RID: 1602 RVA: 0x0002C5F8 File Offset: 0x0002A7F8
        public static IEMainControl ActiveMainControl
        {
            get
            {
                IEMainControl iEMainControl = null;
                IEMainWindow activeWindow = IEMainWindow.ActiveWindow;
                if (activeWindow != null)
                {
                    iEMainControl = activeWindow.iEMainControl1;
                }
                return iEMainControl;
            }
        }

        // Token: 0x06000643 RID: 1603 RVA: 0x0002C61B File Offset: 0x0002A81B
        public void SetupSearchBox(bool isEnabled, string emptyText)
        {
            this.tb_Search.Text = "";
            this.tb_Search.IsEnabled = isEnabled;
            this.tb_EmptySearchString.Text = emptyText;
        }

        // Token: 0x06000654 RID: 1620 RVA: 0x0002D2F8 File Offset: 0x0002B4F8
        public void updateCenterContentAreaWithFSI(IEFileSystemItem fsi)
        {
            if (fsi != null)
            {
                if (fsi.ShouldForward())
                {
                    fsi = fsi.ForwardingFSI;
                }
                this._explorerControl.SetCurrentParentFSI(fsi);
                this.pathControl.SetCurrentFSI(fsi);
            }
        }

        // Token: 0x06000689 RID: 1673 RVA: 0x0002DEA0 File Offset: 0x0002C0A0
        public void ToggleTransferDetailsControl()
        {
            this.centerViewArea.Children.Clear();
            if (!this.transferDetailsIsShown)
            {
                if (this.iETransferDetailsControl1 == null)
                {
                    this.iETransferDetailsControl1 = new IETransferDetailsControl(this);
                }
                this.iETransferDetailsControl1.Height = this.centerViewArea.Height;
                this.iETransferDetailsControl1.Width = this.centerViewArea.Width;
                this.centerViewArea.Children.Add(this.iETransferDetailsControl1);
            }
            else
            {
                this.centerViewArea.Children.Add(this._explorerControl);
            }
            this.transferDetailsIsShown = !this.transferDetailsIsShown;
        }

        // Token: 0x0600069A RID: 1690 RVA: 0x0002E052 File Offset: 0x0002C252
        private void btn_CycleViewMode_Click(object sender, RoutedEventArgs e)
        {
        }

        // Token: 0x0600069B RID: 1691 RVA: 0x0002E054 File Offset: 0x0002C254
        private void btn_ViewModeMenu_Click(object sender, RoutedEventArgs e)
        {
            this.ShowViewTypePopup();
        }

        // Token: 0x0600069E RID: 1694 RVA: 0x0002E070 File Offset: 0x0002C270
        public void ChangeViewType(IEExplorerViewMode viewType)
        {
            if (this._explorerControl != null)
            {
                this._explorerControl.UpdateViewType(viewType);
                switch (viewType)
                {
                    case IEExplorerViewMode.LargeIcons:
                        this.img_ViewMode.Source = new BitmapImage(new Uri("pack://application:,,,/Images/View Types/Large_Icons.png"));
                        return;
                    case IEExplorerViewMode.MediumIcons:
                        this.img_ViewMode.Source = new BitmapImage(new Uri("pack://application:,,,/Images/View Types/Medium_Icons.png"));
                        return;
                    case IEExplorerViewMode.SmallIcons:
                        this.img_ViewMode.Source = new BitmapImage(new Uri("pack://application:,,,/Images/View Types/Small_Icons.png"));
                        return;
                    case IEExplorerViewMode.Details:
                        this.img_ViewMode.Source = new BitmapImage(new Uri("pack://application:,,,/Images/View Types/Details.png"));
                        return;
                    case IEExplorerViewMode.Tiles:
                        this.img_ViewMode.Source = new BitmapImage(new Uri("pack://application:,,,/Images/View Types/Tiles.png"));
                        return;
                    default:
                        return;
                }
            }
        }

        // Token: 0x0600069F RID: 1695 RVA: 0x0002E24F File Offset: 0x0002C44F
        private void ShowViewTypePopup()
        {
            this.changeViewPopup.IsOpen = true;
        }

        // Token: 0x060006A0 RID: 1696 RVA: 0x0002E25D File Offset: 0x0002C45D
        public void CloseViewTypePopup()
        {
            this.changeViewPopup.IsOpen = false;
        }

        // Token: 0x060006A4 RID: 1700 RVA: 0x0002E278 File Offset: 0x0002C478
        private void tb_Search_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        // Token: 0x060006A5 RID: 1701 RVA: 0x0002E27A File Offset: 0x0002C47A
        private void tb_Search_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        // Token: 0x060006A6 RID: 1702 RVA: 0x0002E27C File Offset: 0x0002C47C
        private void BeginSearch(object sender, KeyEventArgs e)
        {
            var key = e.Key;
        }

        // Token: 0x060006A7 RID: 1703 RVA: 0x0002E28C File Offset: 0x0002C48C
        private void btn_Back_Click(object sender, RoutedEventArgs e)
        {
            this.ParentWindow.MoveBackInHistory();
        }

        // Token: 0x060006A8 RID: 1704 RVA: 0x0002E299 File Offset: 0x0002C499
        private void btn_Forward_Click(object sender, RoutedEventArgs e)
        {
            this.ParentWindow.MoveForwardInHistory();
        }

        // Token: 0x060006A9 RID: 1705 RVA: 0x0002E2A8 File Offset: 0x0002C4A8
        private void tb_Search_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this._explorerControl != null)
            {
                this._explorerControl.FilterTextChanged(this.tb_Search.Text);
                if (!string.IsNullOrEmpty(this.tb_Search.Text))
                {
                    this.img_SearchImage.Source = new BitmapImage(new Uri("pack://application:,,,/Images/searchClearText.png"));
                    return;
                }
                this.img_SearchImage.Source = new BitmapImage(new Uri("pack://application:,,,/Images/searchMagGlass.png"));
            }
        }

        // Token: 0x060006AA RID: 1706 RVA: 0x0002E33D File Offset: 0x0002C53D
        private void btn_SearchImage_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(this.tb_Search.Text))
            {
                this.tb_Search.Text = "";
                this.tb_Search.Focus();
            }
        }

        // Token: 0x060006AB RID: 1707 RVA: 0x0002E368 File Offset: 0x0002C568
        private void tb_Search_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 3)
            {
                this.tb_Search.SelectAll();
            }
        }

        // Token: 0x060006B5 RID: 1717 RVA: 0x0002E76C File Offset: 0x0002C96C
        public void ShowLoadingUIElement(bool willShow, string statusText)
        {
            base.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_loadingUIElement == null)
                {
                    _loadingUIElement = new MPProgressHUDPanel();
                }
                if (willShow && _loadingUIElement.Parent == null)
                {
                    _loadingUIElement.SetStatusText(statusText);
                    centerViewArea.Children.Add(_loadingUIElement);
                    return;
                }
                if (!willShow && centerViewArea.Children.Contains(_loadingUIElement))
                {
                    centerViewArea.Children.Remove(_loadingUIElement);
                }
            }));
        }

        // Token: 0x04000236 RID: 566
        public readonly IEMainWindow ParentWindow;

        // Token: 0x04000238 RID: 568
        public IETransferDetailsControl iETransferDetailsControl1;

        // Token: 0x0400023A RID: 570
        private Popup changeViewPopup;

        // Token: 0x0400023B RID: 571
        private IEExplorerControl _explorerControl;

        // Token: 0x0400023C RID: 572
        private bool transferDetailsIsShown;

        // Token: 0x0400024E RID: 590
        private MPProgressHUDPanel _loadingUIElement;
    }
}
