/*
 * Shows the action history in a data grid. The static CompleteActionList mirrors
 * IEAction.ActionHistory plus each action's direct sub-actions. UpdateAllInstances first brings
 * that list up to date, then has every registered control post an update to its own dispatcher.
 * Each grid keeps its own list copy and grows it by appending the tail of the shared list, which
 * only works because the shared list is append-only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Threading;
using System.Windows.Threading;

namespace iExplorer
{
    /// <summary>
    /// Interaction logic for IETransferDetailsControl.xaml
    /// </summary>
    partial class IETransferDetailsControl : UserControl
    {
        private readonly IEMainControl _ParentControl;
        /// <summary>
        /// Every constructed control, walked by UpdateAllInstances under a lock on the list;
        /// nothing here removes an entry.
        /// </summary>
        private static List<IETransferDetailsControl> _allInstances = new List<IETransferDetailsControl>();
        /// <summary>
        /// A flattened list of every action and its direct sub-actions, copied into each grid's
        /// own ItemsSource on its UI thread. Entries are only ever appended.
        /// </summary>
        private static List<Actions.IEAction> CompleteActionList = new List<Actions.IEAction>();
        
        public IETransferDetailsControl(IEMainControl parentControl)
        {
            this._ParentControl = parentControl;

            this.InitializeComponent();
            
            // NaN row height lets each row size itself to its content.
            this.iEActionDataGrid.RowHeight = double.NaN;

            lock (_allInstances)
            {
                _allInstances.Add(this);
            }

            // Fills the grid with whatever actions are already collected.
            this.Update();
        }

        public void Update()
        {
            // Posted to the dispatcher because UpdateAllInstances may run off the UI thread, which
            // is why the grid reads its own copy. List<T> raises no change events, so later calls
            // append the new entries and call Refresh for the grid to see new rows.
            this.Dispatcher.BeginInvoke((ThreadStart)delegate()
                                                     {
                                                         if (this.iEActionDataGrid.ItemsSource == null)
                                                         {
                                                             lock (CompleteActionList)
                                                             {
                                                                 this.iEActionDataGrid.ItemsSource = new List<Actions.IEAction>(CompleteActionList);
                                                             }
                                                         }
                                                         else
                                                         {
                                                             lock (CompleteActionList)
                                                             {
                                                                 List<Actions.IEAction> shownActions = (List<Actions.IEAction>)this.iEActionDataGrid.ItemsSource;
                                                                 // Appends only the entries past the grid's current
                                                                 // count. For example, with 5 rows shown and 8 shared
                                                                 // entries, entries 6 to 8 are added.
                                                                 shownActions.AddRange(CompleteActionList.Skip(shownActions.Count));
                                                                 this.iEActionDataGrid.Items.Refresh();
                                                             }
                                                         }

                                                     }, null);
        }

        /// <summary>
        /// Takes the locks on CompleteActionList and then on ActionHistory; any other code holding
        /// both must take them in that order. Each call rescans the whole history with a linear
        /// Contains check, and only one level of sub-actions is collected. A sub-action found later
        /// is appended after whatever is already listed, so it can appear apart from its parent.
        /// </summary>
        private static void updateCompleteActionList()
        {
            if (CompleteActionList != null)
            {
                lock (CompleteActionList)
                {
                    lock (Actions.IEAction.ActionHistory)
                    {
                        for (int i = 0; i < Actions.IEAction.ActionHistory.Count; i++)
                        {
                            Actions.IEAction action = Actions.IEAction.ActionHistory[i];

                            if (!CompleteActionList.Contains(action))
                            {
                                CompleteActionList.Add(action);
                            }

                            foreach (Actions.IEAction subAction in action.SubActions)
                            {
                                if (!CompleteActionList.Contains(subAction))
                                {
                                    CompleteActionList.Add(subAction);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The shared list is updated on the calling thread before any grid is told to refresh, so
        /// each posted update sees the new entries.
        /// </summary>
        public static void UpdateAllInstances()
        {
            updateCompleteActionList();

            if (_allInstances != null)
            {
                lock (_allInstances)
                {
                    foreach (IETransferDetailsControl instance in _allInstances)
                    {
                        instance.Update();
                    }
                }
            }
        }
    }
}
