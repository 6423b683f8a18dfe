/*
 * Runs file-system actions one at a time on a background task and exposes their state to the
 * transfer list. The Add methods build a subclass, and QueueAction puts it in OperationQueue under
 * the ActionHistory lock, refreshes the transfer details views and starts a Task running RunQueue.
 * RunQueue lets only one loop drain at a time. For each action it dequeues, it records the action
 * in ActionHistory, calls the virtual StartAction, and sets the flags and busy message around that
 * call. cancelAll empties the queue and forwards Cancel to the running action. Subclasses override
 * StartAction, Cancel and the Source/Target accessors, which the shared display properties read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using iExplorer.Utilities;
using iExplorer.Interops;
using System.Diagnostics;
using System.IO;
using System.Windows;
using MPCrashReporter;

namespace iExplorer.Actions
{
    /// <summary>
    /// Base type for every queued action. The statics hold the shared queue state, and the instance
    /// members carry one action's flags, subactions and UI binding values.
    /// </summary>
    internal class IEAction
    {
        /// <summary>
        /// Pending actions in first-in, first-out order. Every QueueAction call adds here, whatever
        /// the action type, and all reads and writes happen under lock(ActionHistory).
        /// </summary>
        private static Queue<IEAction> OperationQueue       = new Queue<IEAction>();
        /// <summary>
        /// RunQueue drains this only when OperationQueue is empty or cancelled, under the same
        /// lock.
        /// </summary>
        private static Queue<IEAction> ThumbnailQueue       = new Queue<IEAction>();
        /// <summary>
        /// Public list that also serves as the lock for both queues and the running flag. RunQueue
        /// appends each action it takes from OperationQueue, so the list holds operations in the
        /// order they started.
        /// </summary>
        public  static List<IEAction> ActionHistory     = new List<IEAction>();
        /// <summary>
        /// Set by cancelAll to stop RunQueue taking further operations, and reset by the next
        /// QueueAction. Thumbnail requests are still taken while it is set.
        /// </summary>
        private static bool _cancelAllPressed               = false;
        /// <summary>
        /// Lets a newly started RunQueue task return at once while a loop is already draining. The
        /// running loop picks up anything queued later. It is read and set under the
        /// ActionHistory lock, like the queues, so a loop clears it only when nothing is queued.
        /// </summary>
        private static bool b_runQueueIsRunning             = false;
        /// <summary>
        /// The action RunQueue last started, which cancelAll forwards Cancel to. It still points at
        /// that action after it finishes, until the next one starts or cancelAll clears it.
        /// </summary>
        private static IEAction _activeActionTransfer       = null;       

        /// <summary>
        /// Set by IEActionCopy on each IEActionCopyInternal it creates. The child casts it back to
        /// IEActionCopy to hand on its overwrite answer.
        /// </summary>
        public IEAction Parent { get; set; }
        /// <summary>
        /// Backing list for AllActions, which the progress totals sum over.
        /// </summary>
        private static List<IEAction> _allActions           = new List<IEAction>();

        /// <summary>
        /// File name in the Images/Details View resource folder that DisplayImage loads. Null means
        /// the action has no icon.
        /// </summary>
        public readonly string _displayImageFileName;
        /// <summary>
        /// Fixed per instance by the constructor, and drives ActionNameString and
        /// DisplayTypeString. CopyFileInternal and DeleteInternal are the kinds used for per-file
        /// subactions.
        /// </summary>
        public enum IEActionType
        {
            Copy,
            Move,
            MakeAlias,
            Delete,
            NewFolder,
            Rename,
            ThumbnailRequest,
            CopyFileInternal,
            DeleteInternal,
            WriteStream,
            Unknown
        }

        private readonly IEActionType _type;        
        /// <summary>
        /// Set when the action starts, either by RunQueue or by a subclass's own Start. Until then
        /// it holds DateTime's default value, which DateExecutedString shows as is.
        /// </summary>
        protected DateTime _dateExecuted;
        
        public IEAction FollowupAction;
        /// <summary>
        /// Progress flags read by the display properties. RunQueue sets executing and finished
        /// around StartAction, while b_didFinishSuccessfully is set only by the subclasses.
        /// </summary>
        public bool b_isExecuting;
        public bool b_isFinished;
        public bool b_didFinishSuccessfully;

        // To support the new "loose" action display system in the Details view,
        // IEActions can have a list of "subactions" that are displayed in the 
        // bottom transfer queue somewhat recursively.  The master action (parent)
        // is displayed first, followed by its subactions, and then their immediate
        // subactions, so on and so forth.  SubActions are only added to IEActions
        // that require them (copy, delete)
        private List<IEAction> _subActions;
        /// <summary>
        /// True for per-file children such as copy internal, delete internal and nested new folder
        /// actions. Such rows get no type string, indented path text and a dark gray color.
        /// </summary>
        protected bool b_isSubaction;

        /// <summary>
        /// Cached image, built on the first DisplayImage read.
        /// </summary>
        private System.Windows.Media.ImageSource _displayImage;

        /// <summary>
        /// All three flags start false, so a fresh action reads as neither running nor finished.
        /// </summary>
        public IEAction(IEActionType actionType, string displayImageFileName)
        {
            _displayImageFileName   = displayImageFileName;
            _type                   = actionType;
            b_isFinished            = false;
            b_isExecuting           = false;
            b_didFinishSuccessfully = false;
        }

        /// <summary>
        /// Resets the cancel flag first, so a cancelAll affects only what was queued before it. The
        /// enqueue takes the same lock that RunQueue dequeues under.
        /// </summary>
        protected static void QueueAction(IEAction act, bool updateDetailsNow = true)
        {
            _cancelAllPressed = false;
            
            lock (ActionHistory)
            {
                OperationQueue.Enqueue(act);
            }
          
            if (updateDetailsNow)
            {                                
                IETransferDetailsControl.UpdateAllInstances();
            }


            // Tjos starts the run queue thread one it is not already running. 
            // IT IS IMPORTANT TO NOTE THAT THIS TASK MUST BE STARTED **AFTER** CALLING IETransferDetailsControl.UpdateAllInstances() ABOVE
            // OTHERWISE, THE TransferDetailsControl's first action when going back to HomeView will NOT UI bind correctly to its ListSource 
            // (specifically because the item has not been QueueAction'ed and added to the list yet). 
            System.Threading.Tasks.Task task = new System.Threading.Tasks.Task(IEAction.RunQueue);
            // A Task is started on every call, even while a loop is already draining. In that case
            // the extra task only checks the flag and exits.
            task.Start();
        }

        // Helper to avoid calling the static method QueueAction with "this" as the
        // object to queue
        public void QueueAction(bool updateDetailsNow = false)
        {
            // Unlike the static form and Enqueue, this overload defaults to not refreshing the
            // details views before the runner starts.
            QueueAction(this, updateDetailsNow);
        }
                

        // IEAction queueing logic and operation execution.  
        // This method pops out an IEAction and executes all of its children.
        private static void RunQueue()
        {
            // An exception from an action is logged and the loop goes on. Any other exception
            // ends the loop; the flag is cleared so the next QueueAction starts a fresh runner,
            // and the cancel button is not hidden.
            try
            {
                bool startLoop;
                lock (ActionHistory)
                {
                    // The test and the set happen in one locked step. Of two tasks started
                    // together, only the one that sees false runs the loop, and the other skips
                    // past it.
                    startLoop = !b_runQueueIsRunning;
                    b_runQueueIsRunning = true;
                }
                if (startLoop)
                {
                    // The cancel button stays visible for the whole drain and is hidden once the
                    // loop ends.
                    IEBottomBarControl.SetCancelButtonIsVisible(true);

                    // Cool trick: Loop until all operations from both arrays are finished,
                    // so new operations can be added while it is processing
                    while (b_runQueueIsRunning)
                    {
                        IEAction action = null;
                        lock (ActionHistory)
                        {
                            // Check for any regular transfer operations in the queue
                            if (OperationQueue.Count > 0 && !_cancelAllPressed)
                            {
                                // Only operations go into ActionHistory. Thumbnail requests are
                                // run but not recorded.
                                action = OperationQueue.Dequeue();
                                ActionHistory.Add(action);
                            }

                            // Check for any file thumbnails that need to be loaded
                            else if (ThumbnailQueue.Count > 0)
                            {
                                action = ThumbnailQueue.Dequeue();
                            }

                            // Nothing else to process.  Close the queue and kill this task.
                            else
                            {
                                // Cleared inside the lock. If an enqueue lands before this check,
                                // the loop takes it on its next pass. If it lands after, its own
                                // task finds the flag false and starts a new loop.
                                b_runQueueIsRunning = false;
                            }
                        }

                        // Fire the action no matter what type it is!
                        if(action != null)
                        {
                            // Flags and timestamp are set before StartAction so the details views
                            // refreshed below show the action as running, with the present-tense
                            // verb.
                            action.b_isExecuting = true;
                            _activeActionTransfer = action;
                            action._dateExecuted = System.DateTime.Now;
                            // The virtual busy message is read twice, once before the run and once
                            // after. Subclasses whose text depends on state that changes during
                            // the run cache it, as IEActionRename does.
                            IEBusyStatusManager.AddBusyStatusMessage(action.BusyStatusMessage);
                            IETransferDetailsControl.UpdateAllInstances();

                            try
                            {
                                // trigger the action here            
                                action.StartAction();
                            }
                            catch (Exception saEx)
                            {
                                MPCrashReporter.LogViewer.LogEvent(MPCrashReporter.EventLogEntryType.Error, "Caught exception in the RunQueue Task: " + saEx.ToString());
                            }

                            // Reached whether StartAction returned or threw, so a failed action
                            // still shows as finished. Success is left to the subclass to report.
                            action.b_isExecuting = false;
                            action.b_isFinished = true;
                            _activeActionTransfer = action;
                            IEBusyStatusManager.RemoveBusyStatusMessage(action.BusyStatusMessage);
                            IETransferDetailsControl.UpdateAllInstances();
                        }
                        
                    }

                    // Close the transfer bar if there are no more things to do 
                    IEBottomBarControl.SetCancelButtonIsVisible(false);
                }
            }
            catch (Exception rqEx)
            {
                b_runQueueIsRunning = false;
                MPCrashReporter.LogViewer.LogEvent(MPCrashReporter.EventLogEntryType.Error, "Caught exception in the RunQueue Task: " + rqEx.ToString());
            }
        }

        /// <summary>
        /// Does nothing here. Subclasses override it with their work, which runs on the runner
        /// task.
        /// </summary>
        public virtual void StartAction()
        {
        }

        #region Add new action
                
        #region Transfers with Arrays

        public static void AddCopyActionWithSourceArray(List<IEFileSystemItem> srcArray, IEFileSystemItem targetParentFSI)
        {
            IEAction actCopy = new IEActionCopy(srcArray, targetParentFSI);
            QueueAction(actCopy);
        }

        public static void AddDeleteActionWithSourceArray(List<IEFileSystemItem> srcArray)
        {
            // Asks for confirmation on the calling thread before anything is queued. Cancel is the
            // default button, and any answer other than OK queues nothing.
            MessageBoxResult mbr = MessageBoxResult.None;
            string fileOrFoldersString = "";
            // One item names its full path in quotes, such as "/Docs/a.txt", while three items
            // read "these 3 items".
            if (srcArray.Count == 1)
            {
                fileOrFoldersString = string.Format("\"{0}\"", srcArray[0].FullPath);
            }
            else
            {
                fileOrFoldersString = string.Format("these {0} items", srcArray.Count);
            }

            mbr = MessageBox.Show(string.Format("Are you sure you want to permanently delete {0}?  You will not be able to undo this action.", fileOrFoldersString),
                  "Delete?", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);
            if (mbr == MessageBoxResult.OK)
            {
                IEAction actDelete = new IEActionDelete(srcArray);
                QueueAction(actDelete);
            }
        }

        public static void AddMoveActionWithSourceArray(List<IEFileSystemItem> srcArray, IEFileSystemItem targetParentFSI)
        {
            IEAction actMove = new IEActionMove(srcArray, targetParentFSI);
            QueueAction(actMove);
        }

        public static void AddTransferActionWithSourceArray(List<IEFileSystemItem> srcArray, IEFileSystemItem targetParentFSI, IETransferActionType tat)
        {

            // Transfer types other than the three handled cases queue nothing.
            switch (tat)
            {
                case IETransferActionType.Copy:
                    {
                        IEAction actCopy = new IEActionCopy(srcArray, targetParentFSI);
                        QueueAction(actCopy);
                    }
                    break;

                case IETransferActionType.MakeAlias:
                    {
                        // Only the first source item becomes the alias target. An empty list
                        // throws here, before anything is queued.
                        IEAction actMakeAlias = new IEActionMakeAlias(targetParentFSI, srcArray[0]);
                        QueueAction(actMakeAlias);
                    }
                    break;

                case IETransferActionType.Move:
                    {
                        IEAction actMove = new IEActionMove(srcArray, targetParentFSI);
                        QueueAction(actMove);
                    }
                    break;
            }
        }
        #endregion

        // Transers with Single FSIs
        public static void AddCopyActionWithSourceFSI(IEFileSystemItem srcFSI, IEFileSystemItem targetParentFSI)
        {
            IEAction actCopy = new IEActionCopy(srcFSI, targetParentFSI);
            QueueAction(actCopy);
        }

        public static void AddDeleteActionWithSourceFSI(IEFileSystemItem srcFSI)
        {
            // Queued with no confirmation prompt, unlike the array form.
            IEAction actDelete = new IEActionDelete(srcFSI);
            QueueAction(actDelete);
        }

        public static void AddMoveActionWithSourceFSI(IEFileSystemItem srcFSI, IEFileSystemItem targetParentFSI)
        {
            IEAction actMove = new IEActionMove(srcFSI, targetParentFSI);
            QueueAction(actMove);
        }

        // Creating new folders
        public static void AddNewAliasActionWithTargetParentFSI(IEFileSystemItem targetParentFSI, IEFileSystemItem aliasTarget)
        {
            IEAction actMakeAlias = new IEActionMakeAlias(targetParentFSI, aliasTarget);
            QueueAction(actMakeAlias);
        }

        public static void AddNewFolderActionWithName(string newFolderName, IEFileSystemItem targetParentFSI)
        {
            // Passes false for isSubAction, so the folder shows as a top-level row.
            IEAction newFolderAction = new IEActionNewFolder(newFolderName, targetParentFSI,false);
            QueueAction(newFolderAction);
        }

        public static void AddRenameActionWithSourceFSI(IEFileSystemItem srcFSI, string newName)
        {
            IEAction actRename = new IEActionRename(newName, srcFSI);
            QueueAction(actRename);
        }

        #region Thumbnail methods

        // Thumbnail Requests
        public static void AddThumbnailRequests(List<IEFileSystemItem> srcArray)
        {
            // Goes through QueueAction like any operation, so the request lands in OperationQueue
            // and ActionHistory.
            IEAction actThumbnailRequest = new IEActionThumbnailRequest(srcArray);
            QueueAction(actThumbnailRequest);
        }

        public static void AddThumbnailRequest(IEFileSystemItem fsi)
        {
            IEAction actThumbnailRequest = new IEActionThumbnailRequest(fsi);
            QueueAction(actThumbnailRequest);
        }

        public static void RemoveThumbnailRequests(List<IEFileSystemItem> srcArray)
        {

        }

        public static void RemoveThumbnailRequest(IEFileSystemItem fsi)
        {

        }

        public static void CancelAllThumbnailRequests()
        {

        }
        #endregion
        #endregion

        #region Public huge public interface
        public IEActionType Type
        {
            get { return _type; }
        }

        public DateTime dateExecuted
        {
            get { return _dateExecuted; }
        }

        public string displayPath { get { return "Display Path"; } }

        #region UI Binding Accessor properties
        public string DisplayType
        {
            // The enum member's name, such as "CopyFileInternal".
            get { return this.Type.ToString(); }
        }

        public string DisplayTime
        {
            get { return "DisplayTime"; }
        }

        // Lazy instantiate this to reduce memory overhead
        public List<IEAction> SubActions
        {
            get
            {
                // Created on first read. Code that must not allocate reads _subActions directly,
                // as the progress counters do.
                if (_subActions == null)
                {
                    _subActions = new List<IEAction>();
                }

                return _subActions;
            }
        }

        #endregion

        public static List<IEAction> AllActions
        {
            get { return _allActions; }
        }

        #region Exposed "Action Control" methods for use by UI
        public virtual void Cancel()
        {
            // The base version only writes to the console. The running action is cancelled only if
            // its subclass overrides this.
            Console.WriteLine(string.Format("Cancel not implemented for {0}", this.ToString()));
        }

        public static void cancelAll()
        {
            // The flag is set first so the runner stops taking operations even before the queue is
            // cleared. Then the queue is emptied under the lock, and the running action, if any,
            // is told to cancel.
            _cancelAllPressed = true;
            lock (ActionHistory)
            {
                OperationQueue.Clear();
            }
            if (_activeActionTransfer != null)
            {
                _activeActionTransfer.Cancel();
                _activeActionTransfer = null;
            }
        }

        public static void undo()
        {
            throw new NotSupportedException("Undo is not supported.");
        }

        public bool canUndo
        {
            get { return true; }
        }

        public static bool CanUndo()
        {
            return true;
        }

        public int numberOfProgressItems
        {
            // Counts subactions without creating the list, and gives 0 for actions that never
            // added any.
            get { return _subActions != null ? _subActions.Count : 0; }
        }

        public int numberOfProgressItemsCompleted
        {
            get
            {
                // Counts subactions whose b_isFinished is set. For example, 5 subactions of which
                // 3 are finished give 3.
                int finishedCount = 0;

                if (_subActions != null)
                {
                    foreach (IEAction action in _subActions)
                    {
                        if (action.b_isFinished)
                        {
                            finishedCount++;
                        }
                    }
                }

                return finishedCount;
            }
        }

        public static int totalNumberOfProgressItems
        {
            get
            {
                int totalProgressCounter = 0;

                // Sums over AllActions. For example, two actions with 4 and 6 subactions give 10.
                foreach (IEAction action in IEAction.AllActions)
                {
                    totalProgressCounter += action.numberOfProgressItems;
                }

                return totalProgressCounter;
            }
        }

        public static int totalNumberOfProgressItemsCompleted
        {
            get
            {
                int totalProgressCounter = 0;

                foreach (IEAction action in IEAction.AllActions)
                {
                    totalProgressCounter += action.numberOfProgressItemsCompleted;
                }

                return totalProgressCounter;
            }
        }

        public virtual string BusyStatusMessage
        {
            // Generic text for actions that don't override this. RunQueue adds and removes it
            // around StartAction.
            get { return "Loading..."; }
        }
        #endregion // Exposed "Action Control" methods for use by UI

        #region Public helpers
        public void Enqueue()
        {
            // Same as the static QueueAction, including its default refresh of the details views.
            QueueAction(this);
        }
        #endregion

        // 2-state display strings: We need an "active" & "Post-finisterre" ("operation finished") string version 
        // of every state 
        private string ActionNameString(bool isActive)
        {
            // A Copy or CopyFileInternal reads "Copying" while executing and "Copied" otherwise,
            // including before it has started. WriteStream, ThumbnailRequest and Unknown give an
            // empty string.
            string stateName = null;

            switch (this.Type)
            {
                case IEActionType.Copy:
                case IEActionType.CopyFileInternal:
                    stateName = isActive ? "Copying" : "Copied";
                    break;

                case IEActionType.Move:
                    stateName = isActive ? "Moving" : "Moved";
                    break;

                case IEActionType.Delete:
                case IEActionType.DeleteInternal:
                    stateName = isActive ? "Deleting" : "Deleted";
                    break;

                case IEActionType.NewFolder:
                    stateName = isActive ? "Creating New Folder" : "Created New Folder";
                    break;

                case IEActionType.Rename:
                    stateName = isActive ? "Renaming" : "Renamed";
                    break;

                case IEActionType.MakeAlias:
                    stateName = isActive ? "Creating Alias" : "Created Alias";
                    break;

                default:
                    stateName = "";
                    break;

            }
            return stateName;
        }


        public string DisplayTypeString
        {
            get
            {
                // Subaction rows show no type text. MakeAlias, ThumbnailRequest and Unknown also
                // give null.
                if (this.b_isSubaction) { return null; }
                switch (this.Type)
                {
                    case IEActionType.Copy:
                        return "Copy";

                    case IEActionType.CopyFileInternal:
                        return "Copy File";

                    case IEActionType.Delete:
                        return "Delete";
                    
                    case IEActionType.DeleteInternal:
                        return "Delete File";

                    case IEActionType.Move:
                        return "Move";

                    case IEActionType.NewFolder:
                        return "New Folder";

                    case IEActionType.Rename:
                        return "Rename";

                    case IEActionType.WriteStream:
                        return "Copy External";

                    default:
                        return null;
                }
            }
        }

        public System.Windows.Media.Color DisplayTextColor
        {
            get
            {
                if (this.b_isSubaction)
                {
                    // Dark gray
                    return System.Windows.Media.Color.FromRgb(50, 50, 50);
                }
                else
                {
                    // Light Black
                    return System.Windows.Media.Color.FromRgb(0, 0, 0);
                }
            }
        }

        public virtual string DisplayPathTextBlock
        {
            get
            {
                // Builds the verb, then the source names, the new name and the target. For
                // example, an executing Copy of a.txt and b.txt into a folder whose RelativePath
                // is /Docs gives "Copying a.txt", a line break, then "b.txt to /Docs". An
                // executing NewFolder named Photos has no sources and gives "Creating New Folder
                // Photos to /DCIM".
                StringBuilder sb = new StringBuilder();
                if (this.b_isSubaction)
                {
                    // Subaction rows are indented with a run of spaces.
                    sb.AppendFormat("           ");
                }

                // Action header
                sb.AppendFormat("{0} ", ActionNameString(this.b_isExecuting));

                List<IEFileSystemItem> fsList = new List<IEFileSystemItem>();
                // Both accessors are checked because subclasses override one or the other. If a
                // subclass overrode both, the single item would be listed last.
                if (this.SourceFSIs != null)
                {
                    fsList.AddRange(this.SourceFSIs);
                }
                
                if (this.SourceFSI != null)
                {
                    fsList.Add(this.SourceFSI);
                }

                int itemIndex = 0;
                foreach (IEFileSystemItem fsItem in fsList)
                {
                    // Every name except the last ends with a line break, so the target text
                    // follows the last name on the same line.
                    if (itemIndex == fsList.Count - 1)
                    {
                        sb.Append(fsItem.DisplayName);
                    }
                    else
                    {
                        sb.AppendLine(fsItem.DisplayName);
                    }
                    itemIndex++;
                }
                
                // New name: Don't display code.  i.e. we don't have a valid new name
                if (this.newName != null)
                {
                    sb.Append(this.newName);
                }

                if (this.TargetParentFSI != null)
                {
                    sb.AppendFormat(" to {0}", this.TargetParentFSI.RelativePath);
                }

                return sb.ToString();

            }
        }

        public virtual System.Windows.Media.ImageSource DisplayImage
        {
            get
            {
                if (_displayImage == null)
                {
                    // With no file name the field stays null, and the check repeats on every read.
                    if (_displayImageFileName != null)
                    {
                        // Relative WPF pack-style URI into the application's own resources.
                        _displayImage = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(
                                   string.Format("/iBrowse;component/Images/Details View/{0}", _displayImageFileName), UriKind.Relative));
                    }
                }
                return _displayImage;
            }
        }

        public string DateExecutedString
        {
            get
            {
                // Uses the current culture's default format. Before execution this prints
                // DateTime's default value.
                return _dateExecuted.ToString();
            }
        }

        // Accessors by derived classes
        public virtual List<IEFileSystemItem> SourceFSIs
        {
            // These accessors return null here. Subclasses override the ones they carry, and
            // DisplayPathTextBlock skips whichever are null.
            get { return null; }
        }

        public virtual IEFileSystemItem SourceFSI
        {
            get { return null; }
        }

        public virtual string newName
        {
            get { return null; }
        }

        public virtual IEFileSystemItem TargetParentFSI
        {
            get { return null; }
        }

        public virtual string TargetName
        {
            get { return null; }
        }
        #endregion // Public huge public interface
    }
}
