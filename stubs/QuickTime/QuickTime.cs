// Stand-in for the QuickTime player control (QTOLibrary, QTOControlLib, AxQTOControlLib): a plain
// Windows Forms control that shows the loaded file's name instead of rendering it. Only the
// members iBrowse calls.
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace QTOLibrary
{
    public interface QTMovie
    {
        void Play(object rate);
        void Pause();
        void Stop();
        float Rate { get; }
        bool AudioMute { get; set; }
        int Width { get; }
        int Height { get; }
    }

    public interface QTEventObject
    {
    }
}

namespace QTOControlLib
{
    public enum QTSizingModeEnum
    {
        qtMovieFitsControl
    }

    public enum BorderStylesEnum
    {
        bsNone
    }
}

namespace AxQTOControlLib
{
    using QTOControlLib;
    using QTOLibrary;

    public class AxQTControl : Control
    {
        private string _url;
        private QTMovie _movie;

        public AxQTControl()
        {
            ResizeRedraw = true;
            DoubleBuffered = true;
        }

        /// <summary>
        /// Setting it loads the file: Movie is then a movie for it, or null for an empty url.
        /// </summary>
        public string URL
        {
            get { return _url; }
            set
            {
                _url = value;
                _movie = string.IsNullOrEmpty(value) ? null : new FileMovie();
                Invalidate();
            }
        }

        public QTMovie Movie
        {
            get { return _movie; }
        }

        public QTSizingModeEnum Sizing { get; set; }

        public BorderStylesEnum BorderStyle { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (!string.IsNullOrEmpty(_url))
            {
                TextRenderer.DrawText(e.Graphics, Path.GetFileName(_url), Font, ClientRectangle, ForeColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }
        }

        /// <summary>
        /// Rate is 1 while playing and 0 when paused or stopped. The size is unknown (0), so the
        /// preview keeps its aspect ratio.
        /// </summary>
        private class FileMovie : QTMovie
        {
            public float Rate { get; private set; }

            public bool AudioMute { get; set; }

            public int Width
            {
                get { return 0; }
            }

            public int Height
            {
                get { return 0; }
            }

            public void Play(object rate)
            {
                Rate = 1;
            }

            public void Pause()
            {
                Rate = 0;
            }

            public void Stop()
            {
                Rate = 0;
            }
        }
    }
}
