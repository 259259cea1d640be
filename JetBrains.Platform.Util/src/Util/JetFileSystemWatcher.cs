/*
 * Watches one directory with overlapped ReadDirectoryChangesW reads whose completions run on the
 * thread pool. Create opens the directory handle, binds it to the pool and issues the first read
 * through Monitor. Each completion in CompletionStatusChanged parses the records in the shared
 * unmanaged buffer, filters names through the optional wildcard, re-arms Monitor and hands the
 * batch to IWatcherEvents. An error, a buffer overflow or a failed re-arm adds a final event and
 * disposes the watcher. The instance lock serializes Monitor, parsing and disposal. Dispose only
 * closes the handle, then waits until a completion callback, seeing myDisposed, frees the buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Interop.WinApi;
using JetBrains.Interop.WinApi.Declarations;
using Constants = JetBrains.Interop.WinApi.Declarations.Constants;
using Microsoft.Win32.SafeHandles;

namespace JetBrains.Util
{
  public class JetFileSystemWatcher : IDisposable
  {
    public interface IWatcherEvents
    {
      void OnFileSystemChanged(FileSystemEvent[] events);
    }

    /// <summary>
    /// Carries the watcher id through the Overlapped so the completion can read it back. Its
    /// IAsyncResult members are not used and throw.
    /// </summary>
    private sealed class WatcherAsyncResult : IAsyncResult
    {
      public int mySessionId;
      #region Implementation of IAsyncResult
      public object AsyncState
      {
        get { throw new NotSupportedException(); }
      }

      public WaitHandle AsyncWaitHandle
      {
        get { throw new NotSupportedException(); }
      }

      public bool CompletedSynchronously
      {
        get { throw new NotSupportedException(); }
      }

      public bool IsCompleted
      {
        get { throw new NotSupportedException(); }
      }
      #endregion
    }

    /// <summary>
    /// Size in bytes of the unmanaged buffer that each read fills. A zero-byte completion is
    /// treated as a buffer overflow.
    /// </summary>
    private const int EventsBufferSize = 8192;
    private static readonly NotifyFilters ourNotifyFiltersValidMask;

    private static int ourIdCounter;
    /// <summary>
    /// Count of live event buffers across all watchers. It is incremented on allocation and
    /// decremented in DisposeEventsBuffer.
    /// </summary>
    public static int TotalBuffers = 0;
    private readonly FileSystemPath myDirectory;
    private readonly SafeFileHandle myDirectoryHandle;
    private readonly UnmanagedBlock myEventsBuffer;
    private readonly PathWildcard myFilter;
    private readonly int myId;
    private readonly bool myIncludeSubdirectories;
    private readonly NotifyFilters myNotifyFilters;
    private readonly IWatcherEvents myWatcherEvents;

    private bool myDisposed;
    private static readonly HashSet<uint> DirectoryNoLongerAvailableErrorCodes;
    private static readonly HashSet<uint> DirectoryAbortedErrorCodes;
    /// <summary>
    /// Volatile because Dispose spins on it on the caller's thread while a pool thread sets it.
    /// </summary>
    private volatile bool myEventsBufferDisposed;

    /// <summary>
    /// The valid mask ORs every defined NotifyFilters value, so Create can reject undefined bits.
    /// The two code sets sort failed completions into a vanished directory or an aborted watch; any
    /// other code becomes a generic error event.
    /// </summary>
    static JetFileSystemWatcher()
    {
      ourNotifyFiltersValidMask = 0;
      foreach (NotifyFilters filter in Enum.GetValues(typeof (NotifyFilters)))
        ourNotifyFiltersValidMask |= filter;

      DirectoryNoLongerAvailableErrorCodes = new HashSet<uint> {5, 64, 65};
      DirectoryAbortedErrorCodes = new HashSet<uint> {995, 1450};
    }

    private JetFileSystemWatcher(int id, SafeFileHandle directoryHandle, FileSystemPath directory, string filter, bool includeSubdirectories, NotifyFilters notifyFilter, IWatcherEvents watcherEvents)
    {
      myId = id;
      myDirectoryHandle = directoryHandle;
      myDirectory = directory;
      myEventsBuffer = UnmanagedBlock.Alloc(EventsBufferSize);
      Interlocked.Increment(ref TotalBuffers);
      
      // A null or empty filter leaves myFilter null, and MatchPattern then accepts every name.
      myFilter = string.IsNullOrEmpty(filter) ? null : new PathWildcard(filter, false);
      myIncludeSubdirectories = includeSubdirectories;
      myNotifyFilters = notifyFilter;
      myWatcherEvents = watcherEvents;
    }

    /// <summary>
    /// Idempotent under the lock, so the handle is closed only once. The buffer is freed here only
    /// when the caller passes true, on paths where no read is pending.
    /// </summary>
    private void DisposeInternal(bool disposeEventsBuffer)
    {
      lock (this)
      {
        if (myDisposed)
          return;

        myDisposed = true;
        myDirectoryHandle.Dispose();
        if (disposeEventsBuffer)
          DisposeEventsBuffer();
      }
    }

    private void DisposeEventsBuffer()
    {
      myEventsBuffer.Dispose();
      myEventsBufferDisposed = true;
      Interlocked.Decrement(ref TotalBuffers);
    }

    #region IDisposable Members

    /// <summary>
    /// Leaves the buffer alone because a read may still own it. The completion that follows frees
    /// it, and this loop yields until that has happened.
    /// </summary>
    public void Dispose()
    {
      DisposeInternal(false);
      while (!myEventsBufferDisposed) Thread.Sleep(0);
    }

    #endregion

    [CanBeNull]
    public static unsafe JetFileSystemWatcher Create([NotNull] FileSystemPath path, [CanBeNull] string filter, NotifyFilters notifyFilter, bool includeSubdirectories, IWatcherEvents watcherEvents, out WinError rc)
    {
      if (path == null) 
        throw new ArgumentNullException("path");
      // A value containing any bit that no defined NotifyFilters member has is rejected.
      if ((notifyFilter & ~ourNotifyFiltersValidMask) != 0) 
        throw new InvalidOperationException("Invalid notify filters");

      // Backup semantics allow a directory to be opened, and the overlapped flag makes reads
      // complete asynchronously. Full sharing lets other handles read, write or delete in the
      // directory.
      SafeFileHandle hDirectory = Kernel32Dll.CreateFileW(
        path.FileAccessPath,
        AccessRights.FILE_LIST_DIRECTORY,
        Constants.FileShareFlags.FILE_SHARE_READ | Constants.FileShareFlags.FILE_SHARE_WRITE | Constants.FileShareFlags.FILE_SHARE_DELETE,
        null,
        Constants.CreationDisposition.OPEN_EXISTING,
        Constants.FileFlagsAndAttributes.FILE_FLAG_BACKUP_SEMANTICS | Constants.FileFlagsAndAttributes.FILE_FLAG_OVERLAPPED,
        IntPtr.Zero);
      if (hDirectory.IsInvalid)
      {
        rc = (WinError) Marshal.GetLastWin32Error();
        return null;
      }
      // Binding routes the overlapped completions of this handle to thread-pool callbacks, which
      // here is CompletionStatusChanged.
      ThreadPool.BindHandle(hDirectory);

      int id = Interlocked.Increment(ref ourIdCounter);
      JetFileSystemWatcher watcher = new JetFileSystemWatcher(id, hDirectory, path, filter, includeSubdirectories, notifyFilter, watcherEvents);
      // If the first read cannot be issued, nothing is pending. The buffer is freed at once, and
      // null is returned with the error code.
      rc = watcher.Monitor();
      if (rc != WinError.NO_ERROR)
      {
        watcher.DisposeInternal(true);
        return null;
      }
      return watcher;
    }

    private unsafe WinError Monitor()
    {
      lock (this)
      {
        // The buffer address is split across OffsetHigh and OffsetLow so the completion can
        // rebuild it. For example, 0x0000000123456780 gives a high half of 1 and a low half of
        // 0x23456780.
        ulong pointer = (ulong) (long) myEventsBuffer.Pointer;
        Overlapped overlapped = new Overlapped
                                  {
                                    OffsetHigh = (int) (pointer >> 32),
                                    OffsetLow = (int) pointer,
                                    AsyncResult = new WatcherAsyncResult {mySessionId = myId}
                                  };
        // Pack registers CompletionStatusChanged as the callback; the matching Overlapped.Free
        // runs in that callback.
        NativeOverlapped* nativeOverlapped = overlapped.Pack(CompletionStatusChanged, myId);
        uint forgetIt;
        bool success = Kernel32Dll.ReadDirectoryChangesW(
          myDirectoryHandle,
          new HandleRef(this, myEventsBuffer.Pointer),
          (uint) myEventsBuffer.Length,
          myIncludeSubdirectories,
          myNotifyFilters,
          out forgetIt,
          nativeOverlapped,
          new HandleRef(null, IntPtr.Zero));
        // Returns NO_ERROR when the read is queued, and otherwise the last Win32 error.
        return success ? WinError.NO_ERROR : (WinError) Marshal.GetLastWin32Error();
      }
    }

    private unsafe void CompletionStatusChanged(uint errorCode, uint numBytes, NativeOverlapped* overlappedPointer)
    {
      Overlapped overlapped = Overlapped.Unpack(overlappedPointer);
      // The (uint) cast before widening keeps a negative low half from sign-extending into the
      // high 32 bits.
      ulong pointer = ((ulong) overlapped.OffsetHigh << 32) | (ulong) (uint) overlapped.OffsetLow;
      WatcherAsyncResult asyncResult = (WatcherAsyncResult) overlapped.AsyncResult;
      Overlapped.Free(overlappedPointer);

      if (errorCode == 0
          && asyncResult.mySessionId != myId)
        return;

      List<FileSystemEvent> events = new List<FileSystemEvent>();
      lock (this)
      {
        // After Dispose, this callback is the one that frees the buffer, and no events are
        // delivered.
        if (myDisposed)
        {
          if (!myEventsBuffer.IsDisposed)
            DisposeEventsBuffer();
          return;
        }

        // A failed completion produces one classified event and disposes the watcher together with
        // its buffer, since the read is over. The watcher is not re-armed.
        if (errorCode != 0)
        {
          if (DirectoryNoLongerAvailableErrorCodes.Contains(errorCode))
            // directory no longer exists
            events.Add(FileSystemEvent.CreateWatchedDirectoryDeletedEvent(this));
          else if (DirectoryAbortedErrorCodes.Contains(errorCode))
            events.Add(FileSystemEvent.CreateWatchedDirectoryAbortedEvent(this));
          else
            events.Add(FileSystemEvent.CreateWatcherErrorEvent(this, $"async result: Win32 error code {errorCode}"));

          DisposeInternal(true);
        }
        else if (numBytes == 0)
        {
          // Zero bytes with no error means changes were lost, so listeners get one overflow event
          // and watching stops.
          events.Add(FileSystemEvent.CreateWatcherEventsBufferOverflowEvent(this));
          DisposeInternal(true);
        }
        else
        {
          // Walks the FILE_NOTIFY_INFORMATION records. Offset 0 holds the delta to the next
          // record, 4 the action and 8 the name length in bytes. Offset 12 holds the UTF-16 name,
          // which has no terminator, hence nameLength/2 characters. A zero delta ends the walk;
          // for example, records with deltas 40 and then 0 are read at offsets 0 and 40.
          uint offset = 0;
          uint nextEntryOffset;
          string oldName = null;
          do
          {
            nextEntryOffset = (uint) Marshal.ReadInt32((IntPtr) ((long) pointer + offset));
            Constants.FileNotifyAction action = (Constants.FileNotifyAction) Marshal.ReadInt32((IntPtr) ((long) pointer + offset + 4));
            int nameLength = Marshal.ReadInt32((IntPtr) ((long) pointer + offset + 8));
            string name = Marshal.PtrToStringUni((IntPtr) ((long) pointer + offset + 12), nameLength/2);
            switch (action)
            {
              case Constants.FileNotifyAction.FILE_ACTION_ADDED:
                if (MatchPattern(name))
                  events.Add(FileSystemEvent.CreateFileCreatedEvent(this, name));
                break;
              case Constants.FileNotifyAction.FILE_ACTION_REMOVED:
                if (MatchPattern(name))
                  events.Add(FileSystemEvent.CreateFileRemovedEvent(this, name));
                break;
              case Constants.FileNotifyAction.FILE_ACTION_MODIFIED:
                if (MatchPattern(name))
                  events.Add(FileSystemEvent.CreateFileChangedEvent(this, name));
                break;
              // Old and new names arrive as separate records, so the old name is held until the
              // new one appears.
              case Constants.FileNotifyAction.FILE_ACTION_RENAMED_OLD_NAME:
                oldName = name;
                break;
              case Constants.FileNotifyAction.FILE_ACTION_RENAMED_NEW_NAME:
                if (oldName != null)
                {
                  // A rename is reported if either name matches, so files renamed into or out of
                  // the pattern are both seen.
                  if (MatchPattern(oldName) || MatchPattern(name))
                    events.Add(FileSystemEvent.CreateFileRenamedEvent(this, name, oldName));
                  oldName = null;
                }
                else
                  Logger.LogMessage("JetFileSystemWatcher: got FileNotifyAction.RenamedNewName without old one for {0}", name);
                break;
            }
            offset += nextEntryOffset;
          } while (nextEntryOffset != 0);
          // An old name left unpaired at the end of the batch is only logged, not reported.
          if (oldName != null)
            Logger.LogMessage("JetFileSystemWatcher: got FileNotifyAction.RenamedOldName without new name for {0}", oldName);

          // Re-arms only after parsing, still under the lock, because the next read reuses the
          // same buffer.
          WinError rcMonitor = Monitor();
          if (rcMonitor != WinError.NO_ERROR)
          {
            // An access-denied failure to re-arm is reported as the directory being deleted; any
            // other failure becomes an error event. Either way the watcher is disposed.
            if (rcMonitor == WinError.ERROR_ACCESS_DENIED)
              // directory no longer exists
              events.Add(FileSystemEvent.CreateWatchedDirectoryDeletedEvent(this));
            else
              events.Add(FileSystemEvent.CreateWatcherErrorEvent(this, $"creating monitor: Win32 error code {(int) rcMonitor}"));
            DisposeInternal(true);
          }
        }
      }
      // Called outside the lock, with an empty array when no name matched.
      myWatcherEvents.OnFileSystemChanged(events.ToArray());
    }

    /// <summary>
    /// With no filter every name matches; otherwise the PathWildcard decides for the name taken
    /// from the record.
    /// </summary>
    private bool MatchPattern(string name)
    {
      if (myFilter == null) 
        return true;
      return myFilter.Matches(name);
    }

    #region Public properties

    public FileSystemPath Directory
    {
      get { return myDirectory; }
    }

    public bool IncludeSubdirectories
    {
      get { return myIncludeSubdirectories; }
    }

    public PathWildcard Filter
    {
      get { return myFilter; }
    }

    public NotifyFilters NotifyFilters
    {
      get { return myNotifyFilters; }
    }

    /// <summary>
    /// Becomes true at the start of disposal, possibly before the buffer is freed.
    /// </summary>
    public bool Disposed
    {
      get { return myDisposed; }
    }

    #endregion

    #region Implementation of object

    public override string ToString()
    {
      return string.Format("JetFileSystemWatcher({0}, rec:{1})", myDirectory, myIncludeSubdirectories);
    }

    #endregion
  }
}
