/*
 * A progress panel whose only behavior beyond its XAML is replacing the Content of its base status
 * label with a string supplied by the caller.
 */
using iExplorer;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace iExplorer
{
    /// <summary>
    /// Interaction logic for MPProgressHUDPanel.xaml
    /// </summary>
    internal partial class MPProgressHUDPanel : System.Windows.Controls.UserControl
    {
        public MPProgressHUDPanel()
        {
            this.InitializeComponent();
        }

        public void SetStatusText(string statusText)
        {
            this.lbl_BaseStatus.Content = statusText;
        }
    }
}
