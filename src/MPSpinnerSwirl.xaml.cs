using System.Windows;

namespace iExplorer
{
    /// <summary>
    /// Interaction logic for MPSpinnerSwirl.xaml
    /// </summary>
	internal partial class MPSpinnerSwirl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// All visuals come from the XAML. There is no state in code.
        /// </summary>
        public MPSpinnerSwirl()
        {
            this.InitializeComponent();
        }
    }
}
