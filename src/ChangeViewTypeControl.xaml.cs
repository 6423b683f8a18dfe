using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using iExplorer.Utilities;
using IEExplorerViewMode = iExplorer.Utilities.MPUtilities.IEExplorerViewMode;

namespace iExplorer
{
    /// <summary>
    /// Interaction logic for ChangeViewTypeControl.xaml
    /// </summary>
    internal partial class ChangeViewTypeControl : UserControl
    {
        public ChangeViewTypeControl()
        {
            this.InitializeComponent();
        }

        public ChangeViewTypeControl(IEMainControl mainCtrl)
        {
            this.InitializeComponent();
            this.mainControl = mainCtrl;
        }

        private void btn_LargeIcons_Click(object sender, RoutedEventArgs e)
        {
            this.sli_View.Value = 5.0;
            this.sli_View.Focus();
            this.mainControl.CloseViewTypePopup();
        }

        private void btn_MediumIcons_Click(object sender, RoutedEventArgs e)
        {
            this.sli_View.Value = 4.0;
            this.sli_View.Focus();
            this.mainControl.CloseViewTypePopup();
        }

        private void btn_SmallIcons_Click(object sender, RoutedEventArgs e)
        {
            this.sli_View.Value = 3.0;
            this.sli_View.Focus();
            this.mainControl.CloseViewTypePopup();
        }

        private void btn_Details_Click(object sender, RoutedEventArgs e)
        {
            this.sli_View.Value = 2.0;
            this.sli_View.Focus();
            this.mainControl.CloseViewTypePopup();
        }

        private void btn_Tiles_Click(object sender, RoutedEventArgs e)
        {
            this.sli_View.Value = 1.0;
            this.sli_View.Focus();
            this.mainControl.CloseViewTypePopup();
        }

        private void sli_View_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (this.mainControl != null)
            {
                switch ((int)this.sli_View.Value)
                {
                    case 1:
                        this.mainControl.ChangeViewType(IEExplorerViewMode.Tiles);
                        return;
                    case 2:
                        this.mainControl.ChangeViewType(IEExplorerViewMode.Details);
                        return;
                    case 3:
                        this.mainControl.ChangeViewType(IEExplorerViewMode.SmallIcons);
                        return;
                    case 4:
                        this.mainControl.ChangeViewType(IEExplorerViewMode.MediumIcons);
                        return;
                    case 5:
                        this.mainControl.ChangeViewType(IEExplorerViewMode.LargeIcons);
                        return;
                    default:
                        return;
                }
            }
        }

        private void sli_View_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            this.mainControl.CloseViewTypePopup();
        }

        private IEMainControl mainControl;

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
