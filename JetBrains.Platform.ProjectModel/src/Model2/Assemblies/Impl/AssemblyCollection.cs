/*
 * Keeps a solution-wide index of loaded assemblies, grouped by file extension, then by assembly
 * name, then by MVID. Alongside it sits a two-way map between file paths and assembly files, plus
 * a list of cookies that keep assembly files referenced. Adding or removing an assembly bumps a
 * shared timestamp, updates the index at once and posts ADDED/REMOVED notifications through the
 * project-model update thread. A solution-load task reports every assembly already present in one
 * batch and then sets a flag, so later additions are reported one by one. Dump prints a diagnostic
 * report, including a reachability walk that starts from the cookies.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Model2.References;
using JetBrains.ProjectModel.model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Tasks;
using JetBrains.ProjectModel.Transaction;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.ProjectModel.Model2.Assemblies.Impl
{
  [SolutionInstanceComponent]
  public class AssemblyCollection : IAssemblyCollection
  {
    [NotNull] private readonly Lifetime myLifetime;
    [NotNull] private readonly SolutionElement mySolution;
    [NotNull] private readonly IShellLocks myLocks;
    [NotNull] private readonly IProjectModelBatchChangeManager myBatchChangeManager;
    /// <summary>
    /// Incremented by AddAssembly, RemoveAssembly and OnAssemblyFileAdded, so a reader can compare
    /// two values of Timestamp to tell whether the collection changed in between.
    /// </summary>
    private int myTimestamp;
    [NotNull] private readonly ChangeManager myChangeManager;
    [NotNull] private readonly IProjectModelUpdateThread myProjectModelUpdateThread;

    // extension -> assembly name -> mvid
    [NotNull] private readonly Dictionary<string, Dictionary<AssemblyNameInfo, Dictionary<Guid, Assembly>>> myAssemblies = 
      new Dictionary<string, Dictionary<AssemblyNameInfo, Dictionary<Guid, Assembly>>>();
    /// <summary>
    /// Total number of Assembly entries across all three dictionary levels; GetAllAssemblies uses
    /// it as the list capacity.
    /// </summary>
    private int myAssemblyCount;

    /// <summary>
    /// Lets GetFileByLocation map a path to its file and GetAllAssemblyFiles list the files, while
    /// OnAssemblyFileRemoved removes an entry by its file.
    /// </summary>
    [NotNull] private readonly BidirectionalMap<FileSystemPath, IAssemblyFile> myAssemblyFiles =
      new BidirectionalMap<FileSystemPath, IAssemblyFile>();

    /// <summary>
    /// AddRef appends to this list and ReleaseReference removes from it. MarkForDump treats these
    /// cookies as reachability roots, and any cookie still here when the lifetime ends is reported
    /// as a failure.
    /// </summary>
    [NotNull] private readonly IList<IAssemblyCookie> myCookies = new List<IAssemblyCookie>();
    /// <summary>
    /// The comparer ignores case, so extensions that differ only in case are interned through one
    /// set before they are used as keys in myAssemblies.
    /// </summary>
    [NotNull] private readonly JetHashSet<string> myExtensionsCache =  new JetHashSet<string>(10, StringComparer.InvariantCultureIgnoreCase);
    /// <summary>
    /// Stays false until the load task has reported every assembly in one batch. Until then, the
    /// deferred action in AddAssembly skips its notifications, so an assembly is not reported
    /// twice.
    /// </summary>
    private bool myFireChanges;

    public AssemblyCollection([NotNull] Lifetime lifetime,
                              [NotNull] SolutionElement solution,
                              [NotNull] IShellLocks locks,
                              [NotNull] IProjectModelBatchChangeManager batchChangeManager,
                              [NotNull] ChangeManager changeManager,
                              [NotNull] IProjectModelUpdateThread projectModelUpdateThread,
                              [NotNull] ISolutionLoadTasksScheduler scheduler)
    {
      myLifetime = lifetime;
      mySolution = solution;
      myLocks = locks;
      myBatchChangeManager = batchChangeManager;
      myChangeManager = changeManager;
      myProjectModelUpdateThread = projectModelUpdateThread;

      // When the lifetime ends, every registered assembly file and then every assembly is disposed
      // under the write lock. The file map is copied to a list before iterating.
      myLifetime.AddAction(() =>
      {
        using (myLocks.UsingWriteLock())
        {
          myAssemblyFiles.ToList().ForEach(pair => pair.Value.Dispose());
          GetAllAssemblies().ForEach(assembly => assembly.Dispose());
        }
      });

      // Holder ids of leftover cookies are joined with commas, for example "a,b", in the failure
      // message.
      myLifetime.AddAction(() =>
                             {
                               if (myCookies.IsEmpty())
                                 return;

                               var aliveCookies = StringUtil.Join(
                                 myCookies.OfType<AssemblyCookie>().Select(cookie => cookie.HolderId), ",");
                               Logger.Fail("There are some assembly cookies: {0}", aliveCookies);
                             });

      // The queued load task raises ADDED for each assembly indexed at that moment, and for each
      // of its files, inside one batch cookie and under the read lock.
      scheduler.EnqueueTask(new SolutionLoadTask("Fire assemblies added", SolutionLoadTaskKinds.DoNotActivateCachesOpening, () =>
                                                  {
                                                    using (new ProjectModelBatchChangeCookie(mySolution, SimpleTaskExecutor.Instance))
                                                    using (locks.UsingReadLock())
                                                    {
                                                      foreach (var assembliesInFramework in myAssemblies.Values)
                                                        foreach (var assembliesWithSameIdentity in assembliesInFramework.Values)
                                                          foreach (var assembly in assembliesWithSameIdentity.Values)
                                                            {
                                                              myBatchChangeManager.OnChange(
                                                                new AssemblyChange(assembly, ProjectModelChangeType.ADDED));
                                                              assembly.AssemblyFiles.ForEach(
                                                                file => myBatchChangeManager.OnChange(
                                                                  new AssemblyFileChange(file, ProjectModelChangeType.ADDED)));
                                                            }

                                                      // Set while still inside the batch and the lock, so
                                                      // any AddAssembly action that runs afterwards
                                                      // reports its own changes.
                                                      myFireChanges = true;
                                                    }
                                                  }));
    }

    public IList<IAssemblyCookie> Cookies
    {
      get { return myCookies; }
    }

    public int Timestamp
    {
      get { return myTimestamp; }
    }

    public Lifetime Lifetime
    {
      get { return myLifetime; }
    }

    public IProjectModelBatchChangeManager BatchChangeManager
    {
      get { return myBatchChangeManager; }
    }

    /// <summary>
    /// Wraps the action so it runs through the change manager's ExecuteAfterChange. It then hands
    /// that wrapper to the update thread under the given name, bound to this collection's lifetime.
    /// </summary>
    private void ExecuteActionSafe(string name, Action action)
    {
      Action execute = () => myChangeManager.ExecuteAfterChange(action);
      myProjectModelUpdateThread.ExecuteOrQueueOrMergeUI(myLifetime, name, execute);
    }

    /// <summary>
    /// Indexes the assembly immediately, but defers the change notifications and the reference
    /// refresh. The callback returned by Refresh is captured now and invoked later inside the
    /// deferred action.
    /// </summary>
    internal void AddAssembly(Assembly assembly)
    {
      IncrementTimeStamp();

      Action refreshReferences = assembly.Refresh();

      Dictionary<AssemblyNameInfo, Dictionary<Guid, Assembly>> fx;
      // The top-level key is the extension of the first file's location: for example, a file at
      // "lib\Foo.dll" gives ".dll". First() throws if the assembly has no files.
      var installationHint = GetInternedExtension(assembly.GetFiles().First().Location);
      if (!myAssemblies.TryGetValue(installationHint, out fx))
      {
        fx = new Dictionary<AssemblyNameInfo, Dictionary<Guid, Assembly>>();
        myAssemblies.Add(installationHint, fx);
      }

      Dictionary<Guid, Assembly> anotherTimes;
      var assemblyName = assembly.AssemblyName;
      if (!fx.TryGetValue(assemblyName, out anotherTimes))
      {
        anotherTimes = new Dictionary<Guid, Assembly>();
        fx.Add(assemblyName, anotherTimes);
      }

      var mvid = assembly.Mvid;
      // Dictionary.Add throws if an assembly with the same MVID is already indexed under this
      // extension and name.
      anotherTimes.Add(mvid, assembly);
      myAssemblyCount++;

      // refreshReferences runs whether or not myFireChanges is set; only the ADDED notifications
      // depend on the flag.
      ExecuteActionSafe("AddAssembly", delegate
        {
          using (new ProjectModelBatchChangeCookie(mySolution, SimpleTaskExecutor.Instance))
          {
            if (myFireChanges)
            {
              myBatchChangeManager.OnChange(new AssemblyChange(assembly, ProjectModelChangeType.ADDED));
              assembly.AssemblyFiles.ForEach(file => myBatchChangeManager.OnChange(
                new AssemblyFileChange(file, ProjectModelChangeType.ADDED)));
            }

            refreshReferences();
          }
        });
    }

    /// <summary>
    /// Must be called with dispatcher access. The timestamp is bumped even when the assembly turns
    /// out not to be indexed, in which case the method returns without posting a notification.
    /// </summary>
    internal void RemoveAssembly(Assembly assembly)
    {
      myLocks.Dispatcher.AssertAccess();

      IncrementTimeStamp();

      // Looks up the bucket by the extension of assembly.Location, whereas AddAssembly keys on the
      // first file's location.
      var fullAssemblyName = GetInternedExtension(assembly.Location);
      Dictionary<AssemblyNameInfo, Dictionary<Guid, Assembly>> anotherFx;
      if (!myAssemblies.TryGetValue(fullAssemblyName, out anotherFx))
        return;

      var assemblyName = assembly.AssemblyName;
      Dictionary<Guid, Assembly> mvidAssembliesPair;
      if (!anotherFx.TryGetValue(assemblyName, out mvidAssembliesPair))
        return;

      mvidAssembliesPair.Remove(assembly.Mvid);

      myAssemblyCount--;
      // Empty MVID and name buckets are pruned, so GetAllAssemblies and ContainsAssembly never
      // walk empty levels.
      if (mvidAssembliesPair.IsEmpty())
      {
        anotherFx.Remove(assemblyName);
      }

      if (anotherFx.IsEmpty())
      {
        myAssemblies.Remove(fullAssemblyName);
      }

      ExecuteActionSafe("RemoveAssembly", delegate
                                            {
                                              myBatchChangeManager.OnChange(
                                                new AssemblyChange(assembly, ProjectModelChangeType.REMOVED));
                                            });
    }

    /// <summary>
    /// This is not an exact-key lookup. Every name under the extension is tested with
    /// AssemblyNameExtensions.Matches, and the MVID maps of all matching names are merged. If two
    /// matching names share an MVID, the one enumerated later wins.
    /// </summary>
    [NotNull]
    internal IDictionary<Guid, Assembly> FindAssembliesByIdentity(string extensionWithDot, AssemblyNameInfo assemblyName)
    {
      extensionWithDot = InternExtension(extensionWithDot);

      Dictionary<AssemblyNameInfo, Dictionary<Guid, Assembly>> anotherFx;
      if (!myAssemblies.TryGetValue(extensionWithDot, out anotherFx))
        return EmptyDictionary<Guid, Assembly>.Instance;

      // The result dictionary is allocated only on the first match; when nothing matches, the
      // shared empty instance is returned.
      Dictionary<Guid, Assembly> result = null;
      foreach (var pair in anotherFx)
      {
        if (AssemblyNameExtensions.Matches(pair.Key, assemblyName))
        {
          if (result == null)
            result = new Dictionary<Guid, Assembly>(anotherFx.Values.Count);

          var anotherName = pair.Value;
          foreach (var anotherPair in anotherName)
          {
            result[anotherPair.Key] = anotherPair.Value;
          }
        }
      }

      return (IDictionary<Guid, Assembly>) result ?? EmptyDictionary<Guid, Assembly>.Instance;
    }

    /// <summary>
    /// Returns null when no matching name has an assembly with exactly this MVID.
    /// </summary>
    [CanBeNull]
    internal Assembly FindAssemblyByIdentityAndMvid(string extensionWithDot, AssemblyNameInfo assemblyName, Guid mvid)
    {
      var assemblies = FindAssembliesByIdentity(extensionWithDot, assemblyName);
      Assembly assembly;
      if (!assemblies.TryGetValue(mvid, out assembly))
        return null;
      return assembly;
    }

    /// <summary>
    /// Each call adds a new cookie, even for a file that already has one. The cookie stays in
    /// Cookies until ReleaseReference is called for it.
    /// </summary>
    public IAssemblyCookie AddRef(IAssemblyFile assemblyFile, string holderId)
    {
      var cookie = new AssemblyCookie(this, assemblyFile, holderId);
      myCookies.Add(cookie);
      return cookie;
    }

    /// <summary>
    /// Everything is written under the read lock. The sections cover project references and how
    /// they resolve, cookies, indexed assemblies, references resolved through the solution's
    /// resolve store, and finally the MarkForDump results.
    /// </summary>
    public void Dump(TextWriter writer)
    {
      using (myLocks.UsingReadLock())
      {
        writer.WriteLine(" *** AssemblyCollection ***");
        writer.WriteLine();

        writer.WriteLine("Projects:");
        foreach (var project in mySolution.ProjectsCollection.GetAllProjects().OrderBy(x => x.Name))
        {
          writer.WriteLine("  Project (Name: {0}, PlatformId: {1})", project.Name, project.PlatformID);
          foreach (var moduleReference in project.GetReferences().OfType<IModuleToAssemblyReference>())
          {
            writer.WriteLine("    refs (Name: {0}, HintPath: {1})", moduleReference.ReferenceTarget.AssemblyName,
              moduleReference.ReferenceTarget.HintLocation);
            var resolveResult = moduleReference.ResolveResult();
            if (resolveResult == null)
            {
              writer.WriteLine("      NOT RESOLVED");
            }
            else
            {
              writer.WriteLine("      {0}, PlatformId: {1}, MVID: {2}", resolveResult.FullAssemblyName,
                resolveResult.PlatformID, resolveResult.Mvid);

              foreach (var file in resolveResult.GetFiles())
              {
                writer.Write("        at {0}", file.Location);
                if (file.IsMissing)
                  writer.Write(", MISSING");
                writer.WriteLine();
              }
            }
          }
        }

        writer.WriteLine("Cookies: ");
        foreach (var cookie in myCookies.Cast<AssemblyCookie>())
        {
          writer.WriteLine("  FileLocation: '{0}', FileName: '{1}', HolderId: {2}", cookie.AssemblyFile.Name,
            cookie.AssemblyFile.Location, cookie.HolderId);
        }

        writer.WriteLine();
        writer.WriteLine("Assemblies: ");
        foreach (var assembly in GetAllAssemblies())
        {
          writer.WriteLine("  Name: '{0}', AssemblyName: {1}, PlatformId: '{2}', MVID: {3}", assembly.Name,
            assembly.AssemblyName, assembly.PlatformID, assembly.Mvid);
        }

        writer.WriteLine();
        var solutionReferences = mySolution.GetComponent<IModuleReferencesResolveStore>();
        writer.WriteLine("Assemblies referenced by projects: ");
        foreach (var project in mySolution.GetAllProjects())
        {
          writer.WriteLine("  Project: '{0}'", project.Name);
          foreach (var reference in project.GetAssemblyReferences())
          {
            var asm = solutionReferences.GetResolveResult(reference);
            if (asm == null)
            {
              writer.WriteLine("    Unresolved reference: '{0}'", reference);
            }
            else
            {
              writer.WriteLine("    Reference: '{0}'", reference);
              writer.WriteLine("      Target Assembly: Name: '{0}', AssemblyName: {1}, PlatformId: '{2}', MVID: {3}",
                asm.Name, asm.AssemblyName, asm.PlatformID, asm.Mvid);
            }
          }
        }

        HashSet<IAssembly> unreachableAssemblies;
        HashSet<IAssemblyFile> unreachableAssemblyFiles;
        OneToListMap<IAssemblyFile, Holder> holders;
        MarkForDump(out unreachableAssemblies, out unreachableAssemblyFiles, out holders);

        writer.WriteLine("Unreachable assemblies: ");
        foreach (var assembly in unreachableAssemblies)
        {
          writer.WriteLine("  Name: '{0}', AssemblyName: {1}, PlatformId: '{2}'. MVID: {3}", assembly.Name,
            assembly.AssemblyName, assembly.PlatformID, assembly.Mvid);
        }

        writer.WriteLine("Unreachable assembly files: ");
        foreach (var file in unreachableAssemblyFiles)
        {
          writer.WriteLine("  Name: '{0}', Location: {1}", file.Name, file.Location);
        }

        writer.WriteLine("Assembly file holders: ");
        foreach (var holder in holders)
        {
          var file = holder.Key;
          writer.WriteLine("  Name: '{0}', Location: {1}", file.Name, file.Location);
          foreach (var h in holder.Value)
            writer.WriteLine("    by {0}", h);
        }
      }
    }

    /// <summary>
    /// Records why an assembly file is held: either by a cookie or by an assembly whose reference
    /// resolves to that file. Each constructor sets one field, and ToString throws only when
    /// neither field was set.
    /// </summary>
    private class Holder
    {
      private readonly IAssembly myAssembly;
      private readonly IAssemblyCookie myCookie;

      public Holder(IAssembly assembly)
      {
        myAssembly = assembly;
      }

      public Holder(IAssemblyCookie cookie)
      {
        myCookie = cookie;
      }

      public override string ToString()
      {
        if (myAssembly != null)
        {
          // FirstOrDefault plus IfNotNull keeps an assembly that has no files from throwing here.
          return string.Format("Assembly: '{0}' ({1}) {2}", myAssembly.AssemblyName,
            myAssembly.GetFiles().FirstOrDefault().IfNotNull(f => f.Location),
            myAssembly.PlatformID);
        }

        if (myCookie != null)
          return string.Format("Cookie: '{0}'", ((AssemblyCookie) myCookie).HolderId);

        throw new InvalidOperationException();
      }
    }

    /// <summary>
    /// Starts by marking every assembly and file unreachable. Cookies act as roots: each cookie's
    /// assembly and file are unmarked and recorded as held by that cookie. The walk then pops
    /// assemblies from the end of toVisit, which makes it depth-first.
    /// </summary>
    private void MarkForDump(out HashSet<IAssembly> unreachableAssemblies,
                             out HashSet<IAssemblyFile> unreachableAssemblyFiles,
                             out OneToListMap<IAssemblyFile, Holder> holders)
    {
      var all = GetAllAssemblies();
      var allFiles = GetAllAssemblyFiles();

      unreachableAssemblyFiles = new HashSet<IAssemblyFile>(allFiles);
      unreachableAssemblies = new HashSet<IAssembly>(all);
      holders = new OneToListMap<IAssemblyFile, Holder>();

      var solutionReferences = mySolution.GetComponent<IModuleReferencesResolveStore>();

      var reached = new JetHashSet<IAssembly>(Cookies.Count);
      foreach (var cookie in Cookies)
      {
        reached.Add(cookie.Assembly);

        unreachableAssemblies.Remove(cookie.Assembly);
        unreachableAssemblyFiles.Remove(cookie.AssemblyFile);
        holders.Add(cookie.AssemblyFile, new Holder(cookie));
      }

      var toVisit = new List<IAssembly>(all.Count);
      toVisit.AddRange(reached);

      while (toVisit.Count > 0)
      {
        var assembly = toVisit.Last();
        toVisit.RemoveAt(toVisit.Count - 1);

        var references = assembly.GetReferences().OfType<IModuleToAssemblyReference>();
        // Only valid references are followed. The referenced file is unmarked and recorded as held
        // by the referencing assembly each time the reference is seen.
        foreach (var reference in references.Where(reference => reference.IsValid()))
        {
          var assemblyFile = solutionReferences.GetAssemblyFileResolveResult(reference);
          if (assemblyFile != null)
          {
            unreachableAssemblyFiles.Remove(assemblyFile);
            holders.Add(assemblyFile, new Holder(assembly));
          }

          var assemblyRef = solutionReferences.GetResolveResult(reference);
          // An assembly is pushed only if this Remove succeeds, so each assembly is visited once
          // and cycles end. For example, with a cookie on A, where A references B and B references
          // A: A is unmarked as a root, B is unmarked and pushed, and A is not pushed again from
          // B.
          if (assemblyRef != null && unreachableAssemblies.Remove(assemblyRef))
            toVisit.Add(assemblyRef);
        }
      }
    }

    /// <summary>
    /// List.Remove drops the first equal cookie; it does nothing if the cookie is absent.
    /// </summary>
    public void ReleaseReference(AssemblyCookie assemblyCookie)
    {
      myCookies.Remove(assemblyCookie);
    }

    /// <summary>
    /// The file is registered and the timestamp bumped either way; fireEvent only controls whether
    /// an ADDED notification is queued.
    /// </summary>
    public void OnAssemblyFileAdded(IAssembly assembly, IAssemblyFile assemblyFile, bool fireEvent)
    {
      IncrementTimeStamp();
      myAssemblyFiles.Add(assemblyFile.Location, assemblyFile);

      if (fireEvent)
      {
        ExecuteActionSafe("AddAssemblyFile",
                          () =>
                          myBatchChangeManager.OnChange(new AssemblyFileChange(assemblyFile, ProjectModelChangeType.ADDED)));
      }
    }

    /// <summary>
    /// Runs synchronously, with dispatcher access asserted. Unlike the other paths, the change is
    /// sent straight to the batch manager rather than through ExecuteActionSafe.
    /// </summary>
    public void OnAssemblyFileRemoved(IAssembly assembly, IAssemblyFile assemblyFile)
    {
      myLocks.Dispatcher.AssertAccess();

      myAssemblyFiles.RemoveRight(assemblyFile);
      // Propagate runs while the file still points to its assembly; the back-reference is cleared
      // only afterwards.
      var projectModelChange = new AssemblyFileChange(assemblyFile, ProjectModelChangeType.REMOVED).Propagate();
      ((AssemblyFile) assemblyFile).Assembly = null;

      myBatchChangeManager.OnChange(projectModelChange);
    }

    /// <summary>
    /// Thread safe.
    /// </summary>
    public IList<IAssembly> GetAllAssemblies()
    {
      // Builds a new list on each call, under the read lock, in the dictionaries' enumeration
      // order.
      using (myLocks.UsingReadLock())
      {
        var result = new List<IAssembly>(myAssemblyCount);
        foreach (var anotherTimes in myAssemblies)
          foreach (var assemblyPair in anotherTimes.Value)
            foreach (var mvidPair in assemblyPair.Value)
              result.Add(mvidPair.Value);

        return result;
      }
    }

    /// <summary>
    /// Searches every extension bucket for the assembly's name, then compares with Equals across
    /// that name's MVIDs. It takes no lock.
    /// </summary>
    public bool ContainsAssembly(IAssembly assembly)
    {
      foreach (var anotherTimes in myAssemblies)
      {
        Dictionary<Guid, Assembly> res;
        if (anotherTimes.Value.TryGetValue(assembly.AssemblyName, out res))
        {
          foreach (var pair in res)
          {
            if (pair.Value.Equals(assembly))
              return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Returns a read-only view over the files currently registered in myAssemblyFiles.
    /// </summary>
    public ICollection<IAssemblyFile> GetAllAssemblyFiles()
    {
      return myAssemblyFiles.RightKeys.AsReadOnly();
    }

    public void IncrementTimeStamp()
    {
      // Interlocked keeps concurrent increments from being lost.
      Interlocked.Increment(ref myTimestamp);
    }

    /// <summary>
    /// Returns null when no file is registered at the path.
    /// </summary>
    [CanBeNull]
    public IAssemblyFile GetFileByLocation(FileSystemPath path)
    {
      IAssemblyFile res;
      myAssemblyFiles.TryGetRightByLeft(path, out res);
      return res;
    }

    private string InternExtension([NotNull] string extension)
    {
      return myExtensionsCache.Intern(extension);
    }

    /// <summary>
    /// Interns the path's extension, including its dot, so it can serve as a key in myAssemblies.
    /// </summary>
    private string GetInternedExtension([NotNull] FileSystemPath path)
    {
      return myExtensionsCache.Intern(path.ExtensionWithDot);
    }
  }
}
