/*
 * Rebuilds the change set for a watched directory by walking it on the thread pool and handing the
 * result to a caller-supplied commit action. RescanFolder registers a ScanCookie for each
 * directory in a dictionary shared with the worker and queues ScanFolderTask. The worker fills a
 * FileSystemChangesPathTrie through ScanFolderRec, then removes its cookie under the lock and
 * commits only if it was not cancelled meanwhile. Cancellation is cooperative: CancelScan, a newer
 * request or the end of the lifetime sets the cookie's flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.ProjectModel.Impl;

namespace JetBrains.Application.FileSystemTracker
{
  public class DirectoryRescanner
  {
    /// <summary>
    /// Holds the live cookie for each directory being scanned. It is only touched under a lock on
    /// itself, and the worker takes the same lock before it commits.
    /// </summary>
    private readonly Dictionary<FileSystemPath, ScanCookie> myCurrentlyScanning = new Dictionary<FileSystemPath, ScanCookie>();
    private readonly Func<FileSystemPath, bool> myIsIgnoredFolderFunc;

    public DirectoryRescanner(Lifetime lifetime, Func<FileSystemPath, bool> isIgnoredFolderFunc)
    {
      myIsIgnoredFolderFunc = isIgnoredFolderFunc;
      // When the lifetime ends, every pending scan is flagged so that its walk stops at the next
      // folder and nothing is committed.
      lifetime.AddAction(() =>
        {
          // cancel all
          lock (myCurrentlyScanning)
          {
            foreach (var strStrListKeyValue in myCurrentlyScanning.Values)
            {
              strStrListKeyValue.Cancelled = true;
            }
            myCurrentlyScanning.Clear();
          }
        });
    }

    public void RescanFolder(JetFileSystemWatcher watcher, 
      Action<JetFileSystemWatcher, FileSystemChangesPathTrie> commitAction)
    {
      lock (myCurrentlyScanning)
      {
        var directory = watcher.Directory;
        // A newer request supersedes the old one: the old cookie is flagged and dropped.
        // CancelScan takes the same lock again, which is allowed because Monitor locks are
        // re-entrant.
        if (myCurrentlyScanning.ContainsKey(directory))
          CancelScan(directory);
        var scanCookie = new ScanCookie(commitAction, watcher, this);
        myCurrentlyScanning[directory] = scanCookie;
        // The worker gets its own cookie, so it checks its own flag even after a newer scan has
        // replaced it in the dictionary.
        ThreadPool.QueueUserWorkItem(_ => ScanFolderTask(scanCookie, myIsIgnoredFolderFunc));
      }   
    }

    private static void ScanFolderTask(ScanCookie scanCookie, Func<FileSystemPath, bool> isIgnoredFolderFunc)
    {
      if (scanCookie.Cancelled)
        return;
      var directory = scanCookie.Watcher.Directory;
      Logger.LogMessage("FileSystemScannerService: scanning {0}", directory);
      var resultTrie = new FileSystemChangesPathTrie();
      try
      {
        ScanFolderRec(directory, scanCookie, resultTrie, isIgnoredFolderFunc);
      }
      catch (ProcessCancelledException)
      {
        Logger.LogMessage("FileSystemScannerService: cancelled scanning of {0}", directory);
        return;
      }
      catch (Exception e)
      {
        Logger.LogException("FileSystemScannerService: exception while scanning " + directory, e);
        return;
      }
      
      // Checking the flag again under the lock settles the race with CancelScan: a scan cancelled
      // after its walk finished still does not commit, and only a live scan removes its own entry.
      lock (scanCookie.DirectoryRescanner.myCurrentlyScanning)
      {
        if (scanCookie.Cancelled)
          return;
        scanCookie.DirectoryRescanner.myCurrentlyScanning.Remove(directory);
      }
      
      // The commit runs outside the lock; any exception it throws is logged and swallowed.
      try
      {
        Logger.LogMessage("FileSystemScannerService: scanning {0} complete, committing...", directory);
        scanCookie.CommitAction(scanCookie.Watcher, resultTrie);
      }
      catch (Exception e)
      {
        Logger.LogException("FileSystemScannerService: exception while committing result for " + directory, e);
      }
    }

    /// <summary>
    /// Walks depth-first. Each folder first gets a buffer-overflow event, then its subfolders are
    /// walked, then each file gets a changed event whose path is relative to the watched directory.
    /// An ignored folder skips everything below it. A listing that fails counts as empty, so only
    /// that folder's entries are lost.
    /// </summary>
    private static void ScanFolderRec(FileSystemPath directory, ScanCookie scanCookie,
                                      FileSystemChangesPathTrie trie, Func<FileSystemPath, bool> isIgnoredFolderFunc)
    {
      // Throwing unwinds the whole recursion at once; ScanFolderTask catches it and skips the
      // commit.
      if (scanCookie.Cancelled)
        throw new ProcessCancelledException();
      if (isIgnoredFolderFunc(directory))
        return;
      FileSystemPath[] subDirs;
      // A non-recursive watcher gets only its top folder's files.
      if (scanCookie.Watcher.IncludeSubdirectories)
      {
        try
        {
          subDirs = directory.GetChildDirectories().ToArray();
        }
        catch
        {
          subDirs = EmptyArray<FileSystemPath>.Instance;
        }
      }
      else
        subDirs = EmptyArray<FileSystemPath>.Instance;
      FileSystemPath[] files;
      try
      {
        files = directory.GetChildFiles().ToArray();
      }
      catch
      {
        files = EmptyArray<FileSystemPath>.Instance;
      }
      // add buffer overflow event for this directory
      trie[directory] = FileSystemEvent.CreateWatcherEventsBufferOverflowEvent(scanCookie.Watcher);
      // add sub dirs
      foreach (var subDir in subDirs)
        ScanFolderRec(subDir, scanCookie, trie, isIgnoredFolderFunc);
      // add files
      foreach (var file in files)
        trie[file] = FileSystemEvent.CreateFileChangedEvent(scanCookie.Watcher, file.ConvertToRelativePath(scanCookie.Watcher.Directory).FullPath);
    }

    /// <summary>
    /// Flagging the cookie makes its worker skip the commit; a directory with no entry is ignored.
    /// </summary>
    public void CancelScan(FileSystemPath dir)
    {
      lock (myCurrentlyScanning)
      {
        var stateCookie = myCurrentlyScanning.TryGetValue(dir);
        if (stateCookie != null)
        {
          stateCookie.Cancelled = true;
          myCurrentlyScanning.Remove(dir);
        }
      }
    }

    /// <summary>
    /// Returns a copy made under the lock, so callers can enumerate it while scans start and end.
    /// </summary>
    public IDictionary<FileSystemPath, ScanCookie> GetCurrentlyScanned()
    {
      IDictionary<FileSystemPath, ScanCookie> result;
      lock (myCurrentlyScanning)
      {
        result = new Dictionary<FileSystemPath, ScanCookie>(myCurrentlyScanning);
      }
      return result;
    }

    /// <summary>
    /// State for one scan request, shared by the requesting thread and the pool worker. The back
    /// reference lets the static worker reach the dictionary and its lock.
    /// </summary>
    public class ScanCookie
    {
      public readonly Action<JetFileSystemWatcher, FileSystemChangesPathTrie> CommitAction;
      /// <summary>
      /// Volatile, so the worker sees a cancellation made on another thread without taking the
      /// lock.
      /// </summary>
      public volatile bool Cancelled;
      public readonly JetFileSystemWatcher Watcher;
      public readonly DirectoryRescanner DirectoryRescanner;

      public ScanCookie(Action<JetFileSystemWatcher, FileSystemChangesPathTrie> commitAction,
                        JetFileSystemWatcher watcher, DirectoryRescanner directoryRescanner)
      {
        CommitAction = commitAction;
        Watcher = watcher;
        DirectoryRescanner = directoryRescanner;
      }
    }
  }
}
