/*
 * Solution component that makes a set of project files writable and hands out cookies that track
 * those files until their modification finishes. CreateCookie snapshots modification stamps and
 * raises BeforeMadeWritable, where a subscriber can stop the process. It then raises
 * MakingWritable, where subscribers can act on the files, and afterwards rechecks writability and
 * stamps to pick a result code and message. Each cookie is registered against its files, making
 * IsInModification true, and is unregistered when it raises ModificationFinished; the handler then
 * raises its own ModificationFinished. Writability comes from QueryIsWritable, which subclasses
 * may override.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.ProjectModel.Impl;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Model2.Transaction
{
  [SolutionComponent(ProgramConfigurations.ALL)]
  public class EnsureWritableHandler : IEnsureWritableHandler
  {
    [NotNull]
    private readonly ISolution mySolution;
    [NotNull]
    private readonly IShellLocks myLocks;

    /// <summary>
    /// Holds every cookie still open for a file; a file can appear under several cookies at once
    /// when they overlap.
    /// </summary>
    private readonly OneToListMap<IProjectFile, ProjectFileModificationCookie>
      myProjectFileToModificationCookies = new OneToListMap<IProjectFile, ProjectFileModificationCookie>(16);

    public bool IsInModification(IProjectFile projectFile)
    {
      return myProjectFileToModificationCookies.ContainsKey(projectFile);
    }

    public EnsureWritableHandler(ISolution solution, [NotNull] IShellLocks locks)
    {
      mySolution = solution;
      myLocks = locks;
    }

    [NotNull]
    protected IShellLocks Locks
    {
      get { return myLocks; }
    }

    public ISolution Solution
    {
      get { return mySolution; }
    }

    [NotNull]
    internal ModificationCookie CreateCookie([NotNull]EnsureWritableCollection collection, ICollection<IProjectFile> doNotOpenOnBefore)
    {
      var files2ModificationStamp = new Dictionary<IProjectFile, int>(collection.Files.Count);
      var files2InMemoryModificationStamp = new Dictionary<IProjectFile, int>(collection.Files.Count);
      // Valid project files are checked through the project model. Pairs whose file is missing or
      // no longer valid fall back to their stored path, which is checked on disk directly.
      var projectFiles = collection.Files.SelectNotNull(pair => pair.First).Where(file => file.IsValid()).ToList();
      var paths = collection.Files.Where(pair => pair.First == null || !pair.First.IsValid()).SelectNotNull(pair => pair.Second).ToList();
      // Both stamps are taken before any event, so the later comparison can tell whether the file
      // changed while being made writable.
      foreach (IProjectFile file in projectFiles)
      {
        files2ModificationStamp[file] = file.LastExternalModificationStamp;
        files2InMemoryModificationStamp[file] = file.LastInMemoryModificationStamp;
      }

      // notify BeforeMadeWritable event
      var beforeMadeWritableEventArgs = new BeforeMadeWritableEventArgs(projectFiles, paths, doNotOpenOnBefore);
      OnBeforeMadeWritable(beforeMadeWritableEventArgs);

      // Any result other than SUCCESS from BeforeMadeWritable ends here with a cookie carrying
      // that result and message. MakingWritable is not raised and the cookie is not registered.
      if (beforeMadeWritableEventArgs.Result != EnsureWritableResult.SUCCESS)
        return new ProjectFileModificationCookie(beforeMadeWritableEventArgs.Result, projectFiles,
                                          beforeMadeWritableEventArgs.Message);

      var needsMakingWritable = new List<IProjectFile>(projectFiles.Count);
      needsMakingWritable.AddRange(projectFiles.Where(projectFile => !IsWritable(projectFile)));
      var readOnlyPaths = new List<FileSystemPath>(paths.Count);
      foreach (FileSystemPath path in paths)
        try
        {
          if (path.ExistsFile && (path.GetAttributes() & FileAttributes.ReadOnly) != 0)
            readOnlyPaths.Add(path);
        }
        catch (Exception ex)
        {
          Logger.LogExceptionSilently(ex);
        }

      EnsureWritableResult resultCode;
      string message;
      // An exception from a MakingWritable subscriber is logged and turned into FAIL, with the
      // rendered exception text as the message.
      try
      {   // notify MakingWritable event
        var makingWritableEventArgs = new MakingWritableEventArgs(beforeMadeWritableEventArgs);
        OnMakingWritable(makingWritableEventArgs);
        message = makingWritableEventArgs.Message;
        resultCode = makingWritableEventArgs.Result;
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
        resultCode = EnsureWritableResult.FAIL;
        message = ExceptionRenderer.RenderException(ex).Message;
      }

      // Paths are checked again after the event, since subscribers may have cleared the read-only
      // attribute. An error reading attributes is logged silently and the path is treated as
      // writable.
      var readOnlyPaths2 = new List<FileSystemPath>(paths.Count);
      foreach (FileSystemPath path in paths)
        try
        {
          if (path.ExistsFile && (path.GetAttributes() & FileAttributes.ReadOnly) != 0)
            readOnlyPaths2.Add(path);
        }
        catch (Exception ex)
        {
          Logger.LogExceptionSilently(ex);
        }

      var stillNotWritable = projectFiles.Where(projectFile => !IsWritable(projectFile)).
        ToList();

      // A result from the event is only downgraded while it is still SUCCESS, so an earlier
      // failure code wins. An unwritable file gives FAIL, and a writable file whose external or
      // in-memory stamp moved gives FILE_MODIFIED. For example, stamps 5 and 5 before and 6 and 5
      // after make the result FILE_MODIFIED.
      foreach (IProjectFile file in projectFiles)
      {
        if (!IsWritable(file))
        {
          if (resultCode == EnsureWritableResult.SUCCESS)
            resultCode = EnsureWritableResult.FAIL;
        }
        else if (file.LastExternalModificationStamp != files2ModificationStamp[file] ||
                 file.LastInMemoryModificationStamp != files2InMemoryModificationStamp[file])
        {
          if (resultCode == EnsureWritableResult.SUCCESS)
            resultCode = EnsureWritableResult.FILE_MODIFIED;
        }
      }

      // The message lists every path still read-only, one per line after a header, appended on a
      // new line after any message from the event. Union drops a path that appears in both lists.
      if (stillNotWritable.Count > 0 || readOnlyPaths2.Count > 0)
      {
        if (resultCode == EnsureWritableResult.SUCCESS)
          resultCode = EnsureWritableResult.FAIL;
        var builder = new StringBuilder(message);
        if (!builder.IsEmpty())
          builder.AppendLine();
        builder.AppendLine("Files still read-only:");
        foreach (FileSystemPath path in readOnlyPaths2.Union(stillNotWritable.Select(f => f.Location)))
          builder.AppendLine("  {0}", path.QuoteIfNeeded());
        message = builder.ToString();
      }

      ProjectFileModificationCookie cookie;
      cookie = new ProjectFileModificationCookie(resultCode, projectFiles, message);
      // On finish, the cookie is removed from each of its files and the collection's Files is read
      // again, so files or paths added after CreateCookie are included in the event.
      cookie.ModificationFinished += delegate(object sender, EventArgs eventArgs)
        {
          var modificationCookie = (ProjectFileModificationCookie)sender;
          foreach (IProjectFile projectFile in modificationCookie.ProjectFiles)
            if (myProjectFileToModificationCookies.ContainsKey(projectFile))
              myProjectFileToModificationCookies.RemoveValue(projectFile, modificationCookie);

          projectFiles = collection.Files.SelectNotNull(pair => pair.First).Where(file => file.IsValid()).ToList();
          paths = collection.Files.Where(pair => pair.First == null || !pair.First.IsValid()).SelectNotNull(pair => pair.Second).ToList();
          var modificationFinishedEventArgs = new ModificationFinishedEventArgs(projectFiles, paths);
          OnModificationFinished(modificationFinishedEventArgs);
        };

      // Registration happens even for a failed result, so IsInModification stays true for these
      // files until the cookie finishes.
      foreach (var projectFile in projectFiles)
        myProjectFileToModificationCookies.AddValue(projectFile, cookie);

      return cookie;
    }

    void OnModificationFinished(ModificationFinishedEventArgs args)
    {
      var handler = ModificationFinished;
      if (handler != null)
        handler(this, args);
    }

    public event ModificationFinishedEventHandler ModificationFinished;

    public IEnsureWritableCollection CreateCollection()
    {
      return new EnsureWritableCollection(this, myLocks);
    }

    public event BeforeMadeWritableEventHandler BeforeMadeWritable;
    protected virtual void OnBeforeMadeWritable(BeforeMadeWritableEventArgs args)
    {
      var handler = BeforeMadeWritable;
      if (handler != null)
        handler(this, args);
    }

    public event MakingWritableEventHandler MakingWritable;
    protected virtual void OnMakingWritable(MakingWritableEventArgs args)
    {
      var handler = MakingWritable;
      if (handler != null)
        handler(this, args);
    }

    /// <summary>
    /// Determines whether the specified project file is writable
    /// </summary>
    /// <returns>
    /// <c>true</c> if given project is writable otherwise, <c>false</c>.
    /// </returns>
    protected virtual bool QueryIsWritable([NotNull] IProjectFile projectFile)
    {
      if (projectFile == null)
        throw new ArgumentNullException("projectFile");
      return !projectFile.IsFileSystemReadonly;
    }

    /// <summary>
    /// Determines whether the specified solution file is writable
    /// </summary>
    /// <returns>
    /// <c>true</c> if given solution is writable otherwise, <c>false</c>.
    /// </returns>
    public bool IsWritable(ISolution solution)
    {
      if (solution == null)
        throw new ArgumentNullException("solution");
      IProjectFile projectFile = solution.SolutionFile;
      // A solution without a solution file counts as not writable.
      if (projectFile == null)
        return false;
      return IsWritable(projectFile);
    }

    /// <summary>
    /// Determines whether the specified project file is writable
    /// </summary>
    /// <returns>
    /// <c>true</c> if given project is writable otherwise, <c>false</c>.
    /// </returns>
    public bool IsWritable(IProject project)
    {
      if (project == null)
        throw new ArgumentNullException("project");

      // A project detached from any solution counts as not writable.
      if (project.GetSolution() == null)
        return false;

      // The solution's own project is judged by the solution file, other projects by their project
      // file; a missing file means not writable.
      IProjectFile projectFile = mySolution.SolutionProject == project ? mySolution.SolutionFile : project.ProjectFile;

      return projectFile != null && IsWritable(projectFile);
    }

    /// <summary>
    /// Determines whether the specified project file is writable
    /// </summary>
    /// <returns>
    /// <c>true</c> if given project is writable otherwise, <c>false</c>.
    /// </returns>
    public bool IsWritable(IProjectFile projectFile)
    {
      if (projectFile == null)
        throw new ArgumentNullException("projectFile");

      return QueryIsWritable(projectFile);
    }
  }
}
