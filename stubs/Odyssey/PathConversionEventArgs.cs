// Stand-in for the Odyssey breadcrumb bar: the arguments of PathConversion, raised when the bar's
// Path is set.
using System.Windows;

namespace Odyssey.Controls
{
    public delegate void PathConversionEventHandler(object sender, PathConversionEventArgs e);

    public class PathConversionEventArgs : RoutedEventArgs
    {
    }
}
