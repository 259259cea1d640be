  /*
   * Holds one change reported by a JetFileSystemWatcher as an immutable value. The private
   * constructor leaves the factory methods as the only way to fill the fields, and each factory
   * sets the Type together with just the fields that kind of event uses: Name for changed, created
   * and removed events, Name and OldName for renames, ErrorMessage for watcher errors, and none
   * for buffer overflow or a deleted or aborted watched directory. FullPath and OldFullPath turn
   * the stored relative names into absolute paths against the watcher's Directory each time they
   * are read.
   */
  using System;

  namespace JetBrains.Util
  {
    /// <summary>
    /// This is a wrapper for <see cref="System.IO.FileSystemWatcher"/> change events.
    /// Use <see cref="Type"/> instead of checking for <see cref="Name"/> or <see cref="OldName"/> to be null.
    /// </summary>
    public struct FileSystemEvent {
      /// <summary>
      /// Every factory stores this, and GetFullPath reads its Directory whenever the name is
      /// non-null.
      /// </summary>
      public readonly JetFileSystemWatcher              Watcher;
      public readonly FileSystemEventType               Type;
      /// <summary>
      /// Name relative to the watcher's directory; null for events that carry no name.
      /// </summary>
      public readonly string                            Name;
      public readonly string                            OldName;
      public readonly string                            ErrorMessage;

      /// <summary>
      /// Resolves a relative name in four cases: null gives FileSystemPath.Empty, an empty string
      /// gives the watched directory itself, text that does not parse to a non-empty path gives
      /// Empty, and anything else is combined with the watcher's directory, so "sub\a.txt" under
      /// the watched directory becomes that directory plus "sub\a.txt".
      /// </summary>
      private FileSystemPath GetFullPath(string name) {
        if (name == null)
          return FileSystemPath.Empty;
        if (name.Length == 0)
          return Watcher.Directory;
        var relPath = FileSystemPath.TryParse(name);
        if (FileSystemPathEx.IsNullOrEmpty(relPath))
          return FileSystemPath.Empty;
        return Watcher.Directory.Combine(relPath);
      }

      /// <summary>
      /// Recomputed on every read, so it follows the watcher's current Directory rather than
      /// caching the path.
      /// </summary>
      public FileSystemPath FullPath {
        get {
          return GetFullPath(Name);
        }
      }

      /// <summary>
      /// For non-rename events OldName is null, so this returns FileSystemPath.Empty.
      /// </summary>
      public FileSystemPath OldFullPath {
        get {
          return GetFullPath(OldName);
        }
      }

      private FileSystemEvent(
        JetFileSystemWatcher watcher, 
        FileSystemEventType  type, 
        string               name, 
        string               oldName,
        string               errorMessage) 
      {
        Watcher      = watcher;
        Type         = type;
        Name         = name;
        OldName      = oldName;
        ErrorMessage = errorMessage;
      }

      public static FileSystemEvent CreateFileChangedEvent(JetFileSystemWatcher watcher, string name) {
        return new FileSystemEvent(watcher, FileSystemEventType.FileChanged, name, null, null);
      }
      public static FileSystemEvent CreateFileCreatedEvent(JetFileSystemWatcher watcher, string name) {
        return new FileSystemEvent(watcher, FileSystemEventType.FileCreated, name, null, null);
      }
      public static FileSystemEvent CreateFileRemovedEvent(JetFileSystemWatcher watcher, string name) {
        return new FileSystemEvent(watcher, FileSystemEventType.FileRemoved, name, null, null);
      }
      /// <summary>
      /// Only rename events carry both the new and the previous name.
      /// </summary>
      public static FileSystemEvent CreateFileRenamedEvent(JetFileSystemWatcher watcher, string name, string oldName) {
        return new FileSystemEvent(watcher, FileSystemEventType.FileRenamed, name, oldName, null);
      }

      /// <summary>
      /// Keeps the message but no names, so both full paths are Empty for this event.
      /// </summary>
      public static FileSystemEvent CreateWatcherErrorEvent(JetFileSystemWatcher watcher, string errorMessage) {
        return new FileSystemEvent(watcher, FileSystemEventType.WatcherError, null, null, errorMessage);
      }
      /// <summary>
      /// Reports that events were dropped, so it names no file; both full paths are Empty.
      /// </summary>
      public static FileSystemEvent CreateWatcherEventsBufferOverflowEvent(JetFileSystemWatcher watcher) {
        return new FileSystemEvent(watcher, FileSystemEventType.WatcherEventsBufferOverflow, null, null, null);
      }

      public static FileSystemEvent CreateWatchedDirectoryDeletedEvent(JetFileSystemWatcher watcher) {
        return new FileSystemEvent(watcher, FileSystemEventType.WatchedDirectoryDeleted, null, null, null);
      }
      public static FileSystemEvent CreateWatchedDirectoryAbortedEvent(JetFileSystemWatcher watcher) {
        return new FileSystemEvent(watcher, FileSystemEventType.WatchedDirectoryAborted, null, null, null);
      }
    }
}
