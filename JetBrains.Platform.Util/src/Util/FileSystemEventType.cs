namespace JetBrains.Util
{
  /// <summary>
  /// What a file system watcher reported. The short names are the same events under the names
  /// other callers use.
  /// </summary>
  public enum FileSystemEventType
  {
    None = 0,
    FileChanged,
    FileCreated,
    FileRemoved,
    FileRenamed,
    /// <summary>Something moved into the watched tree; its content must be rescanned.</summary>
    MovedIn,
    WatcherError,
    /// <summary>The watcher failed with a message to show.</summary>
    WatcherErrorString,
    /// <summary>Events were lost; the watched directory must be rescanned.</summary>
    WatcherEventsBufferOverflow,
    WatcherDisposed,
    WatchedDirectoryDeleted,
    WatchedDirectoryAborted,
    Changed = FileChanged,
    Created = FileCreated,
    Deleted = FileRemoved,
    Renamed = FileRenamed,
    EventsBufferOverflow = WatcherEventsBufferOverflow
  }
}
