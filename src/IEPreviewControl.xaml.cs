/*
 * A preview pane that tracks one file system item and fills the embedded media preview control
 * with its title, date and detail rows, then hands the item on for media preview.
 * PreviewFileSystemItem skips the item already shown, judged by reference, while
 * RefreshFileSystemItemPreview reloads only when given that same instance. Both paths go through
 * SetPreviewToFSI. It stores the item, stops running playback and, below the top level, wraps the
 * update in a busy status message.
 */
using IDeviceLibrary;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Win32;

namespace iExplorer
{
	internal partial class IEPreviewControl : UserControl
	{
		/// <summary>
		/// Compared by reference in both public entry points; null means nothing is previewed.
		/// </summary>
		private IEFileSystemItem _currentFSI = null;
		public IEFileSystemItem CurrentFSI { get { return _currentFSI; } }

		public IEMainControl ParentMainControl { set; get; }

		public IEPreviewControl()
		{
			this.InitializeComponent();
			// Gives the child control a back-reference to this pane once the XAML children exist.
			this.ctrl_mediaPreviewControl.SetParentPreviewControl(this);
		}

		/// <summary>
		/// Reads _currentFSI, so it relies on SetPreviewToFSI having already stored a non-null
		/// item.
		/// </summary>
		private void UpdatePreviewLabelsWithFSI()
		{
			IEFileSystemItem fsi = this._currentFSI;
			UpdateTitleTextWithFSI(fsi);
			this.ctrl_mediaPreviewControl.lv_InfoListView.ItemsSource = fsi.GetPreviewDetailsBindingItems();

			// doing a hack to make the GridView columns work like we want
			foreach (GridViewColumn column in this.ctrl_mediaPreviewControl.grd_InfoGrid.Columns)
			{
				// Setting a fixed width and then NaN forces each column to re-measure to its new
				// content; assigning NaN alone when it is already NaN would change nothing.
				column.Width = 0.0;
				column.Width = Double.NaN;
			}

		}

		private void UpdateTitleTextWithFSI(IEFileSystemItem fsi)
		{
			this.ctrl_mediaPreviewControl.tb_BigTitle1.Text = fsi.DisplayName;
			this.ctrl_mediaPreviewControl.tb_BigTitle1.TextAlignment = TextAlignment.Center;
			this.ctrl_mediaPreviewControl.tb_BigTitle2.TextAlignment = TextAlignment.Center;
			this.ctrl_mediaPreviewControl.tb_SmallTitle1.TextAlignment = TextAlignment.Center;
			this.ctrl_mediaPreviewControl.tb_SmallTitle2.TextAlignment = TextAlignment.Center;

			// For every item the image border is hidden and the media area is shown, and only
			// SmallTitle1 stays visible below the big title.
			this.ctrl_mediaPreviewControl.bd_Image.Visibility = Visibility.Collapsed;
			this.ctrl_mediaPreviewControl.grid_MediaViewArea.Visibility = Visibility.Visible;
			this.ctrl_mediaPreviewControl.tb_BigTitle2.Visibility = Visibility.Collapsed;
			this.ctrl_mediaPreviewControl.tb_SmallTitle1.Visibility = Visibility.Visible;
			this.ctrl_mediaPreviewControl.tb_SmallTitle2.Visibility = Visibility.Collapsed;

			this.ctrl_mediaPreviewControl.tb_SmallTitle1.Text = fsi.FileLengthString;
			this.ctrl_mediaPreviewControl.tb_SmallTitle1.Text = fsi.DateModified.ToString();
		}

		private void SetPreviewToFSI(IEFileSystemItem fsi)
		{
			this._currentFSI = fsi;

			// A null item is still stored, but the current labels and playback are left as they
			// were.
			if (_currentFSI != null)
			{
				// Stop any currently playing media files from playing
				this.ctrl_mediaPreviewControl.StopPreviewPlayback();

				// Only show the busy indicator if we're not at the Root level
				string busyStatusMessage = "Loading preview";
				// For example, an item with no parent, or one whose parent is a DeviceBackupRoot,
				// gets no busy message.
				bool showBusyIndicator = ((this._currentFSI.ParentNode != null) && (this._currentFSI.ParentNode.FSIType != FSItemType.DeviceBackupRoot));
				if (showBusyIndicator)
				{
					IEBusyStatusManager.AddBusyStatusMessage(busyStatusMessage);
				}

				// Update our preview labels
				UpdatePreviewLabelsWithFSI();

				// Tell our media preview controller to preview this file system item
				this.ctrl_mediaPreviewControl.PreviewFSI(this._currentFSI);

				// The same message string is removed once PreviewFSI returns, so the message spans
				// the label update and the start of the preview.
				if (showBusyIndicator)
				{
					IEBusyStatusManager.RemoveBusyStatusMessage(busyStatusMessage);
				}
			}
		}
		public void PreviewFileSystemItem(IEFileSystemItem fsi)
		{
			// Ignore situations where we're trying to preview the FSI we're already previewing
			bool previewingFSIAlready = ((this._currentFSI != null) && (object.ReferenceEquals(fsi, this._currentFSI)));
			if (previewingFSIAlready)
			{
				return;
			}
			SetPreviewToFSI(fsi);
		}

		public void RefreshFileSystemItemPreview(IEFileSystemItem fsi)
		{
			// Passing null while nothing is previewed also matches, but SetPreviewToFSI then does
			// nothing.
			bool fsiToPreviewMatchesCurrentPreview = object.ReferenceEquals(fsi, this._currentFSI);

			if (fsiToPreviewMatchesCurrentPreview)
			{
				SetPreviewToFSI(fsi);
			}
		}
	}
}
