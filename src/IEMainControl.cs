/*
 * Assembles the main view: centerViewArea holds the explorer list, which can be swapped for the
 * transfer-details panel and overlaid with a loading panel. The control owns a popup holding a
 * ChangeViewTypeControl that calls back into ChangeViewType and CloseViewTypePopup. ChangeViewType
 * updates the explorer's mode and the mode icon. Typing in the search box is passed on as a filter
 * to the explorer, and back/forward buttons defer to the parent window's history. Navigation sends
 * the chosen item to the explorer, the path bar and the preview.
 */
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
    internal partial class IEMainControl : UserControl
    {
        /// <summary>
        /// The explorer control becomes the first child of centerViewArea; the popup is anchored
        /// under btn_ViewModeMenu and, with StaysOpen false, closes on a click outside it.
        /// </summary>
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
            // Only the icon is set to Details here; ChangeViewType is not called, so the
            // explorer's own mode is not touched.
            this.img_ViewMode.Source = new BitmapImage(new Uri("pack://application:,,,/Images/View Types/Details.png"));
            this.previewControl.ParentMainControl = this;
            this.pathControl.ParentMainControl = this;
            // With a null item this call does nothing.
            this.updateCenterContentAreaWithFSI(null);
        }

        /// <summary>
        /// Reading this property has a side effect: whenever the search box is empty it is
        /// re-enabled and its placeholder is set to "Search iBrowse".
        /// </summary>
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

        /// <summary>
        /// Pushes the same item to the explorer list, the path bar and the preview, in that order.
        /// </summary>
        public void UpdateFSI(IEFileSystemItem fsi)
        {
            this._explorerControl.RefreshWithFSI(fsi);
            this.pathControl.RefreshFSI(fsi);
            this.previewControl.RefreshFileSystemItemPreview(fsi);
        }

        /// <summary>
        /// Yields null when no main window is active, so callers must check before use.
        /// </summary>
        public static IEMainControl ActiveMainControl
        {
            get
            {
                IEMainControl mainControl = null;
                IEMainWindow activeWindow = IEMainWindow.ActiveWindow;
                if (activeWindow != null)
                {
                    mainControl = activeWindow.iEMainControl1;
                }
                return mainControl;
            }
        }

        /// <summary>
        /// When the box held text, clearing it raises TextChanged, which resets the explorer filter
        /// and the search icon.
        /// </summary>
        public void SetupSearchBox(bool isEnabled, string emptyText)
        {
            this.tb_Search.Text = "";
            this.tb_Search.IsEnabled = isEnabled;
            this.tb_EmptySearchString.Text = emptyText;
        }

        /// <summary>
        /// A forwarding item is replaced by its ForwardingFSI once, without following further
        /// forwards; a null item leaves everything unchanged, and unlike UpdateFSI the preview is
        /// not refreshed.
        /// </summary>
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

        /// <summary>
        /// Clearing all children also removes the loading panel if shown. The first call shows the
        /// transfer panel, created once and reused, sized to centerViewArea's Height and Width; the
        /// next call restores the explorer, and the flag is flipped last to record which one is
        /// showing.
        /// </summary>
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

        private void btn_CycleViewMode_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btn_ViewModeMenu_Click(object sender, RoutedEventArgs e)
        {
            this.ShowViewTypePopup();
        }

        /// <summary>
        /// When the explorer control is null nothing changes; otherwise the explorer is updated
        /// first and then the matching icon is loaded, and an unlisted mode leaves the icon as it
        /// was.
        /// </summary>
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

        private void ShowViewTypePopup()
        {
            this.changeViewPopup.IsOpen = true;
        }

        /// <summary>
        /// Called by ChangeViewTypeControl after a button press or a finished slider drag.
        /// </summary>
        public void CloseViewTypePopup()
        {
            this.changeViewPopup.IsOpen = false;
        }

        private void tb_Search_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        private void tb_Search_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        private void BeginSearch(object sender, KeyEventArgs e)
        {
            var key = e.Key;
        }

        private void btn_Back_Click(object sender, RoutedEventArgs e)
        {
            this.ParentWindow.MoveBackInHistory();
        }

        private void btn_Forward_Click(object sender, RoutedEventArgs e)
        {
            this.ParentWindow.MoveForwardInHistory();
        }

        /// <summary>
        /// Every text change is sent as the filter; the icon becomes a clear-text image while text
        /// is present and the magnifier once it is empty.
        /// </summary>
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

        /// <summary>
        /// Clearing the text raises TextChanged, which empties the filter and restores the
        /// magnifier; focus returns to the box for new input.
        /// </summary>
        private void btn_SearchImage_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(this.tb_Search.Text))
            {
                this.tb_Search.Text = "";
                this.tb_Search.Focus();
            }
        }

        /// <summary>
        /// As a preview handler this runs before the TextBox handles the press, so a third click
        /// selects the whole text.
        /// </summary>
        private void tb_Search_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 3)
            {
                this.tb_Search.SelectAll();
            }
        }

        /// <summary>
        /// BeginInvoke lets any thread call this, and the work runs later on the UI thread. The
        /// panel is created once; show adds it only when it has no parent, so a repeat show neither
        /// adds it twice nor updates the status text, and hide removes it only when it sits in
        /// centerViewArea.
        /// </summary>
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

        public readonly IEMainWindow ParentWindow;

        /// <summary>
        /// Null until the transfer panel is first shown.
        /// </summary>
        public IETransferDetailsControl iETransferDetailsControl1;

        private Popup changeViewPopup;

        private IEExplorerControl _explorerControl;

        /// <summary>
        /// False while the explorer list is in centerViewArea.
        /// </summary>
        private bool transferDetailsIsShown;

        private MPProgressHUDPanel _loadingUIElement;
    }
}
