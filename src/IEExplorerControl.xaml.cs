/*
 * Backs the centre list, which shows the children of one folder item through a filtered
 * ListCollectionView and switches between a details grid and wrapped, templated layouts.
 * SetCurrentParentFSI sets _currentParentFSI and _view. The filter, refresh, context menu and drop
 * handlers all read those two fields, and FilterTextChanged only stores the text and refreshes the
 * view. Renaming happens in a popup: BeginRename places it over the row and remembers the item,
 * and Enter writes the new text to DisplayName after the popup closes. A drag starts from a row
 * once the pointer passes the system drag distance, and dropped items are grouped by transfer kind
 * into one queued action per kind.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using iExplorer.Actions;
using iExplorer.Utilities;
using IEExplorerViewMode = iExplorer.Utilities.MPUtilities.IEExplorerViewMode;

namespace iExplorer
{
    /// <summary>
    /// Interaction logic for IEExplorerControl.xaml: the centre list, showing the children of the
    /// listed folder.
    /// </summary>
    internal partial class IEExplorerControl : UserControl
    {
        /// <summary>
        /// Used only to reach the preview control when exactly one row is selected.
        /// </summary>
        private readonly IEMainControl _mainControl;
        /// <summary>
        /// The panel defined in XAML, saved before UpdateViewType can replace it, so that Details
        /// mode can put it back after a wrap panel.
        /// </summary>
        private readonly ItemsPanelTemplate _stackItemsPanel;
        /// <summary>
        /// Null until SetCurrentParentFSI runs; it is the fallback drop target and the parent
        /// passed to the context menu.
        /// </summary>
        private IEFileSystemItem _currentParentFSI;
        /// <summary>
        /// Null when the listed item has no Children collection, so FilterTextChanged and
        /// RefreshWithFSI must check it.
        /// </summary>
        private ListCollectionView _view;
        /// <summary>
        /// Not reset by SetCurrentParentFSI, so a filter typed for one folder also applies to the
        /// next.
        /// </summary>
        private string _filterText = "";
        /// <summary>
        /// Cleared by EndRename, which is why tb_Rename_KeyDown reads it first.
        /// </summary>
        private IEFileSystemItem _renamingFSI;
        private Point _dragStartPoint;
        /// <summary>
        /// Set only by a press on a row and cleared once a drag begins, so one press starts at most
        /// one drag.
        /// </summary>
        private bool _mayStartDrag;

        public IEExplorerControl(IEMainControl mainControl)
        {
            this._mainControl = mainControl;
            this.InitializeComponent();
            // Captured right after InitializeComponent, because the UpdateViewType call below
            // already reads it.
            this._stackItemsPanel = this.lv_Items.ItemsPanel;
            // One menu shared with other views; its items are filled from the selection each time
            // it opens.
            this.lv_Items.ContextMenu = IEContextMenuManager.SharedFSIContextMenu;
            this.UpdateViewType(IEExplorerViewMode.Details);
        }

        public void SetCurrentParentFSI(IEFileSystemItem fsi)
        {
            // The view follows the collection while the children load. A file has no children and
            // lists nothing. The filter text is kept.
            this._currentParentFSI = fsi;
            ObservableCollection<IEFileSystemItem> children = fsi.Children;
            this._view = children == null ? null : new ListCollectionView(children) { Filter = this.FilterFSI };
            // A null view clears the list.
            this.lv_Items.ItemsSource = this._view;
        }

        public void RefreshWithFSI(IEFileSystemItem fsi)
        {
            // A rename changes a name without a change notice, so the rows are built again. A
            // folder whose children list was created after it was listed is listed again.
            if (fsi == null || this._currentParentFSI == null || (fsi != this._currentParentFSI && fsi.ParentNode != this._currentParentFSI))
            {
                return;
            }
            // If Children is still null, SetCurrentParentFSI runs again and the list stays empty.
            if (this._view == null || this._view.SourceCollection != this._currentParentFSI.Children)
            {
                this.SetCurrentParentFSI(this._currentParentFSI);
            }
            else
            {
                this._view.Refresh();
            }
        }

        public void UpdateViewType(IEExplorerViewMode viewMode)
        {
            // Details lists the rows in the grid. The other modes wrap templated items, and the
            // icon template reads its size from Tag.
            bool isDetails = viewMode == IEExplorerViewMode.Details;
            // With View null, the ListView lays items out through ItemsPanel and ItemTemplate
            // instead of grid columns.
            this.lv_Items.View = isDetails ? this.gv_Details : null;
            this.lv_Items.ItemsPanel = isDetails ? this._stackItemsPanel : (ItemsPanelTemplate)this.Resources["wrapPanelTemplate"];
            this.lv_Items.ItemTemplate = isDetails ? null : (DataTemplate)this.Resources[viewMode == IEExplorerViewMode.Tiles ? "tileTemplate" : "iconTemplate"];
            // SmallIcons gives 32, MediumIcons gives 64, and every other mode, Tiles and Details
            // included, gives 128.
            this.lv_Items.Tag = viewMode == IEExplorerViewMode.SmallIcons ? 32.0 : viewMode == IEExplorerViewMode.MediumIcons ? 64.0 : 128.0;
            // Disabling horizontal scrolling bounds the wrap panel to the list's width, so items
            // wrap instead of running on to the right.
            ScrollViewer.SetHorizontalScrollBarVisibility(this.lv_Items, isDetails ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled);
        }

        public void FilterTextChanged(string text)
        {
            this._filterText = text;
            if (this._view != null)
            {
                // Refresh runs FilterFSI again on every item; with no view the text is only stored
                // for the next folder.
                this._view.Refresh();
            }
        }

        private bool FilterFSI(object item)
        {
            // Empty text shows every row; otherwise the name must hold the text, ignoring case.
            string name = ((IEFileSystemItem)item).DisplayName ?? "";
            // Both sides are lower-cased, so typing "PNG" tests "photo.png" against "*png*".
            return String.IsNullOrEmpty(this._filterText) || MPUtilities.CompareWildcard(name.ToLower(), "*" + this._filterText.ToLower() + "*");
        }

        private List<IEFileSystemItem> SelectedFSIs()
        {
            return this.lv_Items.SelectedItems.Cast<IEFileSystemItem>().ToList();
        }

        /// <summary>
        /// Returns the item of the row that holds element, or null when element is not in a row
        /// (scroll bars, column headers, the empty area).
        /// </summary>
        private IEFileSystemItem FSIUnder(object element)
        {
            // ContainerFromElement walks up from the hit element to the ListViewItem around it; a
            // source that is not a DependencyObject counts as no row.
            ListViewItem row = element is DependencyObject ? this.lv_Items.ContainerFromElement((DependencyObject)element) as ListViewItem : null;
            return row == null ? null : row.Content as IEFileSystemItem;
        }

        private void OpenIfFolder(IEFileSystemItem fsi)
        {
            if (fsi != null && fsi.IsDirectory)
            {
                fsi.Action_Open();
            }
        }

        private void lv_Items_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The preview changes only for a single selection; clearing the selection or selecting
            // several leaves it as it was.
            if (this.lv_Items.SelectedItems.Count == 1)
            {
                this._mainControl.previewControl.PreviewFileSystemItem((IEFileSystemItem)this.lv_Items.SelectedItem);
            }
        }

        private void lvi_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            this.OpenIfFolder(((ListViewItem)sender).Content as IEFileSystemItem);
        }

        private void lv_Items_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter and F2 act only when exactly one row is selected.
            if (this.lv_Items.SelectedItems.Count != 1)
            {
                return;
            }
            IEFileSystemItem fsi = (IEFileSystemItem)this.lv_Items.SelectedItem;
            if (e.Key == Key.Enter)
            {
                this.OpenIfFolder(fsi);
                e.Handled = true;
            }
            else if (e.Key == Key.F2 && fsi.CanBeRenamed)
            {
                this.BeginRename(fsi);
                e.Handled = true;
            }
        }

        private void lv_Items_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            IEContextMenuManager.UpdateContextMenuWithFSI(this.SelectedFSIs(), this._currentParentFSI);
        }

        #region Rename in place

        private void BeginRename(IEFileSystemItem fsi)
        {
            // With no generated row for the item there is nothing to place the popup on, so the
            // rename does not start.
            ListViewItem row = this.lv_Items.ItemContainerGenerator.ContainerFromItem(fsi) as ListViewItem;
            if (row == null)
            {
                return;
            }
            this._renamingFSI = fsi;
            this.tb_Rename.Text = fsi.DisplayName;
            this.pop_Rename.PlacementTarget = row;
            // The edit box takes the row's full width.
            this.pop_Rename.Width = row.ActualWidth;
            this.pop_Rename.IsOpen = true;
        }

        private void pop_Rename_Opened(object sender, EventArgs e)
        {
            this.tb_Rename.Focus();
            // All text is selected, so typing replaces the whole name.
            this.tb_Rename.SelectAll();
        }

        private void tb_Rename_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter && e.Key != Key.Escape)
            {
                return;
            }
            // Enter and Escape both end the edit; only Enter keeps the typed text.
            e.Handled = true;
            IEFileSystemItem fsi = this._renamingFSI;
            UIElement row = (UIElement)this.pop_Rename.PlacementTarget;
            // EndRename may run a second time from LostKeyboardFocus once focus moves; it only
            // clears a field and closes the popup, so running it twice changes nothing more.
            this.EndRename();
            row.Focus();
            if (e.Key == Key.Enter && fsi != null)
            {
                // The setter checks the name and queues the rename.
                fsi.DisplayName = this.tb_Rename.Text;
            }
        }

        private void tb_Rename_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Clicking or tabbing away ends the rename and discards the text.
            this.EndRename();
        }

        private void EndRename()
        {
            this._renamingFSI = null;
            this.pop_Rename.IsOpen = false;
        }

        #endregion

        #region Drag and drop

        private void lv_Items_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A drag starts only from a row.
            this._dragStartPoint = e.GetPosition(this.lv_Items);
            // A press on a scroll bar, header or empty space turns dragging off until the next
            // press.
            this._mayStartDrag = this.FSIUnder(e.OriginalSource) != null;
        }

        private void lv_Items_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            Vector moved = e.GetPosition(this.lv_Items) - this._dragStartPoint;
            // Both moves must stay under the minimum to wait: with a minimum of 4, a move of 3
            // across and 2 down waits, while 5 across starts the drag.
            if (!this._mayStartDrag || e.LeftButton != MouseButtonState.Pressed
                || (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance))
            {
                return;
            }
            // Cleared before the drag so later mouse moves during this press do nothing.
            this._mayStartDrag = false;
            List<IEFileSystemItem> selected = this.SelectedFSIs();
            if (selected.Count > 0)
            {
                IEDragObject.BeginFSIDrag(this, selected, selected.Count);
            }
        }

        /// <summary>
        /// The folder row under the pointer, else the listed folder; null when that takes no drop.
        /// </summary>
        private IEFileSystemItem DropTargetFSI(DragEventArgs e)
        {
            IEFileSystemItem target = this.FSIUnder(e.OriginalSource);
            // A file row or empty space falls back to the listed folder, so a drop on a file goes
            // into the folder that holds it.
            if (target == null || !target.IsDirectory)
            {
                target = this._currentParentFSI;
            }
            return target != null && target.AcceptsDrop ? target : null;
        }

        private void lv_Items_DragOver(object sender, DragEventArgs e)
        {
            // The program's own row format or Explorer's FileDrop is needed; any other data shows
            // the no-drop cursor.
            bool hasSources = e.Data.GetDataPresent(IEDragObject.CFSTR_FSI_HASH_ARRAY) || e.Data.GetDataPresent(DataFormats.FileDrop);
            e.Effects = hasSources && this.DropTargetFSI(e) != null ? DragDropEffects.Copy : DragDropEffects.None;
            // Marked handled so the effect chosen here is the one shown.
            e.Handled = true;
        }

        private void lv_Items_Drop(object sender, DragEventArgs e)
        {
            IEFileSystemItem target = this.DropTargetFSI(e);
            if (target == null)
            {
                return;
            }
            // Marked handled only when a target accepts the drop.
            e.Handled = true;
            List<IEFileSystemItem> sources = new List<IEFileSystemItem>();
            // The program's own format is checked first, so if both formats are present the
            // FileDrop paths are ignored.
            if (e.Data.GetDataPresent(IEDragObject.CFSTR_FSI_HASH_ARRAY))
            {
                // Rows dragged from this program come back as the items themselves.
                MemoryStream hashStream = e.Data.GetData(IEDragObject.CFSTR_FSI_HASH_ARRAY) as MemoryStream;
                if (hashStream != null)
                {
                    // Entries that convert to null are left out.
                    sources.AddRange(IEDragObject.ConvertFSIHashArrayDataToList(hashStream).Where(fsi => fsi != null));
                }
            }
            else if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                foreach (string path in (string[])e.Data.GetData(DataFormats.FileDrop))
                {
                    // Each dropped path becomes a local item with no parent node.
                    sources.Add(new IELocalFSI(null, path, true, true));
                }
            }
            // One action is queued for each kind of transfer.
            bool wantsCopy = (e.KeyStates & DragDropKeyStates.ControlKey) != 0;
            // For example, three sources whose types come out Move, Move and Copy make two calls:
            // one with two items, one with one.
            foreach (IGrouping<IETransferActionType, IEFileSystemItem> kind in sources.GroupBy(source => target.GetTransferActionTypeWithFSI(source, wantsCopy)))
            {
                IEAction.AddTransferActionWithSourceArray(kind.ToList(), target, kind.Key);
            }
        }

        #endregion
    }
}
