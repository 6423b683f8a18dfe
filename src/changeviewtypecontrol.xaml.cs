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
        // Token: 0x060006F3 RID: 1779 RVA: 0x0002F376 File Offset: 0x0002D576
        public ChangeViewTypeControl()
        {
            this.InitializeComponent();
        }

        // Token: 0x060006F4 RID: 1780 RVA: 0x0002F384 File Offset: 0x0002D584
        public ChangeViewTypeControl(IEMainControl mainCtrl)
        {
            this.InitializeComponent();
            this.mainControl = mainCtrl;
        }

        // Token: 0x060006F5 RID: 1781 RVA: 0x0002F399 File Offset: 0x0002D599
        private void btn_LargeIcons_Click(object sender, RoutedEventArgs e)
        {
            this.sli_View.Value = 5.0;
            this.sli_View.Focus();
            this.mainControl.CloseViewTypePopup();
        }

        // Token: 0x060006F6 RID: 1782 RVA: 0x0002F3C9 File Offset: 0x0002D5C9
        private void btn_MediumIcons_Click(object sender, RoutedEventArgs e)
        {
            this.sli_View.Value = 4.0;
            this.sli_View.Focus();
            this.mainControl.CloseViewTypePopup();
        }

        // Token: 0x060006F7 RID: 1783 RVA: 0x0002F3F9 File Offset: 0x0002D5F9
        private void btn_SmallIcons_Click(object sender, RoutedEventArgs e)
        {
            this.sli_View.Value = 3.0;
            this.sli_View.Focus();
            this.mainControl.CloseViewTypePopup();
        }

        // Token: 0x060006F8 RID: 1784 RVA: 0x0002F429 File Offset: 0x0002D629
        private void btn_Details_Click(object sender, RoutedEventArgs e)
        {
            this.sli_View.Value = 2.0;
            this.sli_View.Focus();
            this.mainControl.CloseViewTypePopup();
        }

        // Token: 0x060006F9 RID: 1785 RVA: 0x0002F459 File Offset: 0x0002D659
        private void btn_Tiles_Click(object sender, RoutedEventArgs e)
        {
            this.sli_View.Value = 1.0;
            this.sli_View.Focus();
            this.mainControl.CloseViewTypePopup();
        }

        // Token: 0x060006FA RID: 1786 RVA: 0x0002F489 File Offset: 0x0002D689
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

        // Token: 0x060006FB RID: 1787 RVA: 0x0002F502 File Offset: 0x0002D702
        private void sli_View_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            this.mainControl.CloseViewTypePopup();
        }

        // Token: 0x04000248 RID: 584
        private IEMainControl mainControl;

        // Token: 0x02000066 RID: 102
        private enum viewTypeSliderValues
        {
            // Token: 0x0400025D RID: 605
            Tiles = 1,
            // Token: 0x0400025E RID: 606
            Details,
            // Token: 0x0400025F RID: 607
            SmallIcons,
            // Token: 0x04000260 RID: 608
            MediumIcons,
            // Token: 0x04000261 RID: 609
            LargeIcons
        }
    }
}
