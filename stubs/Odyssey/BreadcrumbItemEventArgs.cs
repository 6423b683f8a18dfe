// Stand-in for the Odyssey breadcrumb bar: the arguments of the crumb events (PopulateItems,
// BreadcrumbItemDropDownOpened, RootClick), carrying the crumb concerned.
using System.Windows;

namespace Odyssey.Controls
{
    public delegate void BreadcrumbItemEventHandler(object sender, BreadcrumbItemEventArgs e);

    public class BreadcrumbItemEventArgs : RoutedEventArgs
    {
        public BreadcrumbItemEventArgs(BreadcrumbItem item)
        {
            Item = item;
        }

        public BreadcrumbItem Item { get; private set; }
    }
}
