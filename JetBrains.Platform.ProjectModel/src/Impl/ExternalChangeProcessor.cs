/*
 * Collects file-system change deltas from a tracker and finds the project items and assembly files
 * they touch. It applies those changes to the solution as one project model change inside a batch.
 * Incoming deltas build up in a shared list guarded by a lock. A small status machine (idle,
 * queued, running, finished) decides whether a call creates a new activity or joins the one
 * already queued or running. The activity reads the pending deltas, then applies the affected
 * elements under the write lock and clears the list; an interruption marks it finished and queues
 * a respawn that reprocesses the retained deltas. Synchronous callers run the activity inline and
 * get its change back, while a status bar indicator is shown while an activity runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading;
using JetBrains.Application;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.Progress;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.Assemblies.Impl;
using JetBrains.ProjectModel.Model2.Assemblies.Impl;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Transaction;
using JetBrains.Threading;
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;
using JetBrains.UI.StatusBar;
using JetBrains.UI.Tooltips;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Impl {
    [SolutionComponent]
    public class ExternalChangeProcessor : IDisposable {
        /// <summary>
        /// Lifecycle of the current activity. Both IDLE and FINISHED let the next call create a new
        /// activity; QUEUED means a caller has claimed the slot but work has not started.
        /// </summary>
        private enum XStatus {
            IDLE = 0,
            QUEUED = 1,
            RUNNING = 2,
            FINISHED = 3,
        }

        private readonly Lifetime myLifetime;
        private readonly ISolution mySolution;

        // status indicator
        private readonly MyStatusBarIndicator myStatusBarIndicator;
        /// <summary>
        /// Number of pending ShowIndicator calls minus HideIndicator calls; it is changed only
        /// inside dispatcher callbacks, and the indicator stays visible while it is above zero.
        /// </summary>
        private int myStatusBarIndicatorVisibleCounter;
        /// <summary>
        /// Once set, indicator updates, element processing and queued activity starts all return
        /// early.
        /// </summary>
        private bool myIsDisposed;

        /// <summary>
        /// Pending deltas, appended by SpawnProcessExternalChangeActivity, read by index during
        /// Work and cleared on finish or dispose; every access takes myLock.
        /// </summary>
        private readonly List<FileSystemChangeDelta> myDeltas = new List<FileSystemChangeDelta>();
        /// <summary>
        /// Activity created by GetFinished; it is cleared whenever the status becomes IDLE or
        /// FINISHED.
        /// </summary>
        private ProcessExternalChangeActivity myActivity;
        /// <summary>
        /// Set on FINISHED and reset on IDLE and when a new activity is created; synchronous
        /// joiners in GetRunning poll it.
        /// </summary>
        private readonly ManualResetEvent myActivityFinished = new ManualResetEvent(false);

        private XStatus myStatus = XStatus.IDLE;
        /// <summary>
        /// The value is stored under the lock, but the side effects run outside it and only on a
        /// real change, so setting the same status twice does nothing. For example, RUNNING to
        /// FINISHED signals the event, drops the activity and hides the indicator.
        /// </summary>
        private XStatus Status {
            get {
                lock (myLock) return myStatus;
            }
            set {
                lock (myLock) {
                    if (myStatus == value) return;
                    myStatus = value;
                }
                switch (value) {
                    case XStatus.IDLE:
                        myActivityFinished.Reset();
                        myActivity = null;
                        break;
                    case XStatus.RUNNING:
                        ShowIndicator();
                        break;
                    case XStatus.FINISHED:
                        myActivityFinished.Set();
                        myActivity = null;
                        HideIndicator();
                        break;
                    case XStatus.QUEUED:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("value");
                }
            }
        }

        private readonly object myLock = new object();

        private readonly IShellLocks myShellLocks;
        private readonly IProjectModelBatchChangeManager myProjectModelBatchChangeManager;
        private readonly ModuleReferenceResolveSync myModuleReferenceResolveSync;
        private readonly ChangeManager myChangeManager;
        private readonly AssemblyInfoCache myAssemblyInfoCache;

        /// <summary>
        /// The status bar is optional: without one the indicator is still created but never added
        /// anywhere.
        /// </summary>
        public ExternalChangeProcessor(
            Lifetime lifetime, ISolution solution,
            IShellLocks shellLocks, IProjectModelBatchChangeManager projectModelBatchChangeManager,
            ModuleReferenceResolveSync moduleReferenceResolveSync, ChangeManager changeManager,
            AssemblyInfoCache assemblyInfoCache, IFileSystemTracker fileSystemTracker, IThemedIconManager iconman,
            IStatusBar statusBar = null) {
            myStatusBarIndicator = new MyStatusBarIndicator(lifetime, iconman);

            myLifetime = lifetime;
            mySolution = solution;
            myShellLocks = shellLocks;
            myProjectModelBatchChangeManager = projectModelBatchChangeManager;
            myModuleReferenceResolveSync = moduleReferenceResolveSync;
            myChangeManager = changeManager;
            myAssemblyInfoCache = assemblyInfoCache;

            if (statusBar != null)
                statusBar.Indicators.Add(myStatusBarIndicator);

            // The subscription lasts for the component lifetime, and every tracker change is
            // routed to OnFileSystemChanged.
            fileSystemTracker.Changed.Advise(myLifetime, OnFileSystemChanged);
        }

        /// <summary>
        /// Visibility requests go into ShouldBeVisible and reach the internal isVisible through a
        /// binding deferred by 0.3 seconds; isVisible then swaps the refresh bitmap control in or
        /// sets the control to null.
        /// </summary>
        class MyStatusBarIndicator : JetStatusBarIndicator, ITooltipProvider {
            readonly BitmapWindowlessControl myWindowlessControl;
            public readonly Property<bool> ShouldBeVisible;

            public MyStatusBarIndicator(Lifetime lifetime, IThemedIconManager iconman) : base(lifetime) {
                ShouldBeVisible = new Property<bool>(lifetime, "ShouldBeVisible");
                myWindowlessControl = new BitmapWindowlessControl(lifetime, iconman.GetIcon<UI.Resources.CommonThemedIcons.Refresh>());
                TooltipProvider = this;

                var isVisible = new Property<bool>(lifetime, "IsVisible");
                isVisible.FlowInto(lifetime, WindowlessControl, arg => arg ? myWindowlessControl : null);
                new PropertyBindingDeferred<bool>(lifetime, ShouldBeVisible, isVisible, TimeSpan.FromSeconds(0.3));
            }

            /// <summary>
            /// Returns a tooltip only when the point lies inside the control bounds, and null
            /// otherwise.
            /// </summary>
            public ITooltipInfo GetTooltip(Lifetime lifetime, Point point) {
                var bounds = WindowlessControl.Value.Bounds;
                if (!bounds.Contains(point)) return null;
                return new TooltipInfo(new RichText("Calculating modified files..."), bounds);
            }
        }

        /// <summary>
        /// The spawn here is asynchronous, so a change comes back only when the dispatcher
        /// prohibits async behaviour and the activity ran inline; that change is then committed
        /// under the write lock.
        /// </summary>
        public void OnFileSystemChanged(FileSystemChange change) {
            ProjectModelChange modelChange = SpawnProcessExternalChangeActivity(change.Deltas, false);
            if (modelChange == null) return;
            myShellLocks.ExecuteOrQueueEx(myLifetime, "Commit Project Model Change",
                () => myShellLocks.ExecuteWithWriteLock(() =>
                    myChangeManager.OnProviderChanged(mySolution, modelChange, SimpleTaskExecutor.Instance)));
        }

        /// <summary>
        /// Records every project item found at the delta's old path and, for a rename, at its new
        /// path too, then recurses into child deltas. An item keeps the first delta that reached
        /// it, and the cookie check lets an interrupt stop the walk between items.
        /// </summary>
        private void FindProjectElementsAffectedByExternalChange(FileSystemChangeDelta delta,
                                                                 IDictionary<IProjectModelElement, FileSystemChangeDelta> affectedElements) {
            Action<IProjectItem> addProjectItemAndParentIfAny = projectItem => {
                InterruptableActivityCookie.CheckAndThrow(null);
                if (!affectedElements.ContainsKey(projectItem))
                    affectedElements.Add(projectItem, delta);
            };

            ICollection<IProjectItem> projectItems = mySolution.FindProjectItemsByLocation(delta.OldPath);
            projectItems.ForEach(addProjectItemAndParentIfAny);
            if (delta.NewPath != delta.OldPath) {
                projectItems = mySolution.FindProjectItemsByLocation(delta.NewPath);
                projectItems.ForEach(addProjectItemAndParentIfAny);
            }

            foreach (FileSystemChangeDelta childDelta in delta.GetChildren())
                FindProjectElementsAffectedByExternalChange(childDelta, affectedElements);
        }

        /// <summary>
        /// For an invalid solution nothing is added. Unlike project items, an assembly file that
        /// matches several top-level deltas is overwritten, so the last matching delta wins.
        /// </summary>
        private void FindElementsAffectedByExternalChange(FileSystemChangeDelta fscd,
                                                          IDictionary<IProjectModelElement, FileSystemChangeDelta> affectedElements) {
            if (!mySolution.IsValid()) {
                Logger.LogMessage("FindElementsAffectedByExternalChange is called for invalid solution, ignoring");
                return;
            }

            FindProjectElementsAffectedByExternalChange(fscd, affectedElements);

            foreach (IAssembly assembly in mySolution.GetAllAssemblies()) {
                ICollection<IAssemblyFile> assemblyFiles = assembly.GetFiles();
                foreach (IAssemblyFile file in assemblyFiles) {
                    // Looks up a delta for the file location within this delta's tree; a null
                    // result means the file is untouched.
                    FileSystemChangeDelta change = fscd.FindChangeDelta(file.Location);
                    if (change != null)
                        affectedElements[file] = change;
                }
            }
        }

        /// <summary>
        /// The counter changes only on the dispatcher, so overlapping runs balance. For example,
        /// counts of 0→1→2→1→0 set visible at the first show and hidden only at the last hide.
        /// </summary>
        private void ShowIndicator() {
            if (myIsDisposed) return;

            myShellLocks.Dispatcher.BeginOrInvoke("Wapiwuv", () => {
                if (myStatusBarIndicatorVisibleCounter++ == 0)
                    myStatusBarIndicator.ShouldBeVisible.Value = true;
            });
        }

        private void HideIndicator() {
            if (myIsDisposed) return;

            myShellLocks.Dispatcher.BeginOrInvoke("Selabig", () => {
                if (--myStatusBarIndicatorVisibleCounter == 0)
                    myStatusBarIndicator.ShouldBeVisible.Value = false;
            });
        }

        /// <summary>
        /// Applies each project item's change once inside a batch that is asynchronous unless sync
        /// is set. ApplyFileSystemChange adds the items it updated to updatedProjectItems, so later
        /// entries for them are skipped. Assembly files are only collected here; their reference
        /// update is queued to run after the change.
        /// </summary>
        private ProjectModelChange ProcessElementsAffectedByExternalChange(IEnumerable<KeyValuePair<IProjectModelElement, FileSystemChangeDelta>> affectedElements, bool sync) {
            if (myIsDisposed || !mySolution.IsValid())
                return null;

            IList<ProjectModelChange> changes;
            List<IAssemblyFile> outdatedAssemblyFiles;
            IProjectModelBatchChange batchChange = myProjectModelBatchChangeManager.BeginBatchChange(!sync);
            try {
                JetHashSet<ProjectItemBase> updatedProjectItems = new JetHashSet<ProjectItemBase>();
                outdatedAssemblyFiles = new List<IAssemblyFile>();

                foreach (KeyValuePair<IProjectModelElement, FileSystemChangeDelta> affectedItem in affectedElements) {
                    IProjectModelElement affectedElement = affectedItem.Key;
                    FileSystemChangeDelta change = affectedItem.Value;

                    ProjectItemBase affectedProjectItem = affectedElement as ProjectItemBase;
                    if (affectedProjectItem != null && !updatedProjectItems.Contains(affectedProjectItem) && affectedProjectItem.IsValid())
                        affectedProjectItem.ApplyFileSystemChange(change, change, updatedProjectItems);

                    AssemblyFile affectedAssemblyFile = affectedElement as AssemblyFile;
                    if (affectedAssemblyFile != null)
                        outdatedAssemblyFiles.Add(affectedAssemblyFile);
                }

                // The changes are read before the commit, and the finally block commits the batch
                // even when applying an item throws.
                changes = batchChange.GetChanges();
            }
            finally {
                batchChange.Commit(SimpleTaskExecutor.Instance);
            }

            myChangeManager.ExecuteAfterChange(() => myModuleReferenceResolveSync.ApplyAssemblyChanges(outdatedAssemblyFiles));

            // Exactly one change is expected. Extra changes are dumped into the failure report,
            // and the first one is still returned.
            if (changes.Count == 0) return null;
            if (changes.Count > 1) {
                StringBuilder sb = new StringBuilder();
                foreach (ProjectModelChange change in changes) {
                    sb.Append("-------------------------------------------------\n");
                    change.Dump(new System.IO.StringWriter(sb));
                }
                Logger.Fail("The condition (changes.Length == 1) is false.\n" + sb);
            }
            return changes[0];
        }

        /// <summary>
        /// Pending deltas are dropped; the flag stops indicator updates, processing and any queued
        /// start.
        /// </summary>
        public void Dispose() {
            lock (myLock)
                myDeltas.Clear();
            myIsDisposed = true;
        }

        /// <summary>
        /// The list is cleared before the status turns FINISHED, so the next spawn starts from only
        /// the deltas passed to it.
        /// </summary>
        private void OnActivityFinished() {
            lock (myLock) myDeltas.Clear();
            Status = XStatus.FINISHED;
        }

        /// <summary>
        /// The deltas are kept. Because the status is already FINISHED, the queued respawn with an
        /// empty array takes the GetFinished path and rereads them.
        /// </summary>
        private void OnActivityInterrupted() {
            Status = XStatus.FINISHED;

            myShellLocks.Queue("ExternalChangeProcessor.RespawnActivity",
                               () => SpawnProcessExternalChangeActivity(EmptyArray<FileSystemChangeDelta>.Instance, false));
        }

        /// <summary>
        /// Takes the lock on each read, so the Work loop sees deltas appended while it runs.
        /// </summary>
        private int GetDeltasCount() {
            int count;
            lock (myLock) count = myDeltas.Count;
            return count;
        }

        private FileSystemChangeDelta GetDelta(int i) {
            FileSystemChangeDelta delta;
            lock (myLock) delta = myDeltas[i];
            return delta;
        }

        /// <summary>
        /// Must run on the dispatcher. It builds one childless delta whose old and new paths are
        /// the same, forces a synchronous run and hands any result straight to the change manager.
        /// </summary>
        public void ForceSyncExternalChange(FileSystemPath path, FileSystemChangeType changeType, bool doSync) {
            myShellLocks.Dispatcher.AssertAccess();

            var deltas = new FileSystemChangeDelta[] { new FileSystemChangeDelta(EmptyArray<FileSystemChangeDelta>.Instance, changeType, path, path) };
            ProjectModelChange modelChange = SpawnProcessExternalChangeActivity(deltas, true);
            if (modelChange != null)
                myChangeManager.OnProviderChanged(mySolution, modelChange, SimpleTaskExecutor.Instance);
        }

        /// <summary>
        /// Appends the deltas first, so a call with an empty array still triggers a pending list;
        /// if nothing is pending it returns null. The status is read and QUEUED is claimed under
        /// the lock, and the chosen function runs outside it. Example: an async call while RUNNING
        /// goes to GetRunning, returns null and leaves its deltas in the shared list.
        /// </summary>
        private ProjectModelChange SpawnProcessExternalChangeActivity(IList<FileSystemChangeDelta> deltas, bool doSync) {
            doSync = doSync || myShellLocks.Dispatcher.IsAsyncBehaviorProhibited;

            Func<ProjectModelChange> next = null;
            XStatus localState;

            lock (myLock) {
                myDeltas.AddRange(deltas);
                if (CollectionUtil.IsEmpty(myDeltas)) return null;

                localState = Status;
                // Claim the transition under the lock so that only one caller spawns an activity.
                if (localState == XStatus.IDLE || localState == XStatus.FINISHED)
                    Status = XStatus.QUEUED;
            }

            switch (localState) {
                case XStatus.IDLE:
                case XStatus.FINISHED:
                    next = GetFinished(doSync);
                    break;
                case XStatus.QUEUED:
                case XStatus.RUNNING:
                    next = GetRunning(doSync);
                    break;
            }

            return next == null ? null : next();
        }

        /// <summary>
        /// In sync mode the activity runs inline. Its Finish sets FINISHED, then the finally sets
        /// IDLE, which resets the event and drops the activity. In async mode a read-lock action is
        /// queued and null is returned.
        /// </summary>
        private Func<ProjectModelChange> GetFinished(bool doSync) {
            return () => {
                var activity = myActivity = new ProcessExternalChangeActivity(this, myShellLocks);
                myActivityFinished.Reset();

                if (doSync) {
                    Status = XStatus.RUNNING;
                    try {
                        activity.RunSync();
                        return activity.Result;
                    }
                    finally {
                        Status = XStatus.IDLE;
                    }
                }

                myShellLocks.ExecuteOrQueueReadLock("ECP.SpawnProcessExternalChangeActivity", () => {
                    // The start is skipped if a synchronous joiner already moved the activity out
                    // of QUEUED, if the activity was cleared, or after dispose.
                    if (myActivity == null || Status != XStatus.QUEUED || myIsDisposed) return;
                    Status = XStatus.RUNNING;
                    myActivity.DoStart();
                });
                return null;
            };
        }

        /// <summary>
        /// Async joiners return null and leave their deltas to the existing activity. Sync joiners
        /// take over a still-QUEUED activity and run it inline. Otherwise they recheck every 10 ms
        /// until the finish event is set, and give up with null if another synchronous run has
        /// already reset the status to IDLE.
        /// </summary>
        private Func<ProjectModelChange> GetRunning(bool doSync) {
            return () => {
                ProcessExternalChangeActivity activity = myActivity;
                if (activity != null) {
                    if (!doSync) return null;

                    do {
                        var status = Status;
                        if (status == XStatus.QUEUED) {
                            Status = XStatus.RUNNING;
                            activity.RunSync();
                        }

                        if (status == XStatus.IDLE) return null;
                    } while (!myActivityFinished.WaitOne(10, false));

                    Status = XStatus.IDLE;
                    return activity.Result;
                } else {
                    // No activity object exists yet, so this re-enters the spawn with no new
                    // deltas and returns null.
                    SpawnProcessExternalChangeActivity(EmptyArray<FileSystemChangeDelta>.Instance, false);
                    return null;
                }
            };
        }

        /// <summary>
        /// Work gathers affected elements from all pending deltas and also feeds each delta to the
        /// assembly info cache. Finish applies them under the write lock and always reports
        /// completion, and OnInterrupt reports the interruption. RunSync runs the same steps on the
        /// calling thread.
        /// </summary>
        private class ProcessExternalChangeActivity : InterruptableReadActivity {
            private Dictionary<IProjectModelElement, FileSystemChangeDelta> myAffectedFiles;
            private readonly ExternalChangeProcessor myExternalChangeProcessor;
            /// <summary>
            /// Passed as the sync flag to processing, so a synchronous run uses a non-async batch.
            /// </summary>
            private bool myIsSync;
            private ProjectModelChange myResult;
            private readonly IShellLocks myShellLocks;

            public ProcessExternalChangeActivity(ExternalChangeProcessor processor, IShellLocks shellLocks) : base(shellLocks) {
                myExternalChangeProcessor = processor;
                myShellLocks = shellLocks;
            }

            public ProjectModelChange Result {
                get { return myResult; }
            }

            protected override string ThreadName {
                get { return "ProcessExternalChangesThread"; }
            }

            protected override void Start() {}

            protected override void Work() {
                Dictionary<IProjectModelElement, FileSystemChangeDelta> affectedFiles =
                    new Dictionary<IProjectModelElement, FileSystemChangeDelta>();

                // The count is reread on each pass, so deltas appended during Work are included.
                for (int i = 0; i < myExternalChangeProcessor.GetDeltasCount(); i++) {
                    FileSystemChangeDelta nextDelta = myExternalChangeProcessor.GetDelta(i);
                    myExternalChangeProcessor.myAssemblyInfoCache.ApplyExternalChange(nextDelta);
                    myExternalChangeProcessor.FindElementsAffectedByExternalChange(nextDelta, affectedFiles);
                }

                myAffectedFiles = affectedFiles;
            }

            protected override void Finish() {
                try {
                    if (myAffectedFiles.Count > 0) {
                        using (myShellLocks.UsingWriteLock()) {
                            myResult = myExternalChangeProcessor.ProcessElementsAffectedByExternalChange(myAffectedFiles, myIsSync);
                        }
                    }
                }
                catch (Exception e) {
                    Logger.LogException(e);
                }
                // Called outside the try, so the status leaves RUNNING even when processing
                // throws.
                myExternalChangeProcessor.OnActivityFinished();
            }

            protected override void OnInterrupt() {
                try {
                    base.OnInterrupt();
                }
                catch (Exception e) {
                    Logger.LogException(e);
                }
                // Runs even if the base interrupt handling throws, so a respawn is always queued.
                myExternalChangeProcessor.OnActivityInterrupted();
            }

            /// <summary>
            /// Finish runs even when Work throws, so the status reaches FINISHED; the exception
            /// from Work still propagates to the caller.
            /// </summary>
            public void RunSync() {
                myIsSync = true;
                Start();
                try {
                    Work();
                }
                finally {
                    Finish();
                }
            }
        }
    }
}
