/*
 * Previews a file-system item inside a WPF user control: images are shown in an image element,
 * while video, audio and voicemail play in an AxQTControl player hosted through a
 * WindowsFormsHost. PreviewFSI is the entry point. It stores the item, sets the icons and info
 * panels, picks a preview type from the file name, and then does one of two things: it starts a
 * background thread that loads the cached copy and calls PreviewFSI again, or it loads the already
 * cached file straight into the player or the image. SetMediaElementVisible and the view-area size
 * handler share _isAudioPreview and _aspectRatio, which tie the view area's height to its width.
 * The play button toggles _isMediaPlaying, and ResetMediaControls puts it back to the stopped
 * state.
 */
using Odyssey.Controls;
using QTOControlLib;
using QTOLibrary;
using MPCrashReporter;
using AxQTOControlLib;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Reflection;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using iExplorer.File_System_Item.App_Access;
using iExplorer.Utilities;
using System.Threading;
using System.Windows.Media.Effects;

namespace iExplorer
{
    /// <summary>
    /// Interaction logic for IEMediaPreviewControl.xaml
    /// </summary>
    partial class IEMediaPreviewControl : UserControl
    {
        /// <summary>
        /// LoadCachedFileForPreview skips files at or above this size, which is 157,286,400 bytes.
        /// </summary>
        const ulong MAX_PREVIEW_SIZE = 150 * 1024 * 1024; // 150mb

        /// <summary>
        /// Tells whether the play button is in its pause state. BeginPreviewPlayback flips it and
        /// ResetMediaControls clears it, whether or not a movie is loaded.
        /// </summary>
        private bool _isMediaPlaying = false;
        private IEPreviewControl parentPreviewControl;
        /// <summary>
        /// Height divided by width for the view area. With the default of 0.6, an area 500 pixels
        /// wide is made 300 pixels tall. PreviewFSI replaces it with the movie's or the image's own
        /// ratio.
        /// </summary>
        private double _aspectRatio = 0.6f;
        /// <summary>
        /// Host placed in grid_MediaViewArea that carries qtCtrl, so the visibility and alignment
        /// set on it apply to the player.
        /// </summary>
        public System.Windows.Forms.Integration.WindowsFormsHost qtHost;
        public AxQTControl qtCtrl;

        /// <summary>
        /// Guards grid_MediaViewArea_SizeChanged against re-entering itself while it is assigning
        /// the height.
        /// </summary>
        bool _settingMVASize = false;

        /// <summary>
        /// Set while audio is previewed, so the view area keeps its 20-pixel strip.
        /// </summary>
        bool _isAudioPreview = false;

        /// <summary>
        /// The item last passed to PreviewFSI. The background loader reads this field rather than a
        /// parameter, so a newer PreviewFSI call changes which item the loader previews.
        /// </summary>
        IEFileSystemItem _currentFSI;

        public IEMediaPreviewControl()
        {
            // The player's host is added to the view area and the size handler is hooked up. The
            // player is docked to fill the host, so it follows the host's size. The timeline
            // slider gets a 0 to 1 range.
            InitializeComponent();
            qtHost = new System.Windows.Forms.Integration.WindowsFormsHost();

            grid_MediaViewArea.SizeChanged += grid_MediaViewArea_SizeChanged;

            grid_MediaViewArea.Children.Add(qtHost);

            qtCtrl = new AxQTControl();
            qtCtrl.Dock = System.Windows.Forms.DockStyle.Fill;
            qtHost.Child = qtCtrl;

            sli_Timeline.Minimum = 0;
            sli_Timeline.Maximum = 1;
        }

        void Movie_QTEvent(int EventClass, int EventID, int Flags, QTEventObject EventObject, ref bool Cancel)
        {
            // Writes the event object's text to the console.
            Console.WriteLine(EventObject.ToString());
        }

        private void grid_MediaViewArea_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Sets the height from the width: 20 pixels for audio, otherwise ActualWidth ×
            // _aspectRatio, so 400 × 0.75 gives 300. PreviewFSI and SetMediaElementVisible also
            // call this directly with null arguments after changing the ratio or the preview type.
            // Dispatcher.Invoke blocks until the assignment is done, so the guard is cleared only
            // afterwards.
            if (!this._settingMVASize)
            {
                this._settingMVASize = true;
                this.Dispatcher.Invoke(new Action(() => {
                    grid_MediaViewArea.Height = _isAudioPreview ? 20 : grid_MediaViewArea.ActualWidth * _aspectRatio;
                }));
                this._settingMVASize = false;
            }
        }

        private void mediaElement_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // Reports the failure to the user in a dialog that shows the exception's message.
            MessageBox.Show(string.Format("Unable to open file for a preview. {0}", e.ErrorException.Message));
        }

        internal void SetParentPreviewControl(IEPreviewControl parent)
        {
            // Stores the owning preview control.
            this.parentPreviewControl = parent;
        }

        private void Element_MediaOpened(object sender, EventArgs e)
        {
        }

        private void SeekToMediaPosition(object sender, RoutedPropertyChangedEventArgs<double> args)
        {
            // Sizes the hosted player to the view area's Height and Width properties, cut to whole
            // pixels.
            qtCtrl.Width = (int)grid_MediaViewArea.Width;
            qtCtrl.Height = (int)grid_MediaViewArea.Height;
        }

        private void timelinePosition_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
        }

        private void timelinePosition_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
        }

        private void btn_Play_Click(object sender, RoutedEventArgs e)
        {
            BeginPreviewPlayback();
        }

        /// <summary>
        /// When the flag says playing, pauses the movie and shows the play style; otherwise starts
        /// the movie and shows the pause style. The flag flips even when no movie is loaded, so the
        /// button still alternates. Play receives Missing.Value so that the COM call uses the
        /// default for its optional argument.
        /// </summary>
        public void BeginPreviewPlayback()
        {
            if (_isMediaPlaying)
            {
                if (qtCtrl.Movie != null)
                    qtCtrl.Movie.Pause();
                btn_Play.Style = btn_Play.FindResource("mediaPreviewPlayButtonStyle") as System.Windows.Style;
            }
            else
            {
                if (qtCtrl.Movie != null)
                    qtCtrl.Movie.Play(System.Reflection.Missing.Value);
                btn_Play.Style = btn_Play.FindResource("mediaPreviewPauseButtonStyle") as System.Windows.Style;
            }
            _isMediaPlaying = !_isMediaPlaying;
        }

        public void StopPreviewPlayback()
        {
            // Stops the movie only when the player exists, its host is visible and the movie's
            // Rate is above zero. Reading Movie sits inside the try, so a COM failure is logged,
            // and the stop in finally acts on whatever movie was fetched before the failure. The
            // playing flag and the button style are left as they are.
            QTMovie m = null;
            try
            {
                if(qtCtrl != null)
                {
                    if (qtHost.IsVisible)
                    {
                        m = qtCtrl.Movie;
                    }
                }
            }
            catch(Exception ex)
            {
                LogViewer.LogException(ex);
            }
            finally
            {
                if (m != null && m.Rate > 0)
                    m.Stop();
            }
        }

        private void btn_ToggleMute_Click(object sender, RoutedEventArgs e)
        {
            // Reads qtCtrl.Movie without a null check, so this handler expects a movie to be
            // loaded. The speaker icon is shown while sound is on and the muted icon while it is
            // off.
            qtCtrl.Movie.AudioMute = !qtCtrl.Movie.AudioMute;
            if (!qtCtrl.Movie.AudioMute)
                img_ToggleMute.Source = new BitmapImage(new Uri("pack://application:,,,/Images/Media Preview/audio.png"));
            else
                img_ToggleMute.Source = new BitmapImage(new Uri("pack://application:,,,/Images/Media Preview/muteaudio.png"));
        }

        /// <summary>
        /// Runs on the thread started by PreviewFSI. Only files of more than zero bytes and below
        /// MAX_PREVIEW_SIZE are loaded.
        /// </summary>
        private void LoadCachedFileForPreview()
        {
            if (_currentFSI.FileLength < MAX_PREVIEW_SIZE && _currentFSI.FileLength != null && _currentFSI.FileLength > 0)
            {
                // Reading CachedFilePath is what has to leave CachedFilePathIsLoaded true. If it
                // stayed false, the PreviewFSI call below would start yet another loader thread.
                _ = _currentFSI.CachedFilePath;
                PreviewFSI(_currentFSI);
            }
        }

        private void ResetMediaControls()
        {
            // The flag is cleared at once, while the button style and slider reset are queued to
            // the UI thread, because PreviewFSI can run on the loader thread.
            _isMediaPlaying = false;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                btn_Play.Style = btn_Play.FindResource("mediaPreviewPlayButtonStyle") as Style;
                sli_Timeline.Value = 0;
            }));
        }

        //This is the public facing preview method where the actual FSI is getting set.
        public void PreviewFSI(IEFileSystemItem fsi)
        {
            // Can run on the UI thread or on the loader thread, so every change to the UI goes
            // through the Dispatcher. Directories get only their icons and a layout based on their
            // name.
            _currentFSI = fsi;

            //Preview the appropriate icons
            this.Dispatcher.Invoke(new Action(() =>
            {
                // Invoke blocks, so both images and the panel choice are set before the preview
                // type is worked out.
                imageElement.Source = fsi.DisplayImage;
                img_DisplayImage.Source = fsi.DisplayImage;

                //Set property for App Access None
                IEDeviceAppDirectoryFSI devFSI = fsi as IEDeviceAppDirectoryFSI;

                // For an app directory whose access type is None, the app-access panel replaces
                // the info list.
                if(devFSI != null && devFSI.AccessType == AppAccessType.None)
                {
                    lv_InfoListView.Visibility = System.Windows.Visibility.Collapsed;
                    pnlAppAccess.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    lv_InfoListView.Visibility = System.Windows.Visibility.Visible;
                    pnlAppAccess.Visibility = System.Windows.Visibility.Collapsed;
                }
            }));
            
            // The first type comes from the device path's name, so the view area is laid out
            // before any cached copy exists.
            IEPreviewType pt = MPUtilities.PreviewTypeWithFileName(fsi.DOSPath);
            
            ResetMediaControls();
            SetMediaElementVisible(pt);
            // Files whose cached path is not yet loaded get a loader thread that is never joined.
            // That thread calls back into this method once the copy has been read.
            if (fsi.IsDirectory || (fsi.CachedFilePathIsLoaded == false))
            {
                if (fsi.IsDirectory == false)
                {
                    Thread t = new Thread(new ThreadStart(LoadCachedFileForPreview));
                    t.Start();
                }
            }
            else
            {
                if (fsi.CachedFilePath != null)
                {
                    // Type and layout are worked out again from the cached copy's own name.
                    pt = MPUtilities.PreviewTypeWithFileName(fsi.CachedFilePath);
                    ResetMediaControls();

                    SetMediaElementVisible(pt);
                    
                    switch (pt)
                    {    
                        case IEPreviewType.Video:
                        case IEPreviewType.Audio:
                        case IEPreviewType.Voicemail:
                            // The path is captured now, so the queued action uses this value even
                            // if the item changes later.
                            string newPath = fsi.CachedFilePath;
                            if (!String.IsNullOrEmpty(newPath))
                            {
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    try
                                    {
                                        // Setting URL loads the movie. A 1920×1080 movie gives
                                        // 1080 / 1920 = 0.5625, so an area 640 pixels wide becomes
                                        // 360 tall. When Height is 0, as with audio, the earlier
                                        // ratio is kept. Errors are only logged, not shown to the
                                        // user.
                                        qtCtrl.URL = newPath;
                                        if (qtCtrl.Movie.Height > 0)
                                            _aspectRatio = ((double)( qtCtrl.Movie.Height) / (double)( qtCtrl.Movie.Width));
                                        grid_MediaViewArea_SizeChanged(null, null);

                                    }
                                    catch (Exception ex)
                                    {
                                        LogViewer.LogEvent(LogLevel.Standard, string.Format("Caught exception in PreviewFSI() - {0}", ex.ToString()));
                                    }
                                }));

                            }
                            break;
                        default:
                            //default is an image.
                            this.Dispatcher.BeginInvoke(new Action(() => { 
                                try {
                                    // Divides the image's Height by its Width, both doubles. An
                                    // exception here, such as from a null image, is logged, and
                                    // the old ratio and image stay in place.
                                    _aspectRatio = fsi.DisplayImage.Height / fsi.DisplayImage.Width;
                                    imageElement.Source = fsi.DisplayImage;
                                    grid_MediaViewArea_SizeChanged(null, null);
                                }
                                catch (Exception ex)
                                {
                                    MPCrashReporter.LogViewer.LogException(ex);
                                }
                            }));
                            break;
                    }
                }
            }
        }

        private void SetMediaElementVisible(IEPreviewType pt)
        {
            // Queues the layout for the preview type on the UI thread. _isAudioPreview is set
            // before the size handler is called, so audio and voicemail get the 20-pixel strip and
            // every other type gets the ratio height. The media-controls grid is collapsed for
            // every type.
            System.Console.WriteLine("_SetMediaElementVisible( **  {0}  ** )", pt.ToString());
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                _isAudioPreview = (pt == IEPreviewType.Audio || pt == IEPreviewType.Voicemail);
                grid_MediaViewArea_SizeChanged(null, null);
                switch (pt)
                {
                    case IEPreviewType.Video: //video
                        ResetMediaControls();

                        // Video: the image is hidden and the player fills the whole area, scaled
                        // to fit without a border.
                        imageElement.Visibility = System.Windows.Visibility.Hidden;
                        qtHost.Visibility = System.Windows.Visibility.Visible;
                        grid_MediaControls.Visibility = System.Windows.Visibility.Collapsed; //WPF Media Element controls

                        qtCtrl.Sizing = QTOControlLib.QTSizingModeEnum.qtMovieFitsControl;
                        qtCtrl.BorderStyle = QTOControlLib.BorderStylesEnum.bsNone;
                        qtHost.VerticalAlignment = VerticalAlignment.Stretch;
                        break;
                    case IEPreviewType.Audio: //audio
                    case IEPreviewType.Voicemail: //audio
                        // Audio: the player sits at the bottom of the 20-pixel strip while the
                        // image stays visible.
                        qtHost.VerticalAlignment = VerticalAlignment.Bottom;
                        grid_MediaViewArea.Height = 20;
                        qtHost.Visibility = System.Windows.Visibility.Visible;

                        imageElement.Visibility = System.Windows.Visibility.Visible;
                        grid_MediaControls.Visibility = System.Windows.Visibility.Collapsed; //WPF Media Element controls
                        break;
                    default: //image
                        // Any other type is treated as an image, and the player is hidden.
                        qtHost.Visibility = System.Windows.Visibility.Hidden;

                        grid_MediaControls.Visibility = System.Windows.Visibility.Collapsed; //WPF Media Element controls

                        imageElement.Visibility = System.Windows.Visibility.Visible;
                        break;
                }
            }));
        }

        private void btnAppAccessHelp_Click(object sender, RoutedEventArgs e)
        {
            // Process.Start hands the address to the shell, which opens it in the default handler
            // for web links.
            string url = "http://support.example/customer/portal/articles/1943075";
            System.Diagnostics.Process.Start(url);
        }
    }
}
