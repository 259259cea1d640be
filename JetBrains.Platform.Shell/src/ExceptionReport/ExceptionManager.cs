/*
 * Keeps an observable, in-memory list of exception reports and mirrors it onto a storage directory
 * holding one binary-serialized file per report. The constructor starts a background task that
 * waits ten seconds and then calls Load; CreateExceptionData calls Load itself if it has not yet
 * completed. Load reads the stored files, prunes them with Cleanup, and only then subscribes to
 * changes. After that, adds write a new file, removes delete the file, and Changed rewrites it,
 * while directory events come back through Visit. PersistedFileName links each entry to its file,
 * and all reads and writes of the list lock on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Application.FileSystemTracker;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.Application.ExceptionReport
{
  public class ExceptionManager : RecursiveFileSystemChangeDeltaVisitor, IDisposable
  {
    /// <summary>
    /// Cleanup prunes once the list holds this many entries or more, and keeps removing the oldest
    /// until fewer remain. For example, 100 entries become 99, and 105 entries lose their 6 oldest.
    /// </summary>
    private const int NumberOfExceptionsToStore = 100;

    private readonly Lifetime myLifetime;
    private readonly ICollectionEvents<ExceptionData> myExceptions;

    /// <summary>
    /// Two reports count as the same exception when their cached stack traces are equal. Any
    /// failure during the lookup makes them count as different.
    /// </summary>
    [NotNull] private readonly Func<PersistableExceptionData, PersistableExceptionData, bool> myExceptionDataEqualityComparer;
    /// <summary>
    /// Captured from the thread that builds the manager; Visit posts entry updates back to it.
    /// </summary>
    private readonly JetDispatcher myDispatcher = JetDispatcher.CurrentDispatcher;
    private readonly ExceptionStackTraceCache myExceptionStackTraceCache;
    private readonly ExceptionStorageLocator myStorageLocator;

    [CanBeNull] private readonly IApplicationDescriptor myApplicationDescriptor;
    [CanBeNull] private readonly IFileSystemTracker myFileSystemTracker;
    [CanBeNull] private readonly IProperty<bool> myWatchExceptionStorage;
    [CanBeNull] private readonly IExceptionStorageBehavior myExceptionStorageBehavior;

    /// <summary>
    /// Set only at the end of a full Load. Every early return in Load leaves it false, so the next
    /// CreateExceptionData tries to load again.
    /// </summary>
    private bool myIsUpToDate;

    /// <summary>
    /// Fired once, after the stored reports have been loaded and all subscriptions are in place.
    /// </summary>
    public ISimpleSignal ExceptionsLoaded;

    public ExceptionManager(Lifetime lifetime,
                            ExceptionStorageLocator storageLocator,
                            [CanBeNull] IApplicationDescriptor applicationDescriptor,
                            [CanBeNull] IFileSystemTracker fileSystemTracker = null,
                            [CanBeNull] IProperty<bool> watchExceptionStorage = null,
                            [CanBeNull] IExceptionStorageBehavior exceptionStorageBehavior = null)
    {
      myLifetime = lifetime;
      myStorageLocator = storageLocator;
      myApplicationDescriptor = applicationDescriptor;
      myExceptions = new CollectionEvents<ExceptionData>(myLifetime, "ExceptionManager.Exceptions");
      // Keeps the four count properties current for every add and remove, including those made
      // while loading.
      myExceptions.AddRemove.Advise(myLifetime, UpdateCounters);
      ExceptionsLoaded = new SimpleSignal(lifetime, "ExceptionManager.ExceptionsLoaded");
      myExceptionStackTraceCache = new ExceptionStackTraceCache();
      myFileSystemTracker = fileSystemTracker;
      myWatchExceptionStorage = watchExceptionStorage;
      myExceptionStorageBehavior = exceptionStorageBehavior;
      myExceptionDataEqualityComparer = (x, y) =>
                                          {
                                            try
                                            {
                                              var xStackTrace = myExceptionStackTraceCache.GetStackTrace(x);
                                              var yStackTrace = myExceptionStackTraceCache.GetStackTrace(y);

                                              return xStackTrace.Equals(yStackTrace);
                                            }
                                            catch (Exception) { }

                                            return false;
                                          };
      // Loading is deferred by ten seconds on a background task. A CreateExceptionData call before
      // then loads immediately, and the later task returns early once myIsUpToDate is set.
      ThreadManager.Instance.ExecuteTask(() =>
                                           {
                                             Thread.Sleep(10000);
                                             Load();
                                           }, ApartmentState.Unknown);
    }

    /// <summary>
    /// Recomputes all four counts while holding the list lock. If a count throws, the exception is
    /// swallowed, and that property and those after it keep their previous values.
    /// </summary>
    private void UpdateCounters()
    {
      lock (myExceptions)
      {
        try
        {
          PendingCountProperty = PendingCount();
          ReadCountProperty = ReadCount();
          UnreadCountProperty = UnreadCount();
          SubmitInProgressCountProperty = SubmitInProgressCount();
        }
        catch { }
      }
    }

    /// <summary>
    /// Applies one change event from the storage directory to the list. A changed file is re-read
    /// and merged into its entry; an added file becomes a new entry unless its name is already
    /// known; a deleted file removes its entry. All errors are swallowed, so a bad file or event is
    /// ignored.
    /// </summary>
    public override void Visit([NotNull] FileSystemChangeDelta delta)
    {
      base.Visit(delta);
      try
      {
        // CHANGED and DELETED identify the file by its old path, and ADDED switches to the new
        // path.
        var filePath = delta.OldPath;
        switch (delta.ChangeType)
        {
          case FileSystemChangeType.CHANGED:

            // The file may already be gone by the time the event is handled.
            if (!filePath.ExistsFile)
              return;

            ExceptionData changedException;
            lock (myExceptions)
              changedException = myExceptions.FirstOrDefault(ed => ed.PersistedFileName == filePath.Name);
            if (changedException == null)
              return;

            var persistableExceptionData = filePath.ReadStream(s => (PersistableExceptionData) new BinaryFormatter().Deserialize(s));
            // UpdateWith runs on the dispatcher thread captured at construction, and only while
            // the lifetime is alive.
            myDispatcher.BeginInvoke(myLifetime, "UpdateExceptionData",
                                     () => changedException.UpdateWith(persistableExceptionData));
            break;

          case FileSystemChangeType.ADDED:

            filePath = delta.NewPath;
            if (!filePath.ExistsFile)
              return;

            // Skips files already tied to an entry, such as one ProcessAdd has written and named.
            lock (myExceptions)
            {
              if (myExceptions.Any(e => e.PersistedFileName == filePath.Name))
                return;
            }


            var newExceptionData = filePath.ReadStream(s => (PersistableExceptionData) new BinaryFormatter().Deserialize(s));
            // Naming the entry before adding it makes ProcessAdd skip it, so the file is not
            // written a second time.
            newExceptionData.PersistedFileName = filePath.Name;
            lock (myExceptions)
            {
              myExceptions.Add(newExceptionData.ToExceptionData(myLifetime));
            }
            break;

          case FileSystemChangeType.DELETED:

            var oldExceptionData = myExceptions.FirstOrDefault(ed => ed.PersistedFileName == filePath.Name);

            if (oldExceptionData == null)
              return;

            lock (myExceptions)
            {
              // Checked again under the lock because the entry may have been removed after the
              // lookup above.
              if (myExceptions.Contains(oldExceptionData))
              {
                myExceptions.Remove(oldExceptionData);
              }
            }
            break;
        }
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Registered by Load as the directory-change callback. Changes are ignored only when a watch
    /// property was supplied and is false; without one, changes are always handled.
    /// </summary>
    private void OnFileSystemChanged(FileSystemChangeDelta fileSystemChange)
    {
      if (myWatchExceptionStorage != null && !myWatchExceptionStorage.Value)
        return;
      fileSystemChange.Accept(this);
    }

    public ICollectionEvents<ExceptionData> Exceptions
    {
      get
      {
        if (myExceptions == null)
          throw new InvalidOperationException("ExceptionManager has not loaded exceptions from storage yet");

        return myExceptions;
      }
    }

    /// <summary>
    /// Records an exception and returns its entry, loading storage first if needed. Once the
    /// lifetime is terminated, it returns a standalone entry built under a temporary lifetime and
    /// never adds it to the list. Otherwise a matching entry (see Compare) has its count bumped and
    /// its Exception replaced, and a new exception is added to the list. Returns null only when the
    /// list is null.
    /// </summary>
    public ExceptionData CreateExceptionData([NotNull] Exception exception)
    {
      if (!myIsUpToDate)
        Load();

      if (myExceptions == null)
        return null;

      if (myLifetime.IsTerminated)
      {
        ExceptionData exceptionData = null;
        Lifetimes.Using(lt =>
                          {
                            exceptionData = new ExceptionData(lt, exception,
                                                              myApplicationDescriptor != null
                                                                ? myApplicationDescriptor.ProductVersion
                                                                : null);
                          });

        return exceptionData;
      }

      // Built before the lookup because the comparer needs a full report to take its stack trace.
      var temp = new ExceptionData(myLifetime, exception,
                                   myApplicationDescriptor != null ? myApplicationDescriptor.ProductVersion : null);

      ExceptionData existingExceptionData;
      lock (myExceptions)
        existingExceptionData = myExceptions.FirstOrDefault(data => Compare(data, temp));

      if (existingExceptionData != null)
      {
        existingExceptionData.NumberOfTimesHappenedProperty.Value++;
        existingExceptionData.Exception = exception;
        return existingExceptionData;
      }

      {
        var newExceptionData = temp;
        lock (myExceptions)
        {
          // Adding fires AddRemove, which updates the counts and, after Load, lets ProcessAdd
          // write the new report to disk.
          myExceptions.Add(newExceptionData);
        }

        // Any later change to the entry rewrites its file through ProcessChange.
        newExceptionData.Changed.Advise(myLifetime, () => ProcessChange(newExceptionData));
        return newExceptionData;
      }
    }

    public bool Compare(PersistableExceptionData x, PersistableExceptionData y)
    {
      return myExceptionDataEqualityComparer(x, y);
    }

    /// <summary>
    /// A supplied storage behavior overrides the locator's own flag.
    /// </summary>
    private bool StoreExceptions
    {
      get
      {
        if (myExceptionStorageBehavior == null)
          return myStorageLocator.StoresExceptions;
        return myExceptionStorageBehavior.StoreExceptions;
      }
    }

    /// <summary>
    /// Reads every stored report into the list, prunes with Cleanup, and then wires up persistence
    /// and directory watching. It does nothing if storing is off, the lifetime is over, or the
    /// directory is missing, and it leaves myIsUpToDate false in those cases.
    /// </summary>
    private void Load()
    {
      if (myIsUpToDate)
        return;
      if (!StoreExceptions)
        return;
      if (myLifetime.IsTerminated)
        return;

      var storagePath = myStorageLocator.GetStorageLocation();
      if (storagePath.Exists == FileSystemPath.Existence.Missing)
        return;

      IFormatter formatter = new BinaryFormatter();

      foreach (var path in storagePath.GetChildFiles("*"))
      {
        try
        {
          // A file that fails to deserialize is skipped silently and stays on disk.
          var exceptionData = path.ReadStream((Func<System.IO.Stream, PersistableExceptionData>)(stream => (PersistableExceptionData)formatter.Deserialize(stream)));

          // The name ties the entry to its file. Reports left as Created or SubmissionInProgress
          // by an earlier run are reset to Read, so they no longer count as new for
          // GetNewExceptions or as in-progress submissions.
          exceptionData.PersistedFileName = path.Name;

          // NOTE: make sure here that all exceptions are Read
          if (ExceptionDataStatus.FromString(exceptionData.Status) == ExceptionDataStatus.Created)
            exceptionData.Status = ExceptionDataStatus.Read.ToString();
          else if (ExceptionDataStatus.FromString(exceptionData.Status) == ExceptionDataStatus.SubmissionInProgress)
            exceptionData.Status = ExceptionDataStatus.Read.ToString();

          lock (myExceptions)
          {
            // NOTE: make sure here that all exceptions are loaded
            myExceptions.Add(exceptionData.ToExceptionData(myLifetime));
          }

        }
        catch (Exception)
        {
        }
      }

      // NOTE: The last exceptions are left, the rest is deleted
      Cleanup();

      // These subscriptions come after loading and Cleanup, so entries read from disk are not
      // written back and pruned entries do not trigger a second delete.
      lock (myExceptions)
      {
        foreach (var data in myExceptions)
        {
          var exceptionData = data;
          // The local copy makes each handler capture its own entry.
          data.Changed.Advise(myLifetime, () => ProcessChange(exceptionData));
        }
      }
      // Adds go to ProcessAdd, which writes a file, and removes go to ProcessRemove, which deletes
      // one.
      myExceptions.AddRemove.Advise_NoAcknowledgement(myLifetime, args =>
                                                                    {
                                                                      if (args.IsAdding)
                                                                      {
                                                                        ProcessAdd(args.Value);
                                                                      }
                                                                      else if (args.IsRemoving)
                                                                      {
                                                                        ProcessRemove(args.Value);
                                                                      }
                                                                    });

      if (myFileSystemTracker != null)
      {
        // Outside changes to the storage directory reach Visit through OnFileSystemChanged.
        myFileSystemTracker.AdviseDirectoryChanges(myLifetime, storagePath, false,
                                                   OnFileSystemChanged);
      }

      myIsUpToDate = true;
      ExceptionsLoaded.Fire();
    }

    /// <summary>
    /// Writes a newly added report to a fresh randomly named .ex file and records that name.
    /// Entries that already have a file name, such as those loaded or picked up by Visit, are
    /// skipped. If the write fails, the name stays empty and the report exists in memory only.
    /// Cleanup runs after every write to keep the directory under the cap.
    /// </summary>
    private void ProcessAdd(ExceptionData newExceptionData)
    {
      if (!string.IsNullOrEmpty(newExceptionData.PersistedFileName))
        return;
      if (!StoreExceptions)
        return;

      var storagePath = myStorageLocator.GetStorageLocation();
      if (storagePath.Exists == FileSystemPath.Existence.Missing)
        storagePath.CreateDirectory();

      ReentrancyGuard.Current.ExecuteOrQueue("ExceptionManager.StoreAddedException", () =>
                                                                                       {
                                                                                         IFormatter formatter = new BinaryFormatter();
                                                                                         try
                                                                                         {
                                                                                           var name = GetRandomFileName(storagePath);
                                                                                           name.WriteStreamExclusive(
                                                                                             stream =>
                                                                                               formatter.Serialize(
                                                                                                 stream,
                                                                                                 newExceptionData
                                                                                                   .
                                                                                                   ToPersistableExceptionData()));
                                                                                           newExceptionData.PersistedFileName = name.Name;
                                                                                         }
                                                                                         catch (Exception)
                                                                                         {
                                                                                         }

                                                                                         Cleanup();
                                                                                       });
    }

    /// <summary>
    /// Tries up to ten random names. If all of them exist it throws, which the caller in ProcessAdd
    /// swallows.
    /// </summary>
    [NotNull]
    private static FileSystemPath GetRandomFileName(FileSystemPath storagePath)
    {
      for (int i = 0; i < 10; i++)
      {
        var filePath = storagePath.Combine(StringUtil.GenerateRandomName() + ".ex");
        if (!filePath.ExistsFile)
          return filePath;
      }

      throw new InvalidOperationException("Failed to find a file name that doesn't exist yet");
    }

    /// <summary>
    /// Only entries backed by a file need deletion. Cleanup clears the name first, so it does not
    /// reach this path.
    /// </summary>
    private void ProcessRemove(PersistableExceptionData oldExceptionData)
    {
      if (string.IsNullOrEmpty(oldExceptionData.PersistedFileName))
        return;

      ReentrancyGuard.Current.ExecuteOrQueue("ExceptionManager.RemoveStoredException",
                                         () => DeleteExceptionData(oldExceptionData));
    }

    /// <summary>
    /// Does nothing when storing is off, the directory is missing, or the file is absent, and it
    /// swallows delete errors.
    /// </summary>
    private void DeleteExceptionData(PersistableExceptionData oldExceptionData)
    {
      if (!StoreExceptions)
        return;

      try
      {
        var storagePath = myStorageLocator.GetStorageLocation();
        if (storagePath.Exists == FileSystemPath.Existence.Missing)
          return;
        var filePath = storagePath.Combine(oldExceptionData.PersistedFileName);
        if (filePath.Exists == FileSystemPath.Existence.File)
          filePath.Delete();
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Counts are refreshed first because status changes shift them even when nothing is stored.
    /// Only an existing file is rewritten; an entry with no name or no file is never given one
    /// here.
    /// </summary>
    private void ProcessChange(ExceptionData exception)
    {
      UpdateCounters();

      if (!StoreExceptions)
        return;

      var storagePath = myStorageLocator.GetStorageLocation();
      if (storagePath.Exists == FileSystemPath.Existence.Missing)
        storagePath.CreateDirectory();

      ReentrancyGuard.Current.ExecuteOrQueue("ExceptionManager.ProcessChange", () =>
                                                                               {
                                                                                 if (exception.PersistedFileName == null)
                                                                                   return;

                                                                                 var filePath = storagePath.Combine(exception.PersistedFileName);
                                                                                 if (filePath.Exists == FileSystemPath.Existence.Missing)
                                                                                   return;

                                                                                 IFormatter formatter = new BinaryFormatter();
                                                                                 try
                                                                                 {
                                                                                   filePath.WriteStreamExclusive(
                                                                                     stream =>
                                                                                     formatter.Serialize(stream,
                                                                                                         exception
                                                                                                           .
                                                                                                           ToPersistableExceptionData()));
                                                                                 }
                                                                                 catch (Exception)
                                                                                 {
                                                                                 }
                                                                               });
    }

    /// <summary>
    /// Runs two passes. The first removes reports from older product versions, and only when a
    /// descriptor is present; for example, a 7.1 report goes when the current version is 8.0, while
    /// reports with no version stay. The second drops the least recently seen reports until fewer
    /// than NumberOfExceptionsToStore remain.
    /// </summary>
    private void Cleanup()
    {
      // remove exceptions of older product versions
      List<ExceptionData> exceptionsToDelete;
      lock (myExceptions)
        exceptionsToDelete = myApplicationDescriptor == null ? new List<ExceptionData>(0) : myExceptions
          .Where(ed => ed.ProductVersion != null && ed.ProductVersion < myApplicationDescriptor.ProductVersion)
          .ToList();

      foreach (var toDelete in exceptionsToDelete)
      {
        DeleteExceptionData(toDelete);
        // The name is cleared before removal so the AddRemove handler's ProcessRemove finds no
        // file and does not queue a second delete.
        toDelete.PersistedFileName = null;
        lock (myExceptions)
          myExceptions.Remove(toDelete);
      }

      // remove old ones
      if (myExceptions.Count < NumberOfExceptionsToStore)
        return; // no cleanup needed

      exceptionsToDelete = new List<ExceptionData>(myExceptions);
      // Sorted ascending by last occurrence, so index 0 is always the oldest report.
      exceptionsToDelete.Sort((x, y) => x.WhenLastHappenedProperty.Value.CompareTo(y.WhenLastHappenedProperty.Value));
      while (exceptionsToDelete.Count >= NumberOfExceptionsToStore)
      {
        var toDelete = exceptionsToDelete[0];
        DeleteExceptionData(toDelete);
        exceptionsToDelete.RemoveAt(0);
        toDelete.PersistedFileName = null;
        lock (myExceptions)
          myExceptions.Remove(toDelete);
      }
    }

    /// <summary>
    /// Returns a snapshot, taken under the lock, of the reports still in Created status. Later
    /// changes to the list do not affect the returned collection.
    /// </summary>
    public ICollection<ExceptionData> GetNewExceptions()
    {
      ICollection<ExceptionData> newExceptions;
      lock (myExceptions)
        newExceptions = myExceptions.Where(e => e.StatusProperty.Value == ExceptionDataStatus.Created).ToList();
      return newExceptions;
    }

    private int PendingCount()
    {
      return ExceptionCount(IsPending);
    }

    public int PendingCountProperty { get; private set; }

    private int UnreadCount()
    {
      return ExceptionCount(IsUnread);
    }

    public int UnreadCountProperty { get; private set; }

    private int ReadCount()
    {
      return ExceptionCount(IsRead);
    }

    public int ReadCountProperty { get; private set; }

    private int SubmitInProgressCount()
    {
      return ExceptionCount(IsSubmitInProgress);
    }

    public int SubmitInProgressCountProperty { get; private set; }

    /// <summary>
    /// Takes no lock itself; UpdateCounters calls it while holding the list lock.
    /// </summary>
    private int ExceptionCount(Func<ExceptionData, bool> predicate)
    {
      return myExceptions.Count(predicate);
    }

    /// <summary>
    /// Pending covers Created, Muted and Read, so PendingCount always equals UnreadCount plus
    /// ReadCount.
    /// </summary>
    private static bool IsPending(ExceptionData e)
    {
      return e.StatusProperty.Value.IsAnyOf(ExceptionDataStatus.Created, ExceptionDataStatus.Muted,
                                            ExceptionDataStatus.Read);
    }

    private static bool IsUnread(ExceptionData e)
    {
      return e.StatusProperty.Value.IsAnyOf(ExceptionDataStatus.Created, ExceptionDataStatus.Muted);
    }

    private static bool IsSubmitInProgress(ExceptionData e)
    {
      return e.StatusProperty.Value == ExceptionDataStatus.SubmissionInProgress;
    }

    private static bool IsRead(ExceptionData e)
    {
      return e.StatusProperty.Value.IsAnyOf(ExceptionDataStatus.Read);
    }

    /// <summary>
    /// Nothing to release here; every subscription ends with the constructor's lifetime.
    /// </summary>
    public void Dispose()
    {
    }
  }
}
