/*
 * Tracks file and directory change subscriptions by mapping reference-counted request cookies onto
 * a set of merged native directory watchers, and batches their raw events into a path trie until a
 * commit publishes them. The Advise methods take myWatchersLock and call AddToWatches, which
 * reuses a covering watcher or creates one, widens it with AdjustWatcher and folds dominated
 * watchers into it with Normalize. Native callbacks arrive in OnFileSystemChanged, which fills
 * myAccumulatedChanges, detaches failed watchers for later re-creation and queues overflowing ones
 * for rescan. A below-normal-priority commit thread polls ProcessPendingWatchers every 5 seconds
 * and commits 2 seconds after incoming changes while auto-commit is allowed. DoCommit merges
 * repaired, rescanned, pending and accumulated changes, then fires Changed and the per-path sinks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application.Env;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Impl;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Collections;
using JetBrains.Util.DataStructures;

namespace JetBrains.Application.FileSystemTracker
{
  [ShellComponent]
  public class FileSystemTrackerImpl : IFileSystemTracker, JetFileSystemWatcher.IWatcherEvents
  {
    /// <summary>
    /// Guards the watcher maps, the cookie counts, myIsEnabled and each Watcher's FileSystemWatcher
    /// field; AddToWatches expects its caller to already hold it.
    /// </summary>
    private readonly object myWatchersLock = new object();

    /// <summary>
    /// Outer lifetime of the tracker; SuppressAutoCommit intersects caller lifetimes with it so
    /// suppressers cannot outlive the tracker.
    /// </summary>
    private readonly Lifetime myLifetime;
    private readonly IShellLocks myLocks;
    /// <summary>
    /// Volatile because a lifetime action sets it while watcher callbacks and the commit thread
    /// read it without a lock; once true, event handling, pending-watcher polling and commits
    /// return immediately.
    /// </summary>
    private volatile bool myIsDisposing;

    // Guarded by myWatchersLock.
    private readonly CompactMap<FileSystemTrackerRequestCookie, int> myRequestCookieCount =
      new CompactMap<FileSystemTrackerRequestCookie, int>();

    // Guarded by myWatchersLock.
    private readonly CompactOneToSetMap<Watcher, FileSystemTrackerRequestCookie> myWatcherToRequestsMap =
      new CompactOneToSetMap<Watcher, FileSystemTrackerRequestCookie>(4);

    /// <summary>
    /// Reverse of myWatcherToRequestsMap: each live cookie maps to the one watcher whose request
    /// set contains it, and Normalize and UnadviseChanges update both sides together under
    /// myWatchersLock.
    /// </summary>
    protected readonly Dictionary<FileSystemTrackerRequestCookie, Watcher> myRequestToWatcher =
      new Dictionary<FileSystemTrackerRequestCookie, Watcher>();

    protected readonly object myAccumulatedChangesLock = new object();
    /// <summary>
    /// Raw events keyed by full path since the last flush; a full flush swaps in a new trie instead
    /// of clearing it, so every read or swap must hold myAccumulatedChangesLock.
    /// </summary>
    protected FileSystemChangesPathTrie myAccumulatedChanges = new FileSystemChangesPathTrie();

    /// <summary>
    /// Rescans folders whose native watcher overflowed and reports each result through
    /// RescanCommit; it is handed IsIgnoredFolder as its folder predicate.
    /// </summary>
    private readonly DirectoryRescanner myDirectoryRescanner;
    /// <summary>
    /// Counting set so overlapping IgnoreChangesInFolder lifetimes on the same folder stack: the
    /// folder stays ignored until every bracket has removed its entry.
    /// </summary>
    private readonly CountingSet<FileSystemPath> myIgnoredFolders = new CountingSet<FileSystemPath>();

    private readonly bool myIsInInternalMode;

    /// <summary>
    /// Stays null until InitCommitThread runs on the commit thread, and forever when no commit
    /// thread is created, so every fire site checks for null first.
    /// </summary>
    [CanBeNull]
    private GroupingEvent myCommitEvent;

    /// <summary>
    /// Derived value: true only while AutoCommitEnabled is true and no suppresser is registered;
    /// EvaluateAutoCommitAllowed recomputes it.
    /// </summary>
    private readonly IProperty<bool> myAutoCommitAllowed;
    private readonly IProperty<bool> myAutoCommitEnabled;
    private readonly ICollectionEvents<object> myAutoCommitSuppressers;
    private readonly ISignal<FileSystemChange> myChangedSignal;

    private readonly JetDispatcher myCommitThreadDispatcher;
    /// <summary>
    /// Defined from the eternal lifetime rather than the tracker lifetime, and terminated by a task
    /// queued on the commit dispatcher, so its termination runs on the commit thread itself.
    /// </summary>
    private readonly Lifetime myCommitThreadLifetime;
    /// <summary>
    /// Assigned on the commit thread in InitCommitThread; CommitChanges treats null as the commit
    /// thread not being ready yet.
    /// </summary>
    private Invocator myCommitThreadInvocator;

    /// <summary>
    /// Guarded by myWatchersLock; while false TryInitFileSystemWatcher creates no native watchers.
    /// </summary>
    private bool myIsEnabled = true;

    private readonly object myPendingChangesLock = new object();
    /// <summary>
    /// Complete change batches produced by folder rescans, waiting for the next DoCommit, which
    /// publishes them before the accumulated batch.
    /// </summary>
    private readonly List<FileSystemChange> myPendingChanges = new List<FileSystemChange>();
    private readonly object myPendingFolderRescansLock = new object();
    /// <summary>
    /// Native watchers that reported a buffer overflow; ProcessPendingRescans drains this list at
    /// the start of each commit.
    /// </summary>
    private readonly List<JetFileSystemWatcher> myPendingFolderRescans = new List<JetFileSystemWatcher>();

    /// <summary>
    /// Callbacks keyed by the path prefix they observe; guarded by locking the map object itself,
    /// and DoCommit delivers while holding that same lock.
    /// </summary>
    private readonly OneToListMap<FileSystemPath, Action<FileSystemChangeDelta>> myMapSinks =
      new OneToListMap<FileSystemPath, Action<FileSystemChangeDelta>>();

    /// <summary>
    /// The optional configuration only decides internal mode, which turns overflow logging on and
    /// raises watcher error strings to errors.
    /// </summary>
    public FileSystemTrackerImpl(Lifetime lifetime, IShellLocks locks, ProductConfigurations conf = null)
    {
      myLifetime = lifetime;
      myLocks = locks;
      myChangedSignal = new Signal<FileSystemChange>(lifetime, "FileSystemTracker::Changed");
      myAutoCommitEnabled = new Property<bool>(lifetime, "FST.AutoCommitEnabled", true);
      myAutoCommitSuppressers = new CollectionEvents<object>(lifetime, GetType() + "::AutoCommitSuppressers");
      myAutoCommitAllowed = new Property<bool>(lifetime, "FST.AutoCommitAllowed", true);

      // Both the enabled flag and the suppresser collection feed the allowed flag, so a change to
      // either recomputes it.
      myAutoCommitEnabled.Change.Advise(lifetime, EvaluateAutoCommitAllowed);
      myAutoCommitSuppressers.AddRemove.Advise(lifetime, EvaluateAutoCommitAllowed);

      myDirectoryRescanner = new DirectoryRescanner(lifetime, IsIgnoredFolder);
      myIsInInternalMode = conf != null && conf.IsInternalMode();
      
      // A commit thread exists only with shell locks that allow async behavior; otherwise
      // CommitChanges runs DoCommit synchronously and auto-commit never fires.
      if (locks != null && !locks.Dispatcher.IsAsyncBehaviorProhibited)
      {
        myCommitThreadDispatcher = JetDispatcher.CreateDispatcherThread(lifetime, "FileSystemTrackerCommit");
        var commitThreadLifetimeDef = Lifetimes.Define(EternalLifetime.Instance, "FileSystemTracker::CommitThread");
        myCommitThreadLifetime = commitThreadLifetimeDef.Lifetime;

        // Queuing the termination lets tasks already queued on the dispatcher run before the
        // commit-thread lifetime ends.
        lifetime.AddAction(
          () => myCommitThreadDispatcher.BeginInvoke("TerminateLifetime", commitThreadLifetimeDef.Terminate));

        // Initialization is queued so the invocator, recurring poll and grouping event are created
        // on the commit thread, which AssertAccess in InitCommitThread checks.
        myCommitThreadDispatcher.BeginInvoke(myCommitThreadLifetime, "InitCommitThread", InitCommitThread);
      }
      else
        myCommitEvent = null;

      // When the tracker lifetime ends, pending and accumulated changes are dropped, native
      // watchers are disposed, and the disposing flag turns later callbacks and commits into
      // no-ops.
      lifetime.AddAction(ClearChanges);
      lifetime.AddAction(DisposeWatchers);
      lifetime.AddAction(() => myIsDisposing = true);
    }

    /// <summary>
    /// Example: enabled with one suppresser gives false; when that suppresser's lifetime ends the
    /// collection is empty and the value becomes true, which the WhenTrue handler in
    /// InitCommitThread turns into a commit.
    /// </summary>
    private void EvaluateAutoCommitAllowed()
    {
      bool allowed = myAutoCommitEnabled.Value && myAutoCommitSuppressers.IsEmpty();
      myAutoCommitAllowed.SetValue(allowed);
    }

    /// <summary>
    /// Runs once on the commit thread and wires all periodic and event-driven work to the
    /// commit-thread lifetime.
    /// </summary>
    private void InitCommitThread()
    {
      myCommitThreadDispatcher.AssertAccess();
      myCommitThreadDispatcher.Thread.Priority = System.Threading.ThreadPriority.BelowNormal;
      var myCommitThreadLifetime = this.myCommitThreadLifetime;
      myCommitThreadInvocator = new Invocator(myCommitThreadLifetime);
      // The shell's recurring-activity permission flows into the invocator, so the 5-second poll
      // below pauses whenever the shell disallows recurring activity.
      myLocks.IsRecurringActivityAllowed.FlowInto(myCommitThreadLifetime,
        myCommitThreadInvocator.IsRecurringActivityAllowed);
      myCommitThreadInvocator.QueueRecurring(myCommitThreadLifetime, "ProcessPendingWatchers",
        TimeSpan.FromSeconds(5), ProcessPendingWatchers);
      // Grouping event with a 2-second delay; FireIncomingDontProlongate callers schedule
      // AutoCommit without pushing an already scheduled run further out.
      myCommitEvent = myCommitThreadInvocator.GroupingEvents.CreateEvent(myCommitThreadLifetime,
        "FileSystemTracker.AutoCommitChanges", TimeSpan.FromSeconds(2), Rgc.Guarded, AutoCommit);
      // Each time auto-commit becomes allowed the commit event is fired, so changes held back
      // during suppression are published.
      myAutoCommitAllowed.WhenTrue(myCommitThreadLifetime, _ => myCommitEvent.FireIncomingDontProlongate());
    }

    /// <summary>
    /// Disposes the native watchers but leaves the Watcher keys in myWatcherToRequestsMap; cookie
    /// counts and the reverse map are emptied.
    /// </summary>
    private void DisposeWatchers()
    {
      lock (myWatchersLock)
      {
        foreach (var watcher in myWatcherToRequestsMap.Keys) DisposeWatcher(watcher);
        myRequestCookieCount.Clear();
        myRequestToWatcher.Clear();
      }
    }

    /// <summary>
    /// Checks the invariant Normalize maintains, that no watcher's data dominates another's; every
    /// ordered pair is compared, so an offending pair is reported once from each side.
    /// </summary>
    public virtual void CheckConsistency()
    {
      lock (myWatchersLock)
      {
        foreach (Watcher firstWatcher in myWatcherToRequestsMap.Keys)
        {
          var firstData = firstWatcher.WatcherData;
          foreach (Watcher secondWatcher in myWatcherToRequestsMap.Keys)
          {
            if (firstWatcher != secondWatcher)
            {
              var secondData = secondWatcher.WatcherData;
              if (firstData.Dominates(secondData) || secondData.Dominates(firstData))
              {
                Logger.Fail(
                  "FileSystemTracker state is inconsistent. Found two watched paths one of which is a prefix of another: '{0}' and '{1}'",
                  secondData.ToString(null), firstData.ToString(null));
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Adds the folder at once and removes it when the lifetime ends; the check is by exact path,
    /// and ProcessNewDirectoryRecursively and GetDeltas receive IsIgnoredFolder to skip it.
    /// </summary>
    public void IgnoreChangesInFolder(Lifetime lifetime, FileSystemPath folderPath)
    {
      lifetime.AddBracket(
        () =>
        {
          lock (myAccumulatedChangesLock)
          {
            myIgnoredFolders.Add(folderPath);
          }
        },
        () =>
        {
          lock (myAccumulatedChangesLock)
          {
            myIgnoredFolders.Remove(folderPath);
          }
        });
    }

    /// <summary>
    /// Widens watcher data so it also covers the cookie, always clearing the filter when it changes
    /// anything. Example with data (C:\a, non-recursive, "x.txt"): file C:\a\y.txt gives (C:\a,
    /// non-recursive, null); file C:\a\b\y.txt gives (C:\a, recursive); file C:\c\y.txt gives (C:\,
    /// recursive) via the deepest common parent.
    /// </summary>
    [NotNull]
    private static WatcherData AdjustWatcherData([NotNull] WatcherData data, FileSystemTrackerRequestCookie cookie)
    {
      if (!cookie.IsDirectory)
      {
        if (data.Path == cookie.PathDirectory)
        {
          if (!cookie.CanonicalName.Equals(data.Filter, StringComparison.OrdinalIgnoreCase))
          {
            return new WatcherData(data.Path, data.IsRecursive, null);
          }
        }
        else if (data.Path.IsPrefixOf(cookie.Path))
        {
          return new WatcherData(data.Path, true, null);
        }
        else
        {
          return new WatcherData(FileSystemPath.GetDeepestCommonParent(data.Path, cookie.PathDirectory), true, null);
        }
      }
      else
      {
        // Same directory: recursion becomes the OR of both requests.
        if (data.Path == cookie.Path)
        {
          return new WatcherData(data.Path, data.IsRecursive | cookie.IsRecursive, null);
        }
        if (data.Path.IsPrefixOf(cookie.Path))
        {
          return new WatcherData(data.Path, true, null);
        }
        else
        {
          return new WatcherData(FileSystemPath.GetDeepestCommonParent(data.Path, cookie.Path), true, null);
        }
      }

      // Reached only for a file in the watched directory whose name equals the filter ignoring
      // case, so the data already covers it.
      return data;
    }

    /// <summary>
    /// If the current data already dominates the widened data nothing changes; otherwise the native
    /// watcher is disposed before the data is replaced and recreated, then Normalize absorbs
    /// watchers the wider data now covers.
    /// </summary>
    private void AdjustWatcher([NotNull] Watcher watcher, FileSystemTrackerRequestCookie newRequestCookie)
    {
      lock (myWatchersLock)
      {
        var requests = myWatcherToRequestsMap[watcher];
        var newWatcherData = AdjustWatcherData(watcher.WatcherData, newRequestCookie);
        if (watcher.WatcherData.Dominates(newWatcherData))
        {
          return;
        }

        if (watcher.FileSystemWatcher != null) DisposeWatcher(watcher);
        watcher.WatcherData = newWatcherData;

        TryInitFileSystemWatcher(watcher);
        Normalize(watcher);
      }
    }

    /// <summary>
    /// Leaves FileSystemWatcher null when tracking is disabled, the directory is missing, creation
    /// returns null or throws; ProcessPendingWatchers retries such watchers every 5 seconds.
    /// </summary>
    protected virtual void TryInitFileSystemWatcher(Watcher watcher)
    {
      lock (myWatchersLock)
      {
        if (!myIsEnabled)
          return;

        var data = watcher.WatcherData;
        if (data.Path.ExistsDirectory)
        {
          JetFileSystemWatcher fsw = null;
          WinError error = default(WinError);
          try
          {
            // Watches name, directory name, attribute and last-write changes, with the file-name
            // filter and recursion taken from the watcher data; the tracker receives the events.
            fsw = JetFileSystemWatcher.Create(data.Path, data.Filter,
              NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Attributes | NotifyFilters.LastWrite,
              data.IsRecursive, this, out error);
            if (fsw == null)
              Logger.LogMessage(LoggingLevel.CALL, "[FST] TryInitFileSystemWatcher - can't create fsw for {0}: {1}",
                watcher.WatcherData.Path, error);
          }
          catch (Exception ex)
          {
            Logger.LogMessage(LoggingLevel.CALL, "[FST] TryInitFileSystemWatcher - failed with exception");
            Logger.LogExceptionSilently(ex);
          }

          if (fsw != null)
          {
            watcher.FileSystemWatcher = fsw;
            Logger.LogMessage(LoggingLevel.CALL, "[FST] TryInitFileSystemWatcher - ok");
          }
        }
      }
    }

    /// <summary>
    /// Runs at lifetime end; the two locks are taken one after the other, never nested.
    /// </summary>
    protected void ClearChanges()
    {
      lock (myPendingChangesLock)
      {
        myPendingChanges.Clear();
      }

      lock (myAccumulatedChangesLock)
      {
        myAccumulatedChanges = new FileSystemChangesPathTrie();
      }
    }

    public virtual bool Enabled
    {
      get
      {
        lock (myWatchersLock)
        {
          return myIsEnabled;
        }
      }
      // Disabling disposes every native watcher but keeps Watcher objects and cookies; re-enabling
      // recreates native watchers for existing directories through TryInitFileSystemWatcher.
      set
      {
        lock (myWatchersLock)
        {
          if (myIsEnabled != value)
          {
            myIsEnabled = value;
            foreach (Watcher watcher in myWatcherToRequestsMap.Keys)
            {
              if (watcher.FileSystemWatcher == null)
              {
                if (value) TryInitFileSystemWatcher(watcher);
              }

              if (watcher.FileSystemWatcher != null && !value)
                DisposeWatcher(watcher);
            }
          }
        }
      }
    }

    /// <summary>
    /// Records synthetic FileCreated events for a new directory, its files and, recursively, its
    /// subdirectories, with paths relative to the watcher directory. Example: watcher on C:\w, new
    /// C:\w\n holding f gives events "n" and "n\f". An ignored folder and its whole subtree are
    /// skipped.
    /// </summary>
    private void ProcessNewDirectoryRecursively(FileSystemPathTrie<FileSystemEvent> changeAccumulator,
      FileSystemPath directoryPath, JetFileSystemWatcher watcher)
    {
      if (IsIgnoredFolder(directoryPath))
        return;
      changeAccumulator[directoryPath] = FileSystemEvent.CreateFileCreatedEvent(
        watcher, directoryPath.ConvertToRelativePath(watcher.Directory).FullPath);
      foreach (FileSystemPath path in directoryPath.GetChildFiles())
      {
        changeAccumulator[path] = FileSystemEvent.CreateFileCreatedEvent(
          watcher, path.ConvertToRelativePath(watcher.Directory).FullPath);
      }
      foreach (FileSystemPath path in directoryPath.GetChildDirectories())
        ProcessNewDirectoryRecursively(changeAccumulator, path, watcher);
    }

    /// <summary>
    /// Idempotent: a watcher without a native watcher is left as is, so callers need not check
    /// first.
    /// </summary>
    private void DisposeWatcher([NotNull] Watcher watcher)
    {
      lock (myWatchersLock)
      {
        if (watcher.FileSystemWatcher != null)
        {
          watcher.FileSystemWatcher.Dispose();
          watcher.FileSystemWatcher = null;
        }
      }
    }

    public virtual IProperty<bool> AutoCommitEnabled
    {
      get { return myAutoCommitEnabled; }
    }

    /// <summary>
    /// Deltas are sorted by old path so dumps are stable between runs.
    /// </summary>
    private static void DumpFileSystemChange(FileSystemPath prefix, TextWriter writer, FileSystemChange change)
    {
      bool first = true;
      foreach (var childChange in change.Deltas.OrderBy(d => d.OldPath.FullPath))
      {
        childChange.Dump(prefix, writer);
        if (!first)
        {
          writer.WriteLine("-");
        }
        first = false;
      }
    }

    /// <summary>
    /// The suppression ends at the earlier of the tracker's and the caller's lifetime; explicit
    /// CommitChanges still commits while suppressed.
    /// </summary>
    public void SuppressAutoCommit(Lifetime lifetime, object suppresser)
    {
      var lifetimes = Lifetimes.CreateIntersection2(myLifetime, lifetime);
      myAutoCommitSuppressers.Add(lifetimes.Lifetime, suppresser);
    }

    /// <summary>
    /// Writes, by flag, the watchers with their cookies sorted by path and limited to the prefix,
    /// the accumulated changes and the pending batches.
    /// </summary>
    public virtual void DumpState(TextWriter writer, FileSystemPath prefix,
      FileSystemTrackerDumpFlags flags = FileSystemTrackerDumpFlags.All)
    {
      if (flags.Has(FileSystemTrackerDumpFlags.WatchersState))
      {
        var watchersState = new List<KeyValuePair<Watcher, CompactSet<FileSystemTrackerRequestCookie>>>(myWatcherToRequestsMap);
        foreach (var state in watchersState.OrderBy(x => x.Key.WatcherData.Path.FullPath))
        {
          if (prefix == null || prefix.IsPrefixOf(state.Key.WatcherData.Path))
          {
            state.Key.Dump(writer, prefix);
            foreach (var requestCookie in state.Value.OrderBy(x => x.Path.FullPath))
            {
              writer.Write("  ");
              requestCookie.Dump(writer, prefix);
            }
          }
        }
      }

      if (flags.Has(FileSystemTrackerDumpFlags.AccumulatedChanges))
      {
        // Repair first so removals that native watchers did not report appear in the dump.
        RepairSomeLostChanges();
        lock (myAccumulatedChanges)
        {
          IList<FileSystemChangeDelta> changes = myAccumulatedChanges.GetDeltas(prefix == null
            ? null
            : new[] { prefix }, IsIgnoredFolder);

          DumpFileSystemChange(prefix, writer, new FileSystemChange(changes));
        }
      }

      if (flags.Has(FileSystemTrackerDumpFlags.PendingChanges))
      {
        lock (myPendingChangesLock)
        {
          foreach (FileSystemChange pendingChange in myPendingChanges)
          {
            writer.WriteLine("--- Pending change");
            DumpFileSystemChange(prefix, writer, pendingChange);
          }
        }
      }
    }

    /// <summary>
    /// Moves every cookie of each watcher that newWatcher dominates onto newWatcher, keeping both
    /// maps in step, then drops and disposes the absorbed watcher. The key snapshot lets the map
    /// change during the loop; newWatcher need not be a key yet.
    /// </summary>
    private void Normalize(Watcher newWatcher)
    {
      lock (myWatchersLock)
      {
        foreach (var watcher in myWatcherToRequestsMap.Keys.ToArray())
        {
          if (watcher != newWatcher && newWatcher.WatcherData.Dominates(watcher.WatcherData))
          {
            foreach (var cookie in myWatcherToRequestsMap[watcher].ToArray())
            {
              myWatcherToRequestsMap.Add(newWatcher, cookie);
              myWatcherToRequestsMap.Remove(watcher, cookie);
              myRequestToWatcher[cookie] = newWatcher;
            }
            myWatcherToRequestsMap.RemoveKey(watcher);
            DisposeWatcher(watcher);
          }
        }
      }
    }

    /// <summary>
    /// Caller must hold myWatchersLock. A repeated request finds its count through cookie equality
    /// and only increments it, creating no watcher; a first request picks or creates a watcher and
    /// widens it if needed.
    /// </summary>
    [NotNull]
    private FileSystemTrackerRequestCookie AddToWatches([NotNull] FileSystemPath path, bool isDirectory,
      bool watchRecursively)
    {
      if (path == null)
      {
        throw new ArgumentNullException("path");
      }

      var cookie = new FileSystemTrackerRequestCookie(path, isDirectory, watchRecursively);

      int cookieCount;
      if (myRequestCookieCount.TryGetValue(cookie, out cookieCount))
      {
        myRequestCookieCount[cookie] = ++cookieCount;
        return cookie;
      }

      myRequestCookieCount.Add(cookie, 1);

      // A file request watches its parent directory filtered by the file name; a directory request
      // uses an empty filter.
      FileSystemPath directoryToWatch = isDirectory ? path : path.Directory;
      var newWatcherData = new WatcherData(directoryToWatch, watchRecursively, isDirectory ? string.Empty : path.Name);

      Watcher watcher = null;
      // Reuses the first watcher on the same directory or on a recursive ancestor.
      foreach (var kvp in myWatcherToRequestsMap)
      {
        var curWatcher = kvp.Key;
        var curWatcherPath = curWatcher.WatcherData.Path;
        bool existed = curWatcherPath.Equals(newWatcherData.Path) ||
                       curWatcherPath.IsPrefixOf(newWatcherData.Path) &&
                       curWatcher.WatcherData.IsRecursive;
        if (existed)
        {
          watcher = curWatcher;
          break;
        }
      }

      // No covering watcher: the new one first absorbs the watchers it dominates, then tries to
      // start its native watcher.
      if (watcher == null)
      {
        watcher = new Watcher(newWatcherData, null);
        Normalize(watcher);
        TryInitFileSystemWatcher(watcher);
      }

      myWatcherToRequestsMap.Add(watcher, cookie);
      myRequestToWatcher.Add(cookie, watcher);

      var watcherData = watcher.WatcherData;
      // A recursive, unfiltered watcher at or above the cookie path needs no widening. Example:
      // the only request, file C:\a\f.txt, yields (C:\a, non-recursive, "f.txt"); AdjustWatcher
      // then finds the data unchanged and returns.
      if (string.IsNullOrEmpty(watcherData.Filter) && watcherData.IsRecursive && watcherData.Path.IsPrefixOf(cookie.Path))
      {
        return cookie;
      }

      AdjustWatcher(watcher, cookie);
      return cookie;
    }

    /// <summary>
    /// Overloads without a lifetime leave release to the caller through UnadviseChanges.
    /// </summary>
    public virtual FileSystemTrackerRequestCookie AdviseFileChanges(FileSystemPath filePath)
    {
      lock (myWatchersLock)
        return AddToWatches(filePath, false, false);
    }

    public virtual void AdviseFileChanges(Lifetime lifetime, FileSystemPath path,
      Action<FileSystemChangeDelta> onChangeAction)
    {
      if (lifetime == null)
      {
        throw new ArgumentNullException("lifetime");
      }

      if (path == null)
      {
        throw new ArgumentNullException("path");
      }

      if (onChangeAction == null)
      {
        throw new ArgumentNullException("onChangeAction");
      }

      // The lifetime overload releases the cookie when the lifetime ends; the sink registration
      // below has the same lifetime.
      AdviseFileChanges(lifetime, path);
      RegisterSink(lifetime, path, onChangeAction);
    }

    public void AdviseDirectoryChanges(Lifetime lifetime, FileSystemPath path, bool watchRecursively,
      Action<FileSystemChangeDelta> onChangeAction)
    {
      if (lifetime == null)
      {
        throw new ArgumentNullException("lifetime");
      }

      if (path == null)
      {
        throw new ArgumentNullException("path");
      }

      if (onChangeAction == null)
      {
        throw new ArgumentNullException("onChangeAction");
      }

      AdviseDirectoryChanges(lifetime, path, watchRecursively);
      RegisterSink(lifetime, path, onChangeAction);
    }

    /// <summary>
    /// Wraps the callback in a fresh delegate so removal deletes exactly this registration even
    /// when the same callback is registered twice for one prefix.
    /// </summary>
    private void RegisterSink(Lifetime lifetime, FileSystemPath prefix, Action<FileSystemChangeDelta> onChangeAction)
    {
      var changeAction = new Action<FileSystemChangeDelta>(onChangeAction);
      lifetime.AddBracket(
        () =>
        {
          lock (myMapSinks)
            myMapSinks.Add(prefix, changeAction);
        },
        () =>
        {
          lock (myMapSinks)
            myMapSinks.Remove(prefix, changeAction);
        });
    }

    public virtual FileSystemTrackerRequestCookie AdviseFileChanges(Lifetime lifetime,
      FileSystemPath filePath)
    {
      var cookie = AdviseFileChanges(filePath);
      lifetime.AddAction(
        () => UnadviseChanges(cookie));
      return cookie;
    }

    public virtual FileSystemTrackerRequestCookie AdviseDirectoryChanges(Lifetime lifetime,
      FileSystemPath directoryPath, bool watchRecursively)
    {
      var cookie = AdviseDirectoryChanges(directoryPath, watchRecursively);
      lifetime.AddAction(() => UnadviseChanges(cookie));
      return cookie;
    }

    public virtual FileSystemTrackerRequestCookie AdviseDirectoryChanges(
      FileSystemPath directoryPath, bool watchRecursively)
    {
      lock (myWatchersLock)
        return AddToWatches(directoryPath, true, watchRecursively);
    }

    /// <summary>
    /// Two phases: counts are decremented first, and only cookies whose count reaches zero leave
    /// their watcher. Example: a path advised twice needs two calls before its watcher may be
    /// disposed. Null and unknown cookies are skipped in the first phase.
    /// </summary>
    public virtual void UnadviseChanges(params FileSystemTrackerRequestCookie[] requestCookies)
    {
      lock (myWatchersLock)
      {
        var cookiesToDispose = new List<FileSystemTrackerRequestCookie>();
        foreach (FileSystemTrackerRequestCookie requestCookie in requestCookies)
        {
          int cookieCount;
          if (requestCookie != null && myRequestCookieCount.TryGetValue(requestCookie, out cookieCount))
          {
            if (cookieCount == 1)
            {
              myRequestCookieCount.Remove(requestCookie);
              cookiesToDispose.Add(requestCookie);
            }
            else
            {
              myRequestCookieCount[requestCookie] = cookieCount - 1;
            }
          }
        }

        foreach (FileSystemTrackerRequestCookie requestCookie in cookiesToDispose)
        {
          if (!requestCookie.IsValid)
            throw new ArgumentException(
              string.Format("The request cookie has already been unadvised, path '{0}'",
                requestCookie.Path));

          if (!myRequestToWatcher.ContainsKey(requestCookie))
            throw new ArgumentException(
              string.Format("Unknown request cookie for path: '{0}'", requestCookie.Path));

          Watcher watcher = myRequestToWatcher[requestCookie];

          myRequestToWatcher.Remove(requestCookie);
          myWatcherToRequestsMap.Remove(watcher, requestCookie);
          // A watcher left with no requests is disposed; remaining watchers keep their widened
          // data.
          if (myWatcherToRequestsMap[watcher].Count == 0)
          {
            myWatcherToRequestsMap.RemoveKey(watcher);
            DisposeWatcher(watcher);
          }

          requestCookie.IsValid = false;
        }
      }
    }

    /// <summary>
    /// Answers from registered watcher data, so a directory counts as watched even while its native
    /// watcher is null.
    /// </summary>
    public bool IsDirectoryBeingWatched(FileSystemPath directory)
    {
      lock (myWatchersLock)
      {
        var directoryWatcherData = new WatcherData(directory, false, null);
        foreach (var watcher in myWatcherToRequestsMap.Keys)
        {
          if (watcher.WatcherData.Dominates(directoryWatcherData))
            return true;
        }

        return false;
      }
    }

    /// <summary>
    /// When an ancestor of a requested path has a FileRemoved event and the path itself has none,
    /// adds one: directories get an overflow event, files a FileRemoved event relative to the
    /// ancestor's watcher. Cookie paths are copied under myWatchersLock, released before
    /// myAccumulatedChangesLock is taken.
    /// </summary>
    private void RepairSomeLostChanges()
    {
      FileSystemPath[] directories;
      FileSystemPath[] files;
      lock (myWatchersLock)
      {
        directories =
          myRequestCookieCount.Keys.Where(x => x.IsDirectory).Select(x => x.Path).ToArray();
        files = myRequestCookieCount.Keys.Where(x => !x.IsDirectory).Select(x => x.Path).ToArray();
      }

      lock (myAccumulatedChangesLock)
      {
        foreach (FileSystemPath directory in directories)
        {
          FileSystemEvent fsEvent = myAccumulatedChanges.FindLongestPrefix(directory);
          if (fsEvent.Type == FileSystemEventType.FileRemoved && myAccumulatedChanges[directory].Type == FileSystemEventType.None)
          {
            myAccumulatedChanges[directory] = FileSystemEvent.CreateWatcherEventsBufferOverflowEvent(
              fsEvent.Watcher);
          }
        }

        foreach (FileSystemPath path in files)
        {
          FileSystemEvent fsEvent = myAccumulatedChanges.FindLongestPrefix(path);
          if (fsEvent.Type == FileSystemEventType.FileRemoved && myAccumulatedChanges[path].Type == FileSystemEventType.None)
          {
            myAccumulatedChanges[path] = FileSystemEvent.CreateFileRemovedEvent(
              fsEvent.Watcher, path.ConvertToRelativePath(fsEvent.Watcher.Directory).FullPath);
          }
        }
      }
    }

    /// <summary>
    /// Null paths returns every delta and replaces the trie; otherwise returns deltas for those
    /// paths and removes the entries at them. Ignored folders are filtered out of the returned
    /// deltas.
    /// </summary>
    public IList<FileSystemChangeDelta> GetAccumulatedChangesAndFlush(FileSystemPath[] paths)
    {
      lock (myAccumulatedChangesLock)
      {
        var result = myAccumulatedChanges.GetDeltas(paths, IsIgnoredFolder);
        if (paths != null)
        {
          foreach (FileSystemPath path in paths)
            myAccumulatedChanges.Remove(path);
        }
        else
        {
          myAccumulatedChanges = new FileSystemChangesPathTrie();
        }

        return result;
      }
    }

    /// <summary>
    /// Hands each overflowed watcher to the rescanner with RescanCommit as its callback, then
    /// empties the queue under the same lock.
    /// </summary>
    public void ProcessPendingRescans()
    {
      lock (myPendingFolderRescansLock)
      {
        foreach (JetFileSystemWatcher watcher in myPendingFolderRescans)
        {
          myDirectoryRescanner.RescanFolder(watcher, RescanCommit);
        }

        myPendingFolderRescans.Clear();
      }
    }

    /// <summary>
    /// Adds to the rescan result an entry for every request under the rescanned directory, an
    /// overflow event for directories and a change event for files, then queues the result as a
    /// pending batch and fires the commit event.
    /// </summary>
    private void RescanCommit(JetFileSystemWatcher watcher, FileSystemChangesPathTrie trie)
    {
      lock (myWatchersLock)
      {
        foreach (var pair in myWatcherToRequestsMap)
        {
          if (pair.Key.WatcherData.Path.IsPrefixOf(watcher.Directory))
          {
            foreach (var cookie in pair.Value)
            {
              if (watcher.Directory.IsPrefixOf(cookie.Path))
              {
                trie[cookie.Path] = cookie.IsDirectory
                  ? FileSystemEvent.CreateWatcherEventsBufferOverflowEvent(watcher)
                  : FileSystemEvent.CreateFileChangedEvent(
                    watcher,
                    cookie.Path.ConvertToRelativePath(watcher.Directory).FullPath);
              }
            }
          }
        }
      }

      lock (myPendingChangesLock)
      {
        myPendingChanges.Add(new FileSystemChange(trie.GetDeltas(null, IsIgnoredFolder)));
      }

      if (myCommitEvent != null)
        myCommitEvent.FireIncomingDontProlongate();
    }

    /// <summary>
    /// Collects watchers lacking a native watcher, checks their directories on disk outside the
    /// lock, then retries creation under the lock, rechecking that each is still lacking one.
    /// </summary>
    public void ProcessPendingWatchers()
    {
      if (myIsDisposing)
        return;

      var candidates = new List<Pair<Watcher, FileSystemPath>>();
      lock (myWatchersLock)
      {
        candidates.AddRange(myWatcherToRequestsMap.Keys.
                              Where(watcher => watcher.FileSystemWatcher == null).
                              Select(watcher => Pair.Of(watcher, watcher.WatcherData.Path)));
      }

      candidates = candidates.Where(x => x.Second.ExistsDirectory).ToList();
      if (candidates.Count == 0)
        return;

      // To avoid allocating & deallocating on every call
      var existed = new LocalList<FileSystemChangesPathTrie>();
      lock (myWatchersLock)
      {
        var candidateWatchers = new HashSet<Watcher>(Pair.GetFirsts(candidates));
        foreach (Watcher watcher in myWatcherToRequestsMap.Keys)
        {
          if (watcher.FileSystemWatcher == null && candidateWatchers.Contains(watcher))
          {
            TryInitFileSystemWatcher(watcher);
            // NoDirectory is the enum's default and also the reason recorded on WatcherDisposed
            // events, so a watcher that never had a native watcher or lost its directory reports
            // the directory's current contents as created.
            if (watcher.FileSystemWatcher != null && watcher.FileSystemWatcherNullReason == WatcherNullReason.NoDirectory)
            {
              var hitOnWatcher = new FileSystemChangesPathTrie();
              try
              {
                ProcessNewDirectoryRecursively(hitOnWatcher, watcher.WatcherData.Path, watcher.FileSystemWatcher);
              }
              catch (Exception ex)
              {
                Logger.LogExceptionSilently(ex);
                // A failed walk is logged and that watcher contributes no synthetic events, but
                // its new native watcher is kept.
                continue;
              }

              existed.Add(hitOnWatcher);
            }
          }
        }
      }
      // Invocation with no active pending watchers decreases performance of typing
      if (existed.Any())
      {
        lock (myAccumulatedChangesLock)
        {
          foreach (var changesTrie in existed)
            myAccumulatedChanges.MergeWith(changesTrie, (first, second) => second.Data);
        }
      }
    }

    /// <summary>
    /// Runs from the grouping event on the commit thread; the allowed flag is read again because it
    /// may have changed after the event was scheduled.
    /// </summary>
    private void AutoCommit()
    {
      myCommitThreadDispatcher.AssertAccess();
      if (!myAutoCommitAllowed.Value)
      {
        return;
      }

      DoCommit();
    }

    /// <summary>
    /// With no commit thread the commit runs synchronously; with one it is queued once the
    /// invocator exists, and before InitCommitThread has run the call does nothing.
    /// </summary>
    public virtual void CommitChanges(FileSystemPath[] paths = null)
    {
      if (myCommitThreadDispatcher == null)
      {
        // This block is only required for unit tests. Commit thread != null when in normal work mode

        DoCommit(paths);
      }
      else if (myCommitThreadInvocator != null)
      {
        myCommitThreadInvocator.Queue("DoCommit", () => DoCommit(paths));
      }
    }

    /// <summary>
    /// Recorded when a native watcher is detached: NoDirectory for WatcherDisposed events,
    /// WatcherError for overflows and errors.
    /// </summary>
    protected enum WatcherNullReason
    {
      NoDirectory,

      WatcherError,
    }

    /// <summary>
    /// Order matters: repairs and queued rescans come before the flush, pending batches are
    /// published before the accumulated batch, and an empty accumulated result adds no batch.
    /// </summary>
    private void DoCommit(FileSystemPath[] paths = null)
    {
      if (myIsDisposing)
        return;

      RepairSomeLostChanges();
      ProcessPendingRescans();
      IList<FileSystemChangeDelta> changes = GetAccumulatedChangesAndFlush(paths);
      var allChanges = new List<FileSystemChange>();
      lock (myPendingChangesLock)
      {
        allChanges.AddRange(myPendingChanges);
        myPendingChanges.Clear();

        if (changes.Count > 0)
          allChanges.Add(new FileSystemChange(changes));
      }

      // Changed fires while myMapSinks is locked, so other threads registering or removing sinks
      // wait until delivery ends.
      lock (myMapSinks)
      {
        foreach (FileSystemChange change in allChanges)
        {
          myChangedSignal.Fire(change);
          var sinks = myMapSinks;
          foreach (FileSystemChangeDelta delta in change.Deltas)
          {
            // Each delta is matched against every sink prefix; FindChangeDelta gives the part at
            // that prefix, and Logger.Catch keeps one failing callback from stopping the others.
            foreach (FileSystemPath path in sinks.Keys)
            {
              try
              {
                FileSystemChangeDelta childdelta = delta.FindChangeDelta(path);
                if (childdelta != null)
                {
                  sinks.GetValuesCollection(path).ForEach(f => Logger.Catch(
                    () => f(childdelta)));
                }
              }
              catch (Exception ex)
              {
                Logger.LogException(ex);
              }
            }
          }
        }
      }
    }

    public virtual ISignal<FileSystemChange> Changed
    {
      get { return myChangedSignal; }
    }

    /// <summary>
    /// Exact-path membership only; callers supply the subtree handling.
    /// </summary>
    private bool IsIgnoredFolder(FileSystemPath folderPath)
    {
      lock (myAccumulatedChanges)
      {
        return myIgnoredFolders.Contains(folderPath);
      }
    }

    /// <summary>
    /// Handles native watcher events: file events go into the trie under myAccumulatedChangesLock,
    /// failed watchers are collected and detached afterwards under myWatchersLock, so the two locks
    /// are never held together here.
    /// </summary>
    void JetFileSystemWatcher.IWatcherEvents.OnFileSystemChanged(FileSystemEvent[] events)
    {
      if (myIsDisposing)
        return;

      var badWatchers = new LocalList<Pair<JetFileSystemWatcher, WatcherNullReason>>();
      var buggyWatchers = new LocalList<JetFileSystemWatcher>();

      lock (myAccumulatedChangesLock)
      {
        foreach (FileSystemEvent fsEvent in events)
        {
          FileSystemPath fullPath = fsEvent.FullPath;
          switch (fsEvent.Type)
          {
            // An overflow both detaches the native watcher and queues its folder for rescan.
            case FileSystemEventType.EventsBufferOverflow:
              if (myIsInInternalMode)
                Logger.LogMessage("events buffer overflow for {0}", fsEvent.Watcher);
              buggyWatchers.Add(fsEvent.Watcher);
              badWatchers.Add(Pair.Of(fsEvent.Watcher, WatcherNullReason.WatcherError));
              break;
            case FileSystemEventType.WatcherDisposed:
              badWatchers.Add(Pair.Of(fsEvent.Watcher, WatcherNullReason.NoDirectory));
              break;
            case FileSystemEventType.WatcherError:
              badWatchers.Add(Pair.Of(fsEvent.Watcher, WatcherNullReason.WatcherError));
              break;
            case FileSystemEventType.WatcherErrorString:
              var message = string.Format("{0}: {1}", fsEvent.Watcher, fsEvent.ErrorMessage);
              if (myIsInInternalMode)
                Logger.LogError(message);
              else
                Logger.LogMessage(message);
              badWatchers.Add(Pair.Of(fsEvent.Watcher, WatcherNullReason.WatcherError));
              break;
            case FileSystemEventType.FileCreated:
              bool createFakeEvent = true;
              try
              {
                // A new directory under a recursive watcher is expanded into events for its whole
                // content; otherwise, or if the walk throws, the raw event is recorded.
                if (fsEvent.Watcher.IncludeSubdirectories && fsEvent.FullPath.ExistsDirectory)
                {
                  ProcessNewDirectoryRecursively(myAccumulatedChanges, fsEvent.FullPath, fsEvent.Watcher);
                  createFakeEvent = false;
                }
              }
              catch (Exception ex)
              {
                Logger.LogMessage("Exception while processing FileSystemEventType.FileCreated: " + ex);
              }

              if (createFakeEvent)
              {
                myAccumulatedChanges.Add(fsEvent.FullPath, fsEvent);
              }
              break;
            case FileSystemEventType.FileRemoved:
            case FileSystemEventType.FileChanged:
              myAccumulatedChanges.Add(fsEvent.FullPath, fsEvent);
              break;
            case FileSystemEventType.FileRenamed:
              // A rename is recorded only when the path has no earlier event, so an earlier
              // create, change or remove is kept.
              var oldEvent = myAccumulatedChanges[fullPath];
              if (oldEvent.Type == FileSystemEventType.None)
                myAccumulatedChanges.Add(fullPath, fsEvent);
              break;
            default:
              Logger.LogError("Unsupported FileSystemEventType {0}", fsEvent.Type);
              break;
          }
        }
      }

      // Clears the native watcher from every Watcher that uses it; a Watcher shared by several
      // cookies is visited more than once, which is harmless. ProcessPendingWatchers later
      // recreates it.
      if (badWatchers.Any())
      {
        lock (myWatchersLock)
        {
          foreach (Pair<JetFileSystemWatcher, WatcherNullReason> pair in badWatchers)
          {
            foreach (var watcher in myRequestToWatcher.Values)
            {
              if (watcher.FileSystemWatcher == pair.First)
              {
                watcher.FileSystemWatcher = null;
                watcher.FileSystemWatcherNullReason = pair.Second;
              }
            }
          }
        }
      }

      if (buggyWatchers.Any())
      {
        lock (myPendingFolderRescansLock)
        {
          myPendingFolderRescans.AddRange(buggyWatchers.ResultingList());
        }
      }

      if (myCommitEvent != null)
        myCommitEvent.FireIncomingDontProlongate();
    }

    /// <summary>
    /// Mutable watch unit used as a map key by reference; FileSystemWatcher is null while disabled,
    /// while the directory is missing, after a failed creation or after detachment.
    /// </summary>
    protected class Watcher
    {
      [CanBeNull]
      public JetFileSystemWatcher FileSystemWatcher;

      [NotNull]
      public WatcherData WatcherData;

      public WatcherNullReason FileSystemWatcherNullReason;

      public Watcher(WatcherData path, JetFileSystemWatcher fileSystemWatcher)
      {
        WatcherData = path;
        FileSystemWatcher = fileSystemWatcher;
      }

      public void Dump(TextWriter writer, FileSystemPath volativePrefix)
      {
        string state = FileSystemWatcher == null
          ? "<NULL>"
          : (FileSystemWatcher.Disposed
            ? "Disposed"
            : "On");

        writer.WriteLine("WatcherData:{0}, FileSystemWatcher:{1}",
          WatcherData.ToString(volativePrefix),
          state);
      }
    }

    /// <summary>
    /// Immutable directory, recursion and file-name filter triple with value equality, used to
    /// decide which watcher covers which request.
    /// </summary>
    protected class WatcherData : IEquatable<WatcherData>
    {
      public readonly string Filter;
      public readonly bool IsRecursive;
      public readonly FileSystemPath Path;

      public WatcherData(FileSystemPath path, bool isRecursive, string filter)
      {
        Path = path;
        IsRecursive = isRecursive;
        Filter = filter;
      }

      public string ToString(FileSystemPath volatilePrefix)
      {
        return string.Format("(Path '{0}' IsRecursive:{1} Filter:{2})",
          volatilePrefix == null
            ? Path
            : Path.ConvertToRelativePath(volatilePrefix), IsRecursive, Filter);
      }

      public bool Equals(WatcherData watcherData)
      {
        if (watcherData == null)
        {
          return false;
        }

        if (!Equals(Path, watcherData.Path))
        {
          return false;
        }

        if (!Equals(IsRecursive, watcherData.IsRecursive))
        {
          return false;
        }

        if (!Equals(Filter, watcherData.Filter))
        {
          return false;
        }

        return true;
      }

      /// <summary>
      /// True when this data covers everything the other covers. Examples: (C:\a, recursive)
      /// dominates (C:\a\b, any); (C:\a, non-recursive, "") dominates (C:\a, non-recursive, "f"); a
      /// non-recursive C:\a dominates nothing below it.
      /// </summary>
      public bool Dominates(WatcherData otherData)
      {
        if (Equals(otherData))
          return true;

        return Path.IsPrefixOf(otherData.Path) && DominatesIfPrefix(otherData);
      }

      private bool DominatesIfPrefix(WatcherData otherData)
      {
        if (Path == otherData.Path)
        {
          if (IsRecursive)
            return true;
          if (otherData.IsRecursive)
            return false;
          return string.IsNullOrEmpty(Filter) ||
                 string.Compare(Filter, otherData.Filter, StringComparison.InvariantCultureIgnoreCase) == 0;
        }

        // A strict descendant is covered exactly when this data is recursive; the filter is not
        // checked here.
        return IsRecursive;
      }

      public override bool Equals(object obj)
      {
        if (ReferenceEquals(this, obj))
          return true;
        return Equals(obj as WatcherData);
      }

      /// <summary>
      /// Combines the three fields with multiplier 29; a null filter contributes 0.
      /// </summary>
      public override int GetHashCode()
      {
        int hash = Path.GetHashCode();
        hash = 29*hash + IsRecursive.GetHashCode();
        hash = 29*hash + (Filter != null ? Filter.GetHashCode() : 0);
        return hash;
      }
    }
  }
}
