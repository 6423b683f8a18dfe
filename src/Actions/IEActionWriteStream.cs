using System;
using System.IO;
using System.Threading;

namespace iExplorer.Actions
{
    /// <summary>
    /// Copies a file's cached copy into a stream, e.g. a device file dragged out to Explorer. The
    /// thread that queued it waits on _locker, which is pulsed when the copy ends or is cancelled.
    /// </summary>
    internal class IEActionWriteStream : IEAction
    {
        public object _locker = new object();

        private IEFileSystemItem _fsi;
        private Stream _stream;

        public IEActionWriteStream(IEFileSystemItem fsi, ref Stream stream)
            : base(IEActionType.WriteStream, null)
        {
            _fsi = fsi;
            _stream = stream;
        }

        public override void StartAction()
        {
            try
            {
                FileStream fs = new FileStream(_fsi.CachedFilePath, FileMode.Open, FileAccess.Read);
                fs.CopyTo(_stream);
                fs.Close();
                b_didFinishSuccessfully = true;
            }
            finally
            {
                PulseLocker();
            }
        }

        public override void Cancel()
        {
            _fsi.CancelOperation();
            PulseLocker();
        }

        private void PulseLocker()
        {
            lock (_locker)
            {
                Monitor.PulseAll(_locker);
            }
        }

        // UI Display strings
        public override string BusyStatusMessage
        {
            get
            {
                return String.Format("Copying {0}...", _fsi.DisplayName);
            }
        }

        public override IEFileSystemItem SourceFSI
        {
            get { return _fsi; }
        }

        public override string DisplayPathTextBlock
        {
            get
            {
                if (this.b_isExecuting)
                {
                    return string.Format("Copying {0}...", _fsi.DisplayName);
                }
                else
                {
                    return string.Format("Copied {0}", _fsi.DisplayName);
                }
            }
        }
    }
}
