/*
 * Declares a class with only an empty parameterless constructor and no state.
 */
using System.Windows.Controls;
using System.Windows.Threading;
using iExplorer.Actions;

namespace iExplorer
{
    class IEShowHideTransferDetailsButton
    {
        public IEShowHideTransferDetailsButton()
        {
        }
    }
}
