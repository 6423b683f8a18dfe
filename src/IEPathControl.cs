/*
 * Keeps breadcrumb bars in step with the directory shown in the main window. Every instance sits
 * in a static list while loaded, so the static methods can add or remove local and device root
 * items on each bar, always through that bar's Dispatcher. Selecting a crumb loads children,
 * follows forwarding items, rewrites the bar's path and sets the parent window's selected
 * directory. SetCurrentFSI goes the other way, building the path text from an item's ancestry.
 * disableSelectionReaction stops the bar's own selection events from feeding back while the path
 * is set in code, and a 500 ms one-shot timer retries when children are still loading.
 */
using iExplorer;
using Odyssey.Controls;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Collections.Generic;
using System.Timers;
using Threading = System.Threading;
using MPCrashReporter;
using static iExplorer.IEFileSystemItem;


namespace iExplorer
{
    /// <summary>
    /// Interaction logic for IEPathControl.xaml
    /// </summary>
    partial class IEPathControl : UserControl
    {
        /// <summary>
        /// Every loaded bar. All access is locked on the list itself.
        /// </summary>
        static List<IEPathControl> _allInstances = new List<IEPathControl>();
        /// <summary>
        /// Set once this bar has the local computer root, so it is added to each bar at most once.
        /// </summary>
        bool hasAddedLocalRoot = false;

        /// <summary>
        /// Set while this control changes the bar's path, so bar_SelectedBreadcrumbChanged returns
        /// at once instead of reacting to its own change.
        /// </summary>
        bool disableSelectionReaction = false;

        /// <summary>
        /// Must be set before a root click or selection change arrives, since both go through its
        /// ParentWindow.
        /// </summary>
        public IEMainControl ParentMainControl { get; set; }
        /// <summary>
        /// Last item given to SetCurrentFSI, read by the delayed retry.
        /// </summary>
        private IEFileSystemItem _lastSelectedFSI;  
 
        public IEPathControl()
        {
            InitializeComponent();
            // Loaded adds the bar back only when it is absent, so a control loaded more than once
            // is not listed twice.
            lock (_allInstances) { _allInstances.Add(this); }
            // A bar is out of the list while unloaded, as when its window closes, so a closed
            // window's bar is freed and gets no more updates.
            this.Unloaded += (s, e) => { lock (_allInstances) { _allInstances.Remove(this); } };
            this.Loaded += (s, e) => { lock (_allInstances) { if (!_allInstances.Contains(this)) _allInstances.Add(this); } };
            // The bar starts at the shared root item.
            bar.Root = IEFileSystemItem.Root;
            
        }

        void BreadcrumbBar_PopulateItems(object sender, BreadcrumbItemEventArgs e)
        {
            BreadcrumbItem item = e.Item;

            //we populate the crumbs in here
            PopulateFolders(item);
            // Marked handled once the crumb's drop-down has been filled here.
            e.Handled = true;
        }

        static void PopulateFolders(BreadcrumbItem item)
        {
            // Shows the crumb's path, then syncs its items with the item's children. Nothing
            // changes when DataContext is not an item or its children are null.
            var bar = item.BreadcrumbBar;

            //notice we didn't reset the bar path - we should reset this if we allow drives to be changed.
            bar.DisplayPathFromBreadcrmbItem(item, false);

            //Remove old items
            var fsi = item.DataContext as IEFileSystemItem;

            if (fsi != null && fsi.Children != null)
            {
                for (int i = 0; i < item.Items.Count; i++)
                {
                    object o = item.Items[i];

                    // Entries that are no longer children are removed, and i steps back so the
                    // entry that moves into slot i is not skipped. With items [A, B] and children
                    // [B, C (folder), f (file)], A is removed and C is added, giving [B, C].
                    // Non-folder children are never added.
                    if (!fsi.Children.Contains(o))
                    {
                        item.Items.RemoveAt(i);
                        i--;
                    }
                }

                //fill directories
                foreach (var p in fsi.Children)
                {
                    if (p.IsDirectory == true && !item.Items.Contains(p))
                        item.Items.Add(p);
                }

            }
        }

        void BreadcrumbBar_PathConversion(object sender, PathConversionEventArgs e)
        {
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Runs the bar's progress value up to 100 over two seconds. FillBehavior.Stop returns
            // it to its base value when the animation ends.
            var anim = new DoubleAnimation(100, new Duration(new TimeSpan(0, 0, 2)));
            anim.FillBehavior = FillBehavior.Stop;
            bar.BeginAnimation(BreadcrumbBar.ProgressValueProperty,anim);
        }

        private void bar_BreadcrumbItemDropDownOpened(object sender, BreadcrumbItemEventArgs e)
        {
        }

        void bar_BreadcrumbRootClicked(object sender, BreadcrumbItemEventArgs e)
        {
            // Clicking the root selects the shared root in the parent window.
            ParentMainControl.ParentWindow.SelectedFSIDirectory = IEFileSystemItem.Root;
        }        

        void bar_SelectedBreadcrumbChanged(object sender, RoutedEventArgs e)
        {
            // Returns when the flag is set, which includes the path assignment further down in
            // this method.
            if (disableSelectionReaction)
                return;
            disableSelectionReaction = true;

            try
            {
                if (this.IsLoaded)
                {                    
                    IEFileSystemItem fsi = bar.SelectedBreadcrumb.Data as IEFileSystemItem;

                    if (fsi != null)
                    {
                        if (fsi._childrenAreLoaded == IEFSIChildrenLoadingStatus.NotLoaded)
                            fsi.LoadChildrenIfNeeded();

                        // A forwarding item is replaced by its target. The target's children are
                        // refreshed when empty, and the bar is moved to its path, for example
                        // ancestors A, B, C give "A\B\C".
                        if (fsi.ShouldForward())
                        {
                            fsi = fsi.ForwardingFSI;

                            if (fsi.Children == null || fsi.Children.Count == 0)
                                fsi.RefreshChildren();

                            List<IEFileSystemItem> ancestors = fsi.Ancestry();
                            string newPath = "";
                            if (ancestors.Count > 0)
                            {
                                newPath = ancestors[0].DisplayName;
                                for (int i = 1; i < ancestors.Count; i++)
                                {
                                    newPath += @"\" + ancestors[i].DisplayName;
                                }
                            }
                            bar.Path = newPath; //This line of code hurts my head, but works.
                        }                            

                        // The window gets the forwarded item when there is one, otherwise the
                        // selected one. Exceptions are logged and the flag is cleared after either
                        // outcome.
                        ParentMainControl.ParentWindow.SelectedFSIDirectory = fsi;
                    }
                }
            }
            catch (Exception ex)
            {
                LogViewer.LogException(ex);
            }

            disableSelectionReaction = false;
        }

        public void RefreshDelayTimerFired(object sender, ElapsedEventArgs e)
        {
            // Elapsed fires on a thread-pool thread, so the retry is queued to the Dispatcher. It
            // uses _lastSelectedFSI, which may have changed since the timer started.
            Dispatcher.BeginInvoke(new Action( () =>
            {
                if (this._lastSelectedFSI != null)
                    SetCurrentFSI(this._lastSelectedFSI);
                return;
            }));
            
        }

        public void SetCurrentFSI(IEFileSystemItem fsi)
        {
            // Null is ignored. Empty children are refreshed when not loaded. While they are
            // loading, a 500 ms one-shot timer retries later. Once loaded, even if empty, the path
            // is set straight away.
            if (fsi == null)
                return;

            disableSelectionReaction = true;
            try
            {
                
                if (fsi.Children == null || fsi.Children.Count == 0)
                {
                    if (fsi._childrenAreLoaded == IEFSIChildrenLoadingStatus.NotLoaded)
                    {
                        fsi.RefreshChildren();
                    }
                    //For situations where we get the breadcrumb bar clicked before the children are done loading, do something like this
                    else if (fsi._childrenAreLoaded == IEFSIChildrenLoadingStatus.Loading)
                    {
                        System.Timers.Timer refreshDelayTimer = new System.Timers.Timer(500);
                        refreshDelayTimer.Elapsed += RefreshDelayTimerFired;
                        refreshDelayTimer.AutoReset = false;
                        refreshDelayTimer.Start();
                    }
                }

                List<IEFileSystemItem> ancestors = fsi.Ancestry();
                string newPath = "";
                if (ancestors.Count > 0)
                {
                    newPath = ancestors[0].DisplayName;
                    for (int i = 1; i < ancestors.Count; i++)
                    {
                        newPath += @"\" + ancestors[i].DisplayName;
                    }
                }
                // When the bar already shows this path, it is first set to the first ancestor's
                // name, so the next assignment is a real change. For example, "A\B" becomes "A"
                // and then "A\B" again.
                if (bar.Path == newPath)
                {
                    bar.Path = ancestors[0].DisplayName;
                }
                bar.Path = newPath;

                _lastSelectedFSI = fsi;
            }
            catch (Exception ex)
            {
                LogViewer.LogException(ex);
            }

            disableSelectionReaction = false;
        }

        public void RefreshFSI(IEFileSystemItem fsi)
        {
            // Reapplies the current selection only when the changed item is among the selected
            // item's Ancestry().
            var selectedFSI = bar.SelectedItem as IEFileSystemItem;            
            if (selectedFSI != null)
            {
                var ancestors = selectedFSI.Ancestry();
                if (ancestors.Contains(fsi))
                    SetCurrentFSI(selectedFSI);
            }            
        }

        public static void AddLocalRootFSI(IELocalRootFSI localRootFSI)
        {
            // The lock covers only the queuing; each bar's action runs later on its own UI thread.
            lock (_allInstances)
            foreach (var pc in _allInstances)
            {                
                pc.Dispatcher.BeginInvoke(new Action( () => 
                {
                    // The flag is checked inside the queued action, so each bar gets the local
                    // root at most once even if this is called again before earlier actions run.
                    if (!pc.hasAddedLocalRoot)
                    {
                        pc.hasAddedLocalRoot = true;
                        pc.bar.RootItem.Items.Add(localRootFSI);
                    }
                    return;
                }));
            }
        }

        public static void AddRootItemWithDevice(IEDeviceRootFSI deviceFSI)
        {
            // Unlike the local root, there is no duplicate check, so calling this twice for one
            // device adds it twice to every bar.
            lock (_allInstances)
            foreach (var pc in _allInstances)
            {
                pc.Dispatcher.BeginInvoke(new Action(() => 
                {
                    pc.bar.RootItem.Items.Add(deviceFSI);                    
                    return;
                }));
            }
        }

        public static void RemoveDeviceRootItem(IEDeviceRootFSI devRootFSI)
        {
            // Queues removal of the device root from every listed bar.
            lock (_allInstances)
            foreach(var pc in _allInstances)
            {
                pc.Dispatcher.BeginInvoke(new Action( () => 
                {
                    pc.bar.RootItem.Items.Remove(devRootFSI);
                }));
            }
        }
    }
}
