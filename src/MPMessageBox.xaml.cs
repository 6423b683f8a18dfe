/*
 * A modal dialog: the caller fills the header, body, check box and button texts through write-only
 * setters, then calls Display, which blocks in ShowDialog until a button or the window's close
 * ends it. Afterwards the caller reads Result and IsDontShowChecked. Each button handler sets
 * Result before closing.
 */
using System.Windows;

namespace iExplorer
{
    /// <summary>
    /// A modal message with a header, an optional body, an optional check box and two buttons.
    /// Closing it without a button answers RightButton.
    /// </summary>
    internal partial class MPMessageBox : Window
    {
        public enum UserResponse
        {
            LeftButton,
            RightButton
        }

        public UserResponse Result { get; private set; } = UserResponse.RightButton;

        public MPMessageBox()
        {
            InitializeComponent();
        }

        public string MessageHeaderText
        {
            set { tb_Header.Text = value; }
        }

        public string MessageBodyText
        {
            set
            {
                tb_Body.Text = value;
                // An empty or null body collapses its text block, so a header-only message leaves
                // no gap.
                tb_Body.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public string LeftButtonText
        {
            set { btn_Left.Content = value; }
        }

        public string RightButtonText
        {
            set { btn_Right.Content = value; }
        }

        public bool LeftButtonVisibility
        {
            set { btn_Left.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public string DontShowText
        {
            set
            {
                cb_DontShow.Content = value;
                // Only null hides the check box; an empty string shows a box with no label.
                cb_DontShow.Visibility = value == null ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public bool IsDontShowChecked
        {
            // IsChecked is nullable, so only an explicit true counts as checked.
            get { return cb_DontShow.IsChecked == true; }
        }

        public void RightButtonFocus()
        {
            // As the default button it is pressed by Enter, and focusing it lets Enter reach it at
            // once.
            btn_Right.IsDefault = true;
            btn_Right.Focus();
        }

        public void Display()
        {
            ShowDialog();
        }

        private void btn_Left_Click(object sender, RoutedEventArgs e)
        {
            Result = UserResponse.LeftButton;
            Close();
        }

        private void btn_Right_Click(object sender, RoutedEventArgs e)
        {
            Result = UserResponse.RightButton;
            Close();
        }
    }
}
