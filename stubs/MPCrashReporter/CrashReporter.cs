// Stand-in for the MPCrashReporter crash dialog: shows the exception and the upgrade url in a
// small Windows Forms window with a Close button. It sends nothing anywhere.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MPCrashReporter
{
    public class CrashReporter : Form
    {
        private static readonly object _lock = new object();
        private static CrashReporter _sharedInstance;

        private readonly TextBox _textBox;
        private readonly Label _urlLabel;

        public static CrashReporter SharedInstance
        {
            get
            {
                lock (_lock)
                {
                    if (_sharedInstance == null)
                    {
                        _sharedInstance = new CrashReporter();
                    }
                    return _sharedInstance;
                }
            }
        }

        /// <summary>
        /// Fills SharedInstance; the caller shows it.
        /// </summary>
        public static void SpawnCrashDialog(Exception ex, string upgradeUrl)
        {
            LogViewer.LogException(ex);
            CrashReporter dialog = SharedInstance;
            dialog._textBox.Text = ex == null ? "(no exception)" : ex.ToString();
            dialog._urlLabel.Text = "A newer version may fix this: " + upgradeUrl;
        }

        private CrashReporter()
        {
            Text = "iBrowse has crashed";
            ClientSize = new Size(560, 360);

            _urlLabel = new Label();
            _urlLabel.Dock = DockStyle.Top;
            _urlLabel.Height = 32;

            _textBox = new TextBox();
            _textBox.Multiline = true;
            _textBox.ReadOnly = true;
            _textBox.ScrollBars = ScrollBars.Both;
            _textBox.WordWrap = false;
            _textBox.Dock = DockStyle.Fill;

            Button closeButton = new Button();
            closeButton.Text = "Close";
            closeButton.Dock = DockStyle.Bottom;
            closeButton.DialogResult = DialogResult.OK;
            closeButton.Click += (sender, e) => Close();

            Controls.Add(_textBox);
            Controls.Add(_urlLabel);
            Controls.Add(closeButton);
            AcceptButton = closeButton;
            CancelButton = closeButton;
        }
    }
}
