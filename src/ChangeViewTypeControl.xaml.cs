/*
 * Provides the popup panel for choosing how the explorer lists items. Each of the five buttons
 * moves the slider to its position, focuses the slider and asks the owning main control to close
 * the popup. The slider's ValueChanged handler is the only place a position becomes an
 * IEExplorerViewMode and reaches the main control through ChangeViewType. Dragging the slider
 * changes the mode live, and the popup closes when the drag ends.
 */
using System.Windows;
using System.Windows.Controls;
using IEExplorerViewMode = iExplorer.Utilities.MPUtilities.IEExplorerViewMode;

namespace iExplorer
{
    /// <summary>
    /// Interaction logic for ChangeViewTypeControl.xaml
    /// </summary>
    internal partial class ChangeViewTypeControl : UserControl
    {
        /// <summary>
        /// With this constructor mainControl stays null, so ValueChanged makes no view change.
        /// </summary>
        public ChangeViewTypeControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// InitializeComponent runs before mainControl is assigned, so any ValueChanged raised
        /// while the XAML loads is skipped by the null check in the handler.
        /// </summary>
        public ChangeViewTypeControl(IEMainControl mainCtrl)
        {
            this.InitializeComponent();
            this.mainControl = mainCtrl;
        }

        /// <summary>
        /// Setting Value raises ValueChanged at once, so the view changes before the popup closes;
        /// if the slider already holds this value, no event fires and only the close happens.
        /// </summary>
        private void btn_LargeIcons_Click(object sender, RoutedEventArgs e)
        {
            this.sli_View.Value = (int)viewTypeSliderValues.LargeIcons;
            this.sli_View.Focus();
            this.mainControl.CloseViewTypePopup();
        }

        private void btn_MediumIcons_Click(object sender, RoutedEventArgs e)
        {
            this.sli_View.Value = (int)viewTypeSliderValues.MediumIcons;
            this.sli_View.Focus();
            this.mainControl.CloseViewTypePopup();
        }

        private void btn_SmallIcons_Click(object sender, RoutedEventArgs e)
        {
            this.sli_View.Value = (int)viewTypeSliderValues.SmallIcons;
            this.sli_View.Focus();
            this.mainControl.CloseViewTypePopup();
        }

        private void btn_Details_Click(object sender, RoutedEventArgs e)
        {
            this.sli_View.Value = (int)viewTypeSliderValues.Details;
            this.sli_View.Focus();
            this.mainControl.CloseViewTypePopup();
        }

        private void btn_Tiles_Click(object sender, RoutedEventArgs e)
        {
            this.sli_View.Value = (int)viewTypeSliderValues.Tiles;
            this.sli_View.Focus();
            this.mainControl.CloseViewTypePopup();
        }

        /// <summary>
        /// The double is cast to the enum by truncation, so a value of 2.6 gives 2, which is
        /// Details; a value outside 1 to 5 falls to default and changes nothing.
        /// </summary>
        private void sli_View_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (this.mainControl != null)
            {
                switch ((viewTypeSliderValues)this.sli_View.Value)
                {
                    case viewTypeSliderValues.Tiles:
                        this.mainControl.ChangeViewType(IEExplorerViewMode.Tiles);
                        return;
                    case viewTypeSliderValues.Details:
                        this.mainControl.ChangeViewType(IEExplorerViewMode.Details);
                        return;
                    case viewTypeSliderValues.SmallIcons:
                        this.mainControl.ChangeViewType(IEExplorerViewMode.SmallIcons);
                        return;
                    case viewTypeSliderValues.MediumIcons:
                        this.mainControl.ChangeViewType(IEExplorerViewMode.MediumIcons);
                        return;
                    case viewTypeSliderValues.LargeIcons:
                        this.mainControl.ChangeViewType(IEExplorerViewMode.LargeIcons);
                        return;
                    default:
                        return;
                }
            }
        }

        /// <summary>
        /// During a drag every value change already switched the view; this only closes the popup
        /// once the thumb is released.
        /// </summary>
        private void sli_View_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            this.mainControl.CloseViewTypePopup();
        }

        private IEMainControl mainControl;

        /// <summary>
        /// Positions start at 1 and run from Tiles to LargeIcons, so reordering these members
        /// changes which slider position selects which mode.
        /// </summary>
        private enum viewTypeSliderValues
        {
            Tiles = 1,
            Details,
            SmallIcons,
            MediumIcons,
            LargeIcons
        }
    }
}
