/*
 * A custom ListView view that gives WPF two theme resource keys, one styling the view itself and
 * one styling each ListViewItem container it hosts.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace iExplorer
{
    internal class CoolView : ViewBase
    {
        protected override object DefaultStyleKey
        {
            get { return new ComponentResourceKey(GetType(), "MyViewDSK"); }
        }

        // set up a Style for ListViewItem
        protected override object ItemContainerDefaultStyleKey
        {
            get { return new ComponentResourceKey(GetType(), "MyViewItemDSK"); }
        }
    }
}
