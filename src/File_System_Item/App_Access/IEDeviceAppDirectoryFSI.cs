/*
 * Presents an app's container as a tree row backed by a device path. It reuses the path-based row
 * behavior of its base class and uses the app's cached image as its icon, with a bundled image as
 * the fallback. It always reports itself as top-most and never allows renaming or removal. The
 * access type, fixed at construction, decides whether the row is a directory and whether it
 * reports a size; with no access it does neither.
 */
#region Using Directives

using System;

using System.Windows;
using System.Windows.Media.Imaging;

using IDeviceLibrary;

#endregion

namespace iExplorer.File_System_Item.App_Access {
	//This FSI represents an actual row in iBrowser's Outline view.
	internal class IEDeviceAppDirectoryFSI : IEDevicePathFSI {
		public IEDeviceAppDirectoryFSI(IEFileSystemItem parentFSI, IDPathInfo pathInfo, string dispName, AppAccessType accessType)
			: base(parentFSI, pathInfo, dispName) {
				// The setter is private, so IsDirectory and FileLength keep giving the same answer
				// for the whole life of the row.
				this.AccessType = accessType;
		}

		#region special image

		public override string SpecialIconPath {
			get {
				return Device.AppImageCachedPath(this.Service);
			}
		}

		public override void CreateThumbnail() {
			// The returned path is discarded here. The status is then set to Loaded, which the
			// SpecialIconStatus getter below returns directly.
			Device.AppImageCachedPath(this.Service);
			_specialIconStatus = IESpecialIconStatus.Loaded;
		}

		private static BitmapImage FallbackIconImage;
		/// <summary>
		/// Runs once per process, so every row shares one image. OnLoad caching reads the file
		/// during EndInit, and decoding is capped at 256 pixels wide.
		/// </summary>
		static IEDeviceAppDirectoryFSI() {
			string FallbackIconRelativePath = "/Images/Custom Folder Images/AppIcon.png";
			Uri uri = new Uri("pack://application:,,,/iBrowse;component" + FallbackIconRelativePath);
			FallbackIconImage = new BitmapImage();
			FallbackIconImage.BeginInit();
			FallbackIconImage.CacheOption = BitmapCacheOption.OnLoad;
			FallbackIconImage.UriSource = uri;
			FallbackIconImage.CreateOptions |= BitmapCreateOptions.IgnoreColorProfile;
			FallbackIconImage.DecodePixelWidth = 256;
			FallbackIconImage.EndInit();
		}
		#endregion

		internal override bool IsTopMostType() {
			return true;
		}

		public override bool CanBeRenamed {
			get { return false; }
		}

		internal override bool CanBeRemoved {
			get { return false; }
		}

		public override IESpecialIconStatus SpecialIconStatus {
			get {
				// Returns the stored field directly instead of going through the base getter.
				return _specialIconStatus;
			}
			set {
				base.SpecialIconStatus = value;
			}
		}

        internal override bool IsDirectory {
            get {
                return (this.AccessType != AppAccessType.None);
            }
        }

        public override BitmapImage FallbackIcon {
        	get {
				return FallbackIconImage;
        	}
        }

        public override ulong? FileLength {
        	get {
				if(this.AccessType == AppAccessType.None) {
					return null;
				}
				return base.FileLength;
        	}
        }


        public AppAccessType AccessType {
        	get;
        	private set;
        }

	}
}
