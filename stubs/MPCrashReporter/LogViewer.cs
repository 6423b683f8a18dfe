// Stand-in for the MPCrashReporter event log: keeps the log in memory, writes each line to the
// console and shows the log in a small Windows Forms window. Only the members iBrowse calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace MPCrashReporter
{
    public enum LogLevel
    {
        Standard
    }

    public enum EventLogEntryType
    {
        Error
    }

    /// <summary>
    /// Logging works from any thread and never creates the window; SharedInstance is made on
    /// first use.
    /// </summary>
    public class LogViewer : Form
    {
        private static readonly object _lock = new object();
        private static readonly List<string> _lines = new List<string>();
        private static LogViewer _sharedInstance;

        private readonly TextBox _textBox;
        // Lines of _lines already in the text box; read and written on the UI thread only.
        private int _shownCount;

        public static LogViewer SharedInstance
        {
            get
            {
                lock (_lock)
                {
                    if (_sharedInstance == null)
                    {
                        _sharedInstance = new LogViewer();
                    }
                    return _sharedInstance;
                }
            }
        }

        public static void LogEvent(string text)
        {
            AddLine("Info", text);
        }

        public static void LogEvent(int level, string text)
        {
            AddLine(level == 0 ? "Normal" : level == 1 ? "Error" : "Level " + level, text);
        }

        public static void LogEvent(LogLevel level, string text)
        {
            AddLine(level.ToString(), text);
        }

        public static void LogEvent(EventLogEntryType level, string text)
        {
            AddLine(level.ToString(), text);
        }

        public static void LogException(Exception ex)
        {
            AddLine("Exception", ex == null ? "(null)" : ex.ToString());
        }

        private static void AddLine(string level, string text)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, text);
            LogViewer viewer;
            lock (_lock)
            {
                _lines.Add(line);
                viewer = _sharedInstance;
            }
            Console.WriteLine(line);

            if (viewer != null && viewer.IsHandleCreated)
            {
                try
                {
                    viewer.BeginInvoke(new MethodInvoker(viewer.ShowNewLines));
                }
                catch (InvalidOperationException)
                {
                    // The window's handle went away meanwhile; it catches up when shown again.
                }
            }
        }

        private LogViewer()
        {
            Text = "Event Log";
            ClientSize = new Size(640, 400);
            _textBox = new TextBox();
            _textBox.Multiline = true;
            _textBox.ReadOnly = true;
            _textBox.ScrollBars = ScrollBars.Both;
            _textBox.WordWrap = false;
            _textBox.Dock = DockStyle.Fill;
            Controls.Add(_textBox);
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible)
            {
                ShowNewLines();
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // Closed by the user, the window only hides so it can be shown again.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        }

        private void ShowNewLines()
        {
            string[] newLines;
            lock (_lock)
            {
                newLines = _lines.GetRange(_shownCount, _lines.Count - _shownCount).ToArray();
                _shownCount = _lines.Count;
            }
            if (newLines.Length > 0)
            {
                _textBox.AppendText(string.Join(Environment.NewLine, newLines) + Environment.NewLine);
            }
        }
    }
}
