// Stand-in for the Odyssey breadcrumb bar: one crumb. Its Items are the data items offered in
// the crumb's drop-down; the bar shows the crumb itself as a button.
using System.Windows.Controls;

namespace Odyssey.Controls
{
    public class BreadcrumbItem : ItemsControl
    {
        internal BreadcrumbItem(BreadcrumbBar bar, object data)
        {
            BreadcrumbBar = bar;
            Data = data;
        }

        /// <summary>
        /// The crumb's data object, which is also its DataContext.
        /// </summary>
        public object Data
        {
            get { return DataContext; }
            set { DataContext = value; }
        }

        public BreadcrumbBar BreadcrumbBar { get; private set; }
    }
}
