/*
 * Keeps an in-memory settings storage in step with an XML file on disk. It loads the file at start
 * and whenever the file or the disk-access permission changes, saves when the storage turns dirty,
 * and does a forced write when saving to disk stops being allowed. Reload and Save_WriteFile both
 * run under one serialization lock. They share myLastLoadedStamp (path plus modification time),
 * which lets a save notice outside edits and lets the tracker ignore our own writes. A failed
 * reload or save sets a flag that queues a retry every minute until one succeeds. A routine save
 * first asks permission on the main thread, then writes on a background thread through an
 * in-memory buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Application.FileSystemTracker;
using JetBrains.DataFlow;
using JetBrains.Application.Settings.Storage.Format;
using JetBrains.Extension;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.Util.dataStructures;
using System.Windows;
using System.Windows.Markup;

namespace JetBrains.Application.Settings.Storage.Persistence
{
  /// <summary>
  /// One instance owns one storage and one path property; all disk work for that storage goes
  /// through its Reload and Save paths.
  /// </summary>
  public class SettingsStoreSerializationToXmlDiskFile
  {
    /// <summary>
    /// First retry delay when opening the file fails; each later delay doubles. If every attempt
    /// fails at once, the waits run 10, 20, 40 … 5120 ms. That gives about 11 attempts over roughly
    /// 10.2 s before the MaxReadStreamAccessWaitMs budget stops the loop.
    /// </summary>
    private static readonly int StreamAccessRetryInitialMs = 10;
    /// <summary>
    /// Time budget for the open-retry loops, checked at the top of each iteration; it applies to
    /// both reading and writing.
    /// </summary>
    private static readonly int MaxReadStreamAccessWaitMs = 10000;
    /// <summary>
    /// Period of the recurring retries queued while myIsReloadReschedulled or myIsSaveReschedulled
    /// is true.
    /// </summary>
    private static readonly TimeSpan RescheduleOnFailedSaveOrReloadInterval = TimeSpan.FromMinutes(1);

    /// <summary>
    /// How long a file that was seen once and then vanished is treated as possibly reappearing
    /// before a reload proceeds without it.
    /// </summary>
    private readonly TimeSpan OptionWaitForDisappearedFileTimeout = TimeSpan.FromSeconds(16);
    /// <summary>
    /// Grouping window: dirty notifications that arrive within this interval collapse into one
    /// background save.
    /// </summary>
    private readonly TimeSpan OptionSaveWhenDirtyInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Timeout for taking myLockSerialization, both in Reload/Save_WriteFile and when the lifetime
    /// terminates.
    /// </summary>
    private readonly TimeSpan OptionLockTimeout = TimeSpan.FromSeconds(16);

    /// <summary>
    /// Serializes reloads and writes against each other. The termination action also takes and
    /// releases it, so termination waits for any serialization in progress.
    /// </summary>
    private readonly LockObject myLockSerialization = new LockObject();

    private readonly Lifetime myLifetime;
    private readonly ISettingsStorageStreamSerialization myStorage;

    /// <summary>
    /// Current file location. A null or empty value makes reload and save abort. A change triggers
    /// a full overwrite at the new location and moves file tracking there.
    /// </summary>
    [NotNull] public readonly IProperty<FileSystemPath> Path;
    private readonly IThreading myThreading;
    private readonly FileSettingsStorageBehavior myBehavior;

    /// <summary>
    /// While true, Init_ReschedulledSaveOrReload keeps a one-minute recurring reload queued. It is
    /// only set through ReloadReschedulled, which writes via the dispatcher.
    /// </summary>
    private readonly IProperty<bool> myIsReloadReschedulled;
    /// <summary>
    /// Same as myIsReloadReschedulled, but for saves; set through SaveReschedulled.
    /// </summary>
    private readonly IProperty<bool> myIsSaveReschedulled;

    /// <summary>
    /// Path and UTC modification time recorded after the last successful read or write.
    /// DateTime.MinValue stands in for a missing file or a failed stamp query.
    /// </summary>
    private Pair<FileSystemPath, DateTime> myLastLoadedStamp;
    /// <summary>
    /// UTC time a previously seen file was first found missing; null while no disappearance is
    /// being timed.
    /// </summary>
    private DateTime? myUtcTimeFileDisappeared;
    /// <summary>
    /// Set when the last load failed or had loud errors. Non-forced saves then refuse to write, and
    /// forced saves back up the file before overwriting it.
    /// </summary>
    private bool myIsStorageCorruptedOnLoad;
    private readonly ILogger myLogger;

    /// <summary>
    /// Initial loads with SettingsStorageLoadFlag.Initial and gives up at once on a missing file.
    /// FileChange loads with Override and may wait for the file to reappear.
    /// </summary>
    public enum ReloadReason
    {
      Initial,
      FileChange
    }

    // Applies only if no significant content and no contents at all
    public enum SavingEmptyContent
    {
      KeepFile, // Will make an empty settings file
      DeleteFile, // Will not create the file at all
      SaveSchemaDefinedDefaults // Keeps the file as KeepFile does: with no entries in it, the values the schema defines apply
    }

    /// <summary>
    /// Read only in Save_WriteFile: it decides whether an empty storage creates a file and what
    /// happens on a NoContentAtAll result. KeepFile and SaveSchemaDefinedDefaults both take the
    /// promote branch.
    /// </summary>
    public SavingEmptyContent FileWhenNoContent { get; private set; }

    /// <summary>
    /// Set when a reload or save finds the file existing. If it was never seen, a missing file is
    /// not waited for.
    /// </summary>
    bool myIsFileEverSeenExisting;

    /// <summary>
    /// The Init_ calls subscribe in this order: termination sync, file tracking, path change,
    /// save-on-dirty, first load/last save, then retries. Fields used by the handlers are assigned
    /// before any subscription can fire.
    /// </summary>
    public SettingsStoreSerializationToXmlDiskFile([NotNull] Lifetime lifetime, [NotNull] ISettingsStorageStreamSerialization storage, [NotNull] IProperty<FileSystemPath> path,
      SavingEmptyContent whenNoContent, [CanBeNull] IFileSystemTracker filetracker, [NotNull] IThreading threading, FileSettingsStorageBehavior behavior)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (storage == null) throw new ArgumentNullException("storage");
      if (path == null) throw new ArgumentNullException("path");
      if (threading == null) throw new ArgumentNullException("threading");
      
      myLifetime = lifetime;
      myStorage = storage;
      
      Path = path;
      myThreading = threading;
      myBehavior = behavior;
      
      FileWhenNoContent = whenNoContent;
      myLogger = behavior.Logger;

      myIsReloadReschedulled = new Property<bool>(lifetime, "IsReloadReschedulled");
      myIsSaveReschedulled = new Property<bool>(lifetime, "IsSaveReschedulled");

      // Registered before any other handler. The termination action only briefly takes
      // myLockSerialization, with the OptionLockTimeout timeout, which makes termination wait for
      // a reload or write already under way.
      Init_SynchronizeLifetimeTerminationWithSerialization(lifetime);

      if (filetracker != null)
        Init_FileTracker(lifetime, filetracker, path, behavior);

      Init_OnPathChange(lifetime, path, behavior);

      Init_SaveOnDirty(lifetime, storage, threading, behavior);

      Init_FirstLoadLastSave(lifetime, behavior);

      Init_ReschedulledSaveOrReload(lifetime, threading);
    }

    /// <summary>
    /// Drives the load when disk operations become allowed and the final forced save when saving
    /// stops being allowed.
    /// </summary>
    private void Init_FirstLoadLastSave(Lifetime lifetime, FileSettingsStorageBehavior behavior)
    {
      // isInCtor is true only while Advise_RaisingFront runs. A callback raised synchronously
      // during subscription therefore reloads with Initial, and any later rising front reloads
      // with FileChange.
      var isInCtor = true; // Initial reload reads initial value of the file path; other its changes trigger ReloadReason.FileChange
      behavior.IsDiskOperationAllowed.Change.Advise_RaisingFront(lifetime, () =>
      {
        Reload(isInCtor ? ReloadReason.Initial : ReloadReason.FileChange);
      });

      isInCtor = false;
      // On the falling front the save runs synchronously with ForcedWrite, so Save_WriteFile may
      // still write after myLifetime has terminated, provided it runs on the main thread.
      behavior.IsSaveToDiskAllowed.Change.Advise_FallingFront(lifetime, () =>
      {
        if (myStorage.IsDirty.Value)
        {
          Trace("Saving the dirty storage on shutdown or when IsSaveToDiskAllowed falls.");
          Save(SaveDiffFlags.ApplyInMemoryDiff, SaveForcedFlags.ForcedWrite);
        }
        else
          Trace("Skipping the non-dirty storage save on shutdown or when IsSaveToDiskAllowed falls.");
      });
    }

    /// <summary>
    /// The empty using body is the point: acquiring and releasing the lock is a barrier that waits
    /// for current serialization to leave the lock.
    /// </summary>
    private void Init_SynchronizeLifetimeTerminationWithSerialization([NotNull] Lifetime lifetime)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      lifetime.AddAction(() =>
        {
          using (myLockSerialization.UsingLock(OptionLockTimeout))
          {
          }
        });
    }

    private void Init_SaveOnDirty(Lifetime lifetime, ISettingsStorageStreamSerialization storage, IThreading threading, FileSettingsStorageBehavior behavior)
    {
      // lifeCanSave ends when IsSaveToDiskAllowed falls, which drops the dirty subscription and
      // the grouping event together.
      behavior.IsSaveToDiskAllowed.WhenTrue(lifetime, lifeCanSave =>
        {
          if (!threading.Dispatcher.IsAsyncBehaviorProhibited)
          {
            // Several dirty raises within OptionSaveWhenDirtyInterval produce one callback. The
            // callback checks IsDirty again because a save in between may already have cleared it.
            var eventSaveWhenDirty = threading.GroupingEvents.CreateEvent(lifeCanSave,
              "SaveSettingsStorageWhenDirty", OptionSaveWhenDirtyInterval, Rgc.Guarded, () =>
              {
                if (!myStorage.IsDirty.Value)
                  return;
                Trace("Received and grouped one or more storage-dirty events, saving async.");
                SaveRequested();
              });
            storage.IsDirty.Change.Advise_RaisingFront(lifeCanSave, eventSaveWhenDirty.FireIncomingDontProlongate);
          }
          else
            storage.IsDirty.Change.Advise_RaisingFront(lifeCanSave, SaveRequested);
        });
    }

    /// <summary>
    /// Turns the two retry flags into recurring queued work; each recurrence lives only as long as
    /// its flag stays true.
    /// </summary>
    private void Init_ReschedulledSaveOrReload([NotNull] Lifetime lifetime, [NotNull] IThreading threading)
    {
      // No retries are set up when async behaviour is prohibited; ReloadReschedulled and
      // SaveReschedulled also do nothing in that mode, so the flags stay false.
      if (threading.Dispatcher.IsAsyncBehaviorProhibited)
        return;

      if (SettingsStorageHelpers.OptionTrace)
      {
        myIsReloadReschedulled.LogChanges(lifetime, string.Format("[SettingsStorage({0})/XmlDiskFile]", myStorage.Name.QuoteIfNeeded()));
        myIsSaveReschedulled.LogChanges(lifetime, string.Format("[SettingsStorage({0})/XmlDiskFile]", myStorage.Name.QuoteIfNeeded()));
      }

      // When the flag falls, lifeIsReschedulled terminates and the recurring reload stops.
      myIsReloadReschedulled.WhenTrue(lifetime, lifeIsReschedulled =>
        {
          threading.QueueRecurring(lifeIsReschedulled, "ReschedulledSaveOrReload_Reload",
            RescheduleOnFailedSaveOrReloadInterval, () => Reload(ReloadReason.FileChange));
        });

      myIsSaveReschedulled.WhenTrue(lifetime, lifeIsReschedulled =>
        {
          // A retried save goes through SaveRequested, so it asks permission on the main thread
          // again before writing.
          threading.QueueRecurring(lifeIsReschedulled, "ReschedulledSaveOrReload_Save",
            RescheduleOnFailedSaveOrReloadInterval, SaveRequested);
        });
    }

    /// <summary>
    /// Two-stage save. Permission is checked on the main thread, because Save_QueryEditFile asserts
    /// dispatcher access. The write then runs on a background task with WriteIfPossible, so it
    /// aborts if the lifetime has terminated.
    /// </summary>
    public void SaveRequested()
    {
      Trace("SaveRequested: marshalling to the main thread to query whether the file can be written.");
      myThreading.Dispatcher.BeginOrInvoke("BeginSaveSettingsStorageToXmlDiskFile", () =>
      {
        Trace("SaveRequested: querying whether the file can be written.");
        if (!Save_QueryEditFile())
          return;
        Trace("SaveRequested: file OK to be written, schedulling a write on a background thread.");
        myThreading.ThreadManager.ExecuteTask(() =>
        {
          Trace("SaveRequested: background operation started.");
          Save_WriteFile(SaveDiffFlags.ApplyInMemoryDiff, SaveForcedFlags.WriteIfPossible);
        });
      });
    }

    private void Init_OnPathChange(Lifetime lifetime, IProperty<FileSystemPath> path, FileSettingsStorageBehavior behavior)
    {
      // Subscribed only while disk operations are allowed. A path change writes the whole memory
      // content to the new location with ForcedWrite and skips the timestamp check, since the new
      // file's contents have no bearing on memory.
      behavior.IsDiskOperationAllowed.WhenTrue(lifetime, lifeCanLoad => path.Change.Advise_NoAcknowledgement(lifeCanLoad, args =>
        {
          Trace("Detected path change from {0} to {1}, overwriting at new location.",
            args.GetOldOrNull().QuoteIfNeeded(), args.GetNewOrNull().QuoteIfNeeded());

          Save(SaveDiffFlags.OverwriteWithMemoryContent, SaveForcedFlags.ForcedWrite);
        }));
    }

    private void Init_FileTracker([NotNull] Lifetime lifetime, [NotNull] IFileSystemTracker filetracker, [NotNull] IProperty<FileSystemPath> path, FileSettingsStorageBehavior behavior)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (filetracker == null) throw new ArgumentNullException("filetracker");
      if (path == null) throw new ArgumentNullException("path");

      behavior.IsDiskOperationAllowed.WhenTrue(lifetime, lifeCanLoad =>
        {
          // Each non-null path value gets its own lifetime, so changes are tracked only at the
          // current path and tracking moves when the path changes.
          path.ForEachValue_NotNull(lifeCanLoad, (lifePath, pathCurrent) => filetracker.AdviseFileChanges(lifePath, pathCurrent, delta => ReloadOnFileChangeRequested()));
        });
    }

    /// <summary>
    /// Called by the file tracker. It compares the file's current stamp with the last one we
    /// recorded. They are equal when the change comes from our own write, because Save_WriteFile
    /// records the stamp right after writing.
    /// </summary>
    public void ReloadOnFileChangeRequested()
    {
      // Do not reload the file we've just written
      var path = Path.Value;
      if (path != null && Equals(GetFileStamp(path), myLastLoadedStamp))
      {
        Trace("File change detected and ignored because it's from our own save.");
        return;
      }

      Trace("File change detected at {0}, reloading.", Path.Value.QuoteIfNeeded());
      // The reload runs on a background task because it takes the serialization lock and may sleep
      // while retrying to open the file.
      myThreading.ThreadManager.ExecuteTask(() => Reload(ReloadReason.FileChange));
    }

    /// <summary>
    /// Reads the file into the storage under the serialization lock. It updates the reload retry
    /// flag, myIsStorageCorruptedOnLoad and myLastLoadedStamp from the outcome.
    /// </summary>
    public void Reload(ReloadReason reason)
    {
      Trace("Reload({0})", reason);
      using (myLockSerialization.UsingLock(OptionLockTimeout))
      {
        // After termination only the main thread may still reload; background reloads queued
        // earlier just return.
        if (myLifetime.IsTerminated && !myThreading.Dispatcher.CheckAccess())
        {
          Trace("Reload aborted: lifetime already terminated, and it's not the main thread.");
          return;
        }

        var path = Path.Value;
        if (path.IsNullOrEmpty())
        {
          Trace("Path is NULL, reload aborted, canceling reschedulled reloads.");
          ReloadReschedulled(false);
          return;
        }
        Trace("Reloading from path {0}.", path.QuoteIfNeeded());

        // If the file is missing and Reload_IsWaitingForMissedFile returns false, the load goes
        // ahead: F(null) below feeds no stream and the storage contents are cleared.
        if (!path.ExistsFile && Reload_IsWaitingForMissedFile(path, reason))
        {
          Trace("The file is missing, skipping reload, canceling reschedulled reloads.");
          ReloadReschedulled(false);
          return;
        }

        var loggerCountingReadErrors = new CountingLogger(myLogger);
        var isStreamReadOk = false;

        // Load calls the given action with F, the consumer of the file stream, and reports read
        // problems to the counting logger, which sorts them into loud and quiet.
        myStorage.Load(
          reason == ReloadReason.Initial ? SettingsStorageLoadFlag.Initial : SettingsStorageLoadFlag.Override,
          F =>
          {
            if (path.ExistsFile)
            {
              myIsFileEverSeenExisting = true;
              Reload_ReadStream(path, F);
              // The flag is set only after Reload_ReadStream returns. If reading throws and Load
              // still returns, the flag stays false and the code below treats the load as failed.
              isStreamReadOk = true;
            }
            else
            {
              F(null);
              isStreamReadOk = true;
            }
          },
          loggerCountingReadErrors);

        // Failure keeps a recurring reload queued; success cancels any that is pending.
        ReloadReschedulled(!isStreamReadOk);

        if (!isStreamReadOk)
        {
          Trace("Failed to read the stream, marking the storage as corrupted on load and reschedulling reloads.");
          myIsStorageCorruptedOnLoad = true;
          return;
        }

        // The stamp is recorded only after a read succeeded, so a later save compares against what
        // was actually loaded.
        myLastLoadedStamp = GetFileStamp(path);
        // Only loud errors mark the storage corrupted; warnings alone leave it writable and are
        // only traced.
        if (loggerCountingReadErrors.IsWithAnyExceptions)
        {
          myIsStorageCorruptedOnLoad = loggerCountingReadErrors.IsWithLoudExceptions;
          Trace("There were {0} errors/warnings reloading file.", loggerCountingReadErrors.LoggedExceptionAnyKind);

          if (loggerCountingReadErrors.IsWithLoudExceptions)
          {
            var ese = new InvalidOperationException(
              string.Format(
                "The Settings Storage {0} was corrupted upon loading from XML Settings Storage file {1} because there were {2:N0} read errors.",
                myStorage.Name.QuoteIfNeeded(), path.Name.QuoteIfNeeded(), loggerCountingReadErrors.LoggedExceptionsLoud));
            myLogger.LogOuterDataException(ese);
          }
        }
        else
          myIsStorageCorruptedOnLoad = false;
      }
    }

    /// <summary>
    /// The value is set through the dispatcher with BeginSetValue rather than directly, so the
    /// property is changed on the main thread even when this runs on a background task.
    /// </summary>
    private void ReloadReschedulled(bool newstate)
    {
      if (myThreading.Dispatcher.IsAsyncBehaviorProhibited)
        return;
      myIsReloadReschedulled.BeginSetValue(myLifetime, myThreading.Dispatcher, newstate);
    }

    private void SaveReschedulled(bool newstate)
    {
      if (myThreading.Dispatcher.IsAsyncBehaviorProhibited)
        return;
      myIsSaveReschedulled.BeginSetValue(myLifetime, myThreading.Dispatcher, newstate);
    }

    /// <summary>
    /// Decides whether an operation on a missing file should wait for some time in case the file reappears.
    /// </summary>
    [Pure]
    private bool Reload_IsWaitingForMissedFile([NotNull] FileSystemPath path, ReloadReason reason)
    {
      if (reason == ReloadReason.Initial)
      {
        Trace("IsWaitingForMissedFile: File does not exist, aborting initial reload.");
        return true;
      }
      if (!myIsFileEverSeenExisting)
      {
        Trace("IsWaitingForMissedFile: We've never seen this file existing, no reason to wait for it.");
        return false;
      }
      if (!myUtcTimeFileDisappeared.HasValue)
      {
        myUtcTimeFileDisappeared = DateTime.UtcNow;

        Trace(
          "IsWaitingForMissedFile: File does not exist, we've seen it existing somewhen, and it's the first time we see it missing — setting up file-disappeared time at {0}. Aborting reload.",
          myUtcTimeFileDisappeared);
        return true;
      }

      var missingTime = DateTime.UtcNow - myUtcTimeFileDisappeared.Value;
      if (missingTime < OptionWaitForDisappearedFileTimeout)
      {
        Trace(
          "IsWaitingForMissedFile: File does not exist (even though we've seen it existing somewhen), it's missing since at least {1} for {0} while threshold is {2}. Aborting reload.",
          missingTime, myUtcTimeFileDisappeared,
          OptionWaitForDisappearedFileTimeout);
        return true;
      }

      myUtcTimeFileDisappeared = null;

      Trace(
        "IsWaitingForMissedFile: File does not exist (even though we've seen it existing somewhen), has been missing since {1} for {0} while threshold is {2}. Missing timer reset, proceeding with reload, storage contents will be cleared.",
        missingTime, myUtcTimeFileDisappeared, OptionWaitForDisappearedFileTimeout);
      return false;
    }

    /// <summary>
    /// Opens the file for shared read with backoff, then hands the open stream to F. If no open
    /// succeeds within the budget, it throws an IOException.
    /// </summary>
    private void Reload_ReadStream(FileSystemPath path, Action<Stream> F)
    {
      var isOk = false;
      JetHashSet<string> exceptionMessages = null;

      var timeStart = Environment.TickCount;
      var sleepMs = 0;
      // isOk is set as soon as the file opens, so only failed opens lead to another attempt. An
      // IOException thrown later from F is logged like an open failure but still ends the loop.
      while (!isOk && Environment.TickCount - timeStart < MaxReadStreamAccessWaitMs)
      {
        if (sleepMs == 0)
          sleepMs = StreamAccessRetryInitialMs;
        else
        {
          Thread.Sleep(sleepMs);
          sleepMs <<= 1;
        }
        try
        {
          using (var filestream = new FileStream(path.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan))
          {
            isOk = true;
            F(filestream);
          }
        }
        catch (IOException e)
        {
          // Each distinct message is logged once, so up to about 11 identical failures produce a
          // single log entry.
          if (exceptionMessages == null)
            exceptionMessages = new JetHashSet<string>();
          if (exceptionMessages.Add(e.Message))
            myLogger.LogOuterDataException(e);
        }
      }

      if (!isOk)
      {
        // Thrown inside the Load callback, so it reaches Load instead of being swallowed here.
        var e = new IOException("Could not get access for reading the Settings Storage file. The file is currently locked for writing.");
        throw e;
      }
    }

    /// <summary>
    /// Never throws. A missing file or a failed time query yields (path, DateTime.MinValue), so two
    /// stamps of the same missing path compare equal.
    /// </summary>
    private Pair<FileSystemPath, DateTime> GetFileStamp([NotNull] FileSystemPath path)
    {
      try
      {
        return Pair.Of(path, path.ExistsFile ? path.FileModificationTimeUtc : DateTime.MinValue);
      }
      catch (Exception ex)
      {
        myLogger.LogOuterDataException(ex);
        return Pair.Of(path, DateTime.MinValue);
      }
    }

    /// <summary>
    /// Callers compare these with == and !=, not as bit masks. ForcedWrite lets a write proceed
    /// after termination, on a locked file or over a corrupted load; it also skips waiting for a
    /// vanished file.
    /// </summary>
    public enum SaveForcedFlags
    {
      WriteIfPossible = 0,
      ForcedWrite = 0x1
    }

    /// <summary>
    /// ApplyInMemoryDiff merges memory changes into the file's current contents and reloads first
    /// if the file changed. OverwriteWithMemoryContent skips that timestamp check.
    /// </summary>
    public enum SaveDiffFlags
    {
      ApplyInMemoryDiff = 0,
      OverwriteWithMemoryContent = 0x2,
    }

    /// <summary>
    /// Runs both stages on the calling thread, which must be the main thread because
    /// Save_QueryEditFile asserts dispatcher access.
    /// </summary>
    public void Save(SaveDiffFlags flagsDiff, SaveForcedFlags flagsForced)
    {
      Trace("Save({0}, {1})", flagsDiff, flagsForced);
      if (!Save_QueryEditFile())
        return;
      Save_WriteFile(flagsDiff, flagsForced);
    }

    /// <summary>
    /// Returns false for an empty path or when the behavior refuses the edit. Any exception is
    /// logged as an algorithm error and yields true, so a failing query does not block saving.
    /// </summary>
    private bool Save_QueryEditFile()
    {
      try
      {
        Trace("QueryEditFile: asking if the file can be written.");
        myThreading.Dispatcher.AssertAccess();

        var path = Path.Value;
        if (path.IsNullOrEmpty())
        {
          Trace("Path is NULL, QueryEditFile yields False.");
          return false;
        }

        if (!myBehavior.QueryEditFile(path))
        {
          Trace("QueryEditFile: file behavior denied writing the file.");
          var ese = new IOException(
            "The settings file could not be made writable: QueryEditFile returned False. Settings will not be saved this time.");
          myLogger.LogOuterDataException(ese);
          return false;
        }

        Trace("QueryEditFile: OK to write.");
        return true;
      }
      catch (Exception exception)
      {
        myLogger.LogAlgorithmError(exception);
        Trace("QueryEditFile: failed due to an exception, assuming it's OK to write the file.");
        return true;
      }
    }

    /// <summary>
    /// Writes the storage to disk under the serialization lock. The file is held exclusively for
    /// the whole read-merge-write cycle, so no other writer can interleave between the reload and
    /// the overwrite.
    /// </summary>
    private void Save_WriteFile(SaveDiffFlags flagsDiff, SaveForcedFlags flagsForced)
    {
      Trace("Save_WriteFile({0}, {1})", flagsDiff, flagsForced);
      using (myLockSerialization.UsingLock(OptionLockTimeout))
      {
        // After termination only a forced write on the main thread may proceed; this is the
        // shutdown save from the falling front of IsSaveToDiskAllowed.
        if (myLifetime.IsTerminated && (!myThreading.Dispatcher.CheckAccess() || flagsForced != SaveForcedFlags.ForcedWrite))
        {
          Trace("Save aborted: lifetime already terminated, and it's not a forced write on the main thread.");
          return;
        }

        var path = Path.Value;
        if (path.IsNullOrEmpty())
        {
          Trace("Path is NULL, save aborted.");
          return;
        }
        Trace("Saving to path {0}.", path.QuoteIfNeeded());

        // Captured before the file is opened, because FileMode.OpenOrCreate below creates an empty
        // file when none exists.
        var isFileExistsBeforeWriting = path.ExistsFile;

        // Do not create the settings file if there are no contents to be saved
        if (!isFileExistsBeforeWriting &&
            FileWhenNoContent == SavingEmptyContent.DeleteFile &&
            myStorage.IsEmpty == true)
        {
          Trace("Save skipped: we have no content, the file does not exist yet, and we do not have to create an empty file; canceling reschedulled saves.");
          if (!myLifetime.IsTerminated)
            SaveReschedulled(false);
          return;
        }
        // A save that finds the file also counts as seeing it, so a later disappearance gets the
        // grace period.
        if (isFileExistsBeforeWriting)
          myIsFileEverSeenExisting = true;

        bool isReloadRequired;
        // In diff mode the file's current contents are the base for the merge. Example: an outside
        // editor touched the file after our load, so its modification time no longer matches
        // myLastLoadedStamp. The file is then reloaded from the locked stream before merging, so
        // that edit is kept.
        if (flagsDiff == SaveDiffFlags.ApplyInMemoryDiff)
        {
          if (flagsForced != SaveForcedFlags.ForcedWrite &&
              !isFileExistsBeforeWriting && Reload_IsWaitingForMissedFile(path, ReloadReason.FileChange))
          {
            Trace("Save skipped: the target file is missing, reschedulling save to wait for some time in case it reappears.");
            if (!myLifetime.IsTerminated)
              SaveReschedulled(true);
            return;
          }

          var fileStamp = GetFileStamp(path);
          if (!Equals(myLastLoadedStamp, fileStamp))
          {
            Trace("Save requires reload: we are applying in-memory diff to on-disk storage, and the timestamp of the disk file is different from out in-memory snapshot's.");
            isReloadRequired = true;
          }
          else
          {
            Trace("In-memory storage is up-to-date with the disk file, reload not required to apply in-memory diff.");
            isReloadRequired = false;
          }
        }
        else
        {
          Trace("We're overwriting disk storage with full memory content, skipping timestamps check.");
          isReloadRequired = false;
        }

        var isDeletingSettingsFile = false;

        // The stream is registered on lifeFileAccess and disposed when this block returns.
        // Deleting the file therefore waits until after Lifetimes.Using, because the file is held
        // open with FileShare.None.
        Lifetimes.Using(lifeFileAccess =>
        {
          // ReSharper disable AccessToDisposedClosure
          var filestream = Save_WriteFile_OpenStreamAndTakeLock(lifeFileAccess, path, flagsForced);
          // ReSharper restore AccessToDisposedClosure
          if (filestream == null)
          {
            Trace("Could not open file stream for saving, reschedulling save attempts.");
            if (!myLifetime.IsTerminated)
              SaveReschedulled(true);
            return;
          }

          // Reloads from the same exclusively opened stream, so the contents merged below are
          // exactly what was just read.
          if (isReloadRequired)
          {
            try
            {
              filestream.Position = 0;
              var loggerCountingReadDuringSave = new CountingLogger(myLogger);
              myStorage.Load(SettingsStorageLoadFlag.Override, F => F(filestream), loggerCountingReadDuringSave);
              myIsStorageCorruptedOnLoad = loggerCountingReadDuringSave.IsWithLoudExceptions;
              if (loggerCountingReadDuringSave.IsWithLoudExceptions)
                Trace("There were {0} loud errors/warnings reloading file.", loggerCountingReadDuringSave.LoggedExceptionsLoud);
            }
            catch (Exception exception)
            {
              myLogger.LogAlgorithmError(exception);
              Trace("Failed to reload the storage due to an exception, assuming the storage is corrupted on load.");
              myIsStorageCorruptedOnLoad = true;
            }
          }

          // Corrupted contents would lose settings on a merge. A routine save waits for a good
          // load; a forced save first copies the old file aside.
          if (myIsStorageCorruptedOnLoad)
          {
            if (flagsForced != SaveForcedFlags.ForcedWrite)
            {
              Trace("Storage was corrupted on last load. As this is not a forced save, skipping actual save and reschedulling it for retries.");
              if (!myLifetime.IsTerminated)
                SaveReschedulled(true);
              return;
            }
            Trace("Storage was corrupted on last load. This is a forced save, so the corrupted storage will be backed up and overwritten.");
            myLogger.CatchAsForeignException(() =>
            {
              // ReSharper disable once AccessToModifiedClosure
              // ReSharper disable once AccessToDisposedClosure
              Save_WriteFile_BackupOldCorruptedFile(path);
            });
          }

          // Output goes to memory first. The disk file is overwritten only once Save returns a
          // result, so a null result leaves the file as it was.
          var streamInMemoryWrite = new ChunkedMemoryStream();

          var loggerCountingReadErrors = new CountingLogger(myLogger);
          var loggerCountingWriteErrors = new CountingLogger(myLogger);

          // The first callback feeds the existing file from its start, or null when there was no
          // file, as the merge base; the second collects output into streamInMemoryWrite. Read
          // failures are caught and logged; write failures are counted in
          // loggerCountingWriteErrors.
          var saveResult = myStorage.Save(F =>
          {
            // ReSharper disable once AccessToModifiedClosure
            // If file exist, read from the file from the beginning; if not, feed null streams
            if (isFileExistsBeforeWriting)
            {
              filestream.Position = 0;
              myLogger.CatchAsOuterDataError(() => F(filestream));
            }
            else
              myLogger.CatchAsOuterDataError(() => F(null));
          }, F => loggerCountingWriteErrors.CatchAsOuterDataError(() => F(streamInMemoryWrite)),
            loggerCountingReadErrors, loggerCountingWriteErrors);

          Trace("Storage written with {0}.", saveResult);

          {
            Trace(
              "There were {0} write errors/warnings during read phase, {1} of them errors.",
              loggerCountingReadErrors.LoggedExceptionAnyKind, loggerCountingReadErrors.LoggedExceptionsLoud);

            Trace(
              "There were {0} write errors/warnings during write phase, {1} of them errors.",
              loggerCountingWriteErrors.LoggedExceptionAnyKind, loggerCountingWriteErrors.LoggedExceptionsLoud);

            if (loggerCountingWriteErrors.IsWithLoudExceptions)
            {
              var ese = new InvalidOperationException(
                string.Format(
                  "The Settings Storage {0} could not be written to XML Settings Storage file {1} because there were {2:N0} write errors.",
                  myStorage.Name.QuoteIfNeeded(), path.Name.QuoteIfNeeded(), loggerCountingWriteErrors.LoggedExceptionsLoud));
              myLogger.LogOuterDataException(ese);
            }
          }

          // NoChange on a file that did not exist before deletes the empty file that OpenOrCreate
          // just made. NoContentAtAll with DeleteFile truncates the file and then deletes it.
          // Every other non-null result copies the buffer over the file.
          switch (saveResult)
          {
            case null:
              Trace("StorageSaveResult was NULL, probably an error on Save. Deleting save tmp files, leaving the storage file as it were.");
              break;

            case EntriesWriter.RunResult.NewSignificantContent:
              Save_WriteFile_PromoteWriteCache(filestream, streamInMemoryWrite);
              break;

            case EntriesWriter.RunResult.NoChange:
              if (!isFileExistsBeforeWriting)
                isDeletingSettingsFile = true;
              break;

            case EntriesWriter.RunResult.NoSignificantContent:
              Save_WriteFile_PromoteWriteCache(filestream, streamInMemoryWrite);
              break;

            case EntriesWriter.RunResult.NoContentAtAll:
              if (FileWhenNoContent == SavingEmptyContent.DeleteFile)
              {
                isDeletingSettingsFile = true;
                // ReSharper disable once AccessToModifiedClosure
                filestream.Position = 0;
                filestream.SetLength(0);
              }
              else
                Save_WriteFile_PromoteWriteCache(filestream, streamInMemoryWrite);
              break;

            // The exception escapes Save_WriteFile after the stream is disposed and before the
            // stamp is updated.
            default:
              var e = new InvalidOperationException("EntriesWriter result unrecognized.");
              throw e;
          }

          // Every case except default reaches here, including a null result, and cancels pending
          // save retries.
          if (!myLifetime.IsTerminated)
          {
            Trace("Save completed, canceling reschedulled saves.");
            SaveReschedulled(false);
          }
          // Recording the stamp of our own write lets ReloadOnFileChangeRequested ignore the
          // change notification it causes.
          myLastLoadedStamp = GetFileStamp(path);
        });

        if (isDeletingSettingsFile)
        {
          Trace("Deleting the empty settings file after save.");
          myLogger.CatchAsOuterDataError(() => path.Delete());
        }
      }
    }

    /// <summary>
    /// Opens the target exclusively for read/write, retrying with the same backoff as reading. The
    /// stream is tied to lifeFileAccess, so the caller's Lifetimes.Using closes it. Returns null
    /// when the caller should retry later.
    /// </summary>
    [CanBeNull]
    private FileStream Save_WriteFile_OpenStreamAndTakeLock([NotNull] Lifetime lifeFileAccess, [NotNull] FileSystemPath path, SaveForcedFlags flagsForced, bool isRecursing = false)
    {
      // Creates the parent directory first so OpenOrCreate can create the file; failures are only
      // logged, and the open attempts below report the real problem.
      myLogger.CatchAsOuterDataError(() => path.Directory.CreateDirectory());

      JetHashSet<string> exceptionMessages = null;

      var timeStart = Environment.TickCount;
      var sleepMs = 0;
      while (Environment.TickCount - timeStart < MaxReadStreamAccessWaitMs)
      {
        if (sleepMs == 0)
          sleepMs = StreamAccessRetryInitialMs;
        else
        {
          Thread.Sleep(sleepMs);
          sleepMs <<= 1;
        }
        try
        {
          var fileStream = new FileStream(path.FullPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 64 * 1024);
          lifeFileAccess.AddDispose(fileStream);
          return fileStream;
        }
        catch (Exception e)
        {
          // Only access-type failures are retried; any other exception propagates to
          // Save_WriteFile.
          if (!(e is IOException || e is UnauthorizedAccessException || e is System.Security.SecurityException))
            throw;

          if (exceptionMessages == null)
            exceptionMessages = new JetHashSet<string>();
          if (exceptionMessages.Add(e.Message))
            myLogger.LogOuterDataException(e);
        }
      }

      // Recursion is limited to one level: the fallback file gets one retry budget, and if that
      // also fails, null is returned.
      if (isRecursing)
        return null;

      // A forced write must not be lost, so it goes to a new file beside the original. Its name
      // adds a sortable UTC time with colons replaced by hyphens, since colons are not valid in
      // Windows file names.
      if (flagsForced == SaveForcedFlags.ForcedWrite)
      {
        var e = new IOException(
          "Could not get access for writing the Settings Storage file. The file is currently locked by someone else. A backup file with current settings will be created.");
        myLogger.LogOuterDataException(e);

        var tmpFile = path.ChangeExtension(DateTime.UtcNow.ToString("s").Replace(':', '-') + path.ExtensionWithDot);
        return Save_WriteFile_OpenStreamAndTakeLock(lifeFileAccess, tmpFile, flagsForced, true);
      }

      {
        // Non-forced saves return null; Save_WriteFile then sets the save retry flag.
        var e =
          new IOException(
            "Could not get access for writing the Settings Storage file. The file is currently locked by someone else. As this is a routine background save, will keep trying saving the file from time to time.");
        myLogger.LogOuterDataException(e);
        return null;
      }
    }

    /// <summary>
    /// Overwrites the file from its start with the whole buffer and then cuts the length to what
    /// was written.
    /// </summary>
    private void Save_WriteFile_PromoteWriteCache([NotNull] FileStream filestream, [NotNull] ChunkedMemoryStream streamInMemoryWrite)
    {
      if (filestream == null) throw new ArgumentNullException("filestream");
      if (streamInMemoryWrite == null) throw new ArgumentNullException("streamInMemoryWrite");

      Trace("Save results: flushing in-memory write cache into the on-disk settings file.");

      filestream.Position = 0;
      streamInMemoryWrite.Position = 0;

      streamInMemoryWrite.CopyStream(filestream, ChunkedMemoryStream.DefaultChunkSize);

      // In case the content is less than the contents previously written to disk, truncate the file size
      filestream.SetLength(filestream.Position);
    }

    /// <summary>
    /// Copies the corrupted file aside and writes a description file next to it. Both names share
    /// the same time string, so the pair can be matched. The description lists the read errors
    /// found in the backup and the in-memory changes that the coming overwrite will apply.
    /// </summary>
    private void Save_WriteFile_BackupOldCorruptedFile([NotNull] FileSystemPath path)
    {
      if (path == null) throw new ArgumentNullException("path");
      var time = DateTime.UtcNow.ToString("s").Replace(':', '-');

      var pathBackup = path.Directory.Combine(string.Format("{0}.Corrupted.{1}.Backup.Tmp", path.Name, time));
      var pathDescriptor = path.Directory.Combine(string.Format("{0}.Corrupted.{1}.Description.Tmp", path.Name, time));

      Trace("Backing up corrupted storage file at {0}, writing description to {1}.",
        pathBackup.QuoteIfNeeded(), pathDescriptor.QuoteIfNeeded());

      // Overwrite is true, so a backup taken within the same second replaces the earlier one with
      // that name.
      path.CopyFile(pathBackup, true);
      pathDescriptor.WriteStream(stream => stream.WriteXml(xmlwriter =>
      {
        xmlwriter.InElement("CorruptedSettingsDescription", () =>
        {
          {
            // Reparses the backup with a recording logger, so its read errors are captured as a
            // list rather than only logged.
            var recordingLogger = new RecordingLogger(RecordingLogger.LogOrThrowExceptions.Log, RecordingLogger.RecordOrPassMessages.Record, myLogger, null, null);
            var reader = new EntriesReader(recordingLogger);
            pathBackup.ReadStream(streamR => streamR.ReadXml(xmlreader => reader.Run(xmlreader, EntriesReader.EntryPositionsFlag.Drop)));
            var exceptions = recordingLogger.CopyExceptionsAndClear();
            // Each exception is written inside CatchAsForeignException, so one that fails to
            // render does not stop the rest. Informational origins are marked Warning and all
            // others Error.
            foreach (var exceptionWithOrigin in exceptions)
              myLogger.CatchAsForeignException(() => xmlwriter.InElement("Exception", () =>
              {
                xmlwriter.Attr("Message", ExceptionRenderer.RenderException(exceptionWithOrigin.Exception).Message).
                  Attr("Kind", exceptionWithOrigin.Origin is InformationalExorigin ? "Warning" : "Error").
                  WriteString(ExceptionRenderer.RenderException(exceptionWithOrigin.Exception).FullText);
              }));
          }

          // @formatter:off
          xmlwriter.WriteComment("The backup file has been created before writing in-memory changes to the settings file. As the existing settings file is corrupted, many settings might get lost when writing the new content. If you'd like to restore the settings from the previous version, here're the changes against the backed-up version (note: subsequent changes are not reflected here).");
          // @formatter:on
          xmlwriter.InElement("InMemoryChanges", () =>
          {
            // A copy of the pending changes: a null value means the key is cleared, and anything
            // else is a value to set.
            var memoryChangesDiffCopy = myStorage.GetInMemoryChangesDiffCopy();

            var dictSet = new ResourceDictionary();
            memoryChangesDiffCopy
              .Where(pair => pair.Value != null)
              .ForEach(pair => dictSet[pair.Key] = pair.Value is byte[] ? new Base64Blob {Content = (byte[]) pair.Value} : pair.Value);

            // Cleared keys are collected separately and written as a XAML list under ClearValue.
            var clears = memoryChangesDiffCopy.Where(pair => pair.Value == null).Select(pair => pair.Key).ToList();

            xmlwriter.InElement("SetValue", () => XamlWriter.Save(dictSet, xmlwriter));

            xmlwriter.InElement("ClearValue", () =>
              XamlWriter.Save(clears, xmlwriter));
          });
        });
      }));
    }

    /// <summary> Trace message, to be traced. </summary>
    /// <param name="message"> The message. </param>
    /// <param name="args"> Arguments for formatting <paramref name="message"/>. </param>
    [StringFormatMethod("message")]
    private void Trace(string message, params object[] args)
    {
      if (SettingsStorageHelpers.OptionTrace)
        myLogger.LogMessage(string.Format("[SettingsStorage({1})/XmlDiskFile] {0}", string.Format(message, args), myStorage.Name.QuoteIfNeeded()));
    }
  }
}
