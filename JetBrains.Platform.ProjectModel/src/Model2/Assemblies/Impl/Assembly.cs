/*
 * Represents one assembly identity in a solution's assembly collection. It groups the files that
 * carry that identity and holds the assembly-to-assembly references read from the first file's
 * metadata. The constructor registers the initial file and sets up a lifetime. When Dispose ends
 * that lifetime, the assembly is removed from the collection, marked disposed, its files are
 * disposed and its references are freed. Refresh reads metadata on the calling thread and returns
 * an action. Run later through the project-model update thread, that action swaps the cached
 * references under the write lock, raising each removal and addition as a change inside one batch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Model2.References;
using JetBrains.ProjectModel.Transaction;
using JetBrains.Util;
using JetBrains.Util.Extension;

namespace JetBrains.ProjectModel.Model2.Assemblies.Impl
{
  internal class Assembly : UserDataHolder, IAssembly
  {
    /// <summary>
    /// Values set through GetProperty and SetProperty live in this separate holder, not in the
    /// UserDataHolder base.
    /// </summary>
    private readonly UserDataHolder myUserDataHolder = new UserDataHolder();

    [NotNull] private readonly AssemblyNameInfo myAssemblyIdentity;
    [NotNull] private readonly ChangeManager myChangeManager;
    [NotNull] private readonly AssemblyCollection myAssemblyCollection;
    /// <summary>
    /// Files in the order they were added; only the first one is read by Refresh and supplies the
    /// cached location and Mvid.
    /// </summary>
    [NotNull] private readonly List<IAssemblyFile> myAssemblyFiles = new List<IAssemblyFile>();
    private readonly bool myHasStrongName;
    [CanBeNull] private readonly ISolution mySolution;
    [NotNull] private readonly string myCachedFullAssemblyName;
    private bool myIsRetargetable;
    /// <summary>
    /// Taken from the first file on the first Refresh that finds a file, together with
    /// myCachedLocation, and not changed after that; until then it stays Guid.Empty.
    /// </summary>
    private Guid myCachedMvid;

    /// <summary>
    /// Null until a Refresh runs while at least one file is present.
    /// </summary>
    [CanBeNull] private FileSystemPath myCachedLocation;

    [NotNull]
    private readonly IReferencesCollection<IAssemblyToAssemblyReference> myCachedReferences;

    [NotNull] private readonly Lifetime myLifetime;
    private bool myIsDisposed;

    [NotNull] private readonly IShellLocks myLocks;

    [NotNull] private readonly LifetimeDefinition myLifetimeDefinition;
    [NotNull] private readonly IProjectModelUpdateThread myProjectModelUpdateThread;

    [NotNull] private readonly EffectiveReferencedAssemblyNamesExtractor myAssemblyNamesExtractor;

    public PlatformID PlatformID { get; private set; }

    public Assembly([NotNull] ISolution solution, [NotNull] PlatformManager platformManager,
                    [NotNull] AssemblyNameInfo assemblyIdentity, PlatformID platformID, [NotNull] ChangeManager changeManager,
                    [NotNull] IAssemblyFile assemblyFile, [NotNull] AssemblyCollection assemblyCollection,
                    [NotNull] IShellLocks locks, IProjectModelUpdateThread projectModelUpdateThread,
                    [NotNull] EffectiveReferencedAssemblyNamesExtractor assemblyNamesExtractor)
    {
      // Rooted in the eternal lifetime, so only Dispose terminates it.
      myLifetimeDefinition = Lifetimes.Define(EternalLifetime.Instance, "Assembly");
      myLifetime = myLifetimeDefinition.Lifetime;

      myCachedReferences = new ReferencesCollection<IAssemblyToAssemblyReference>(myLifetime, locks);

      // An explicit platform id wins; otherwise it is derived from the initial file's location.
      PlatformID = platformID ?? platformManager.GetAssemblyPlatformId(assemblyFile.Location);
      myAssemblyIdentity = assemblyIdentity;
      myChangeManager = changeManager;
      myAssemblyCollection = assemblyCollection;
      myLocks = locks;
      myProjectModelUpdateThread = projectModelUpdateThread;
      myAssemblyNamesExtractor = assemblyNamesExtractor;
      mySolution = solution;

      var publicKey = AssemblyName.GetPublicKey();
      var publicKeyToken = AssemblyName.GetPublicKeyToken();

      // The assembly counts as strong-named if either the public key or the token is non-empty;
      // null and zero-length arrays both count as absent.
      myHasStrongName = (publicKey != null
                         && publicKey.Length > 0) || (publicKeyToken != null
                                                      && publicKeyToken.Length > 0);

      myCachedFullAssemblyName = myAssemblyIdentity.FullName;

      // Passes false so the collection is told not to fire an event for the initial file; unlike
      // AddAssemblyFile, no Refresh is started here.
      AddAssemblyFileInternal(assemblyFile, false);

      // These actions run when the lifetime is terminated by Dispose; each step that touches
      // shared state takes the write lock.
      myLifetime.AddAction(() =>
                             {
                               using (myLocks.UsingWriteLock())
                                 myAssemblyCollection.RemoveAssembly(this);
                             });
      myLifetime.AddAction(() => { myIsDisposed = true; });
      myLifetime.AddAction(() =>
                             {
                               using (myLocks.UsingWriteLock())
                               {
                                 myAssemblyFiles.ForEach(file => Logger.Catch(file.Dispose));
                               }
                             });
      myLifetime.AddAction(() =>
                             {
                               using (myLocks.UsingWriteLock())
                               {
                                 FreeReferences();
                               }
                             });
      LifetimeEx.AssertEverTerminated(myLifetime, "Assembly:" + myCachedFullAssemblyName);
    }

    public void Accept(ProjectVisitor projectVisitor)
    {
      projectVisitor.VisitProjectModelElement(this);
    }

    public ISolution GetSolution()
    {
      return mySolution;
    }

    public object GetProperty(Key propertyName)
    {
      AssertDisposed();
      // The key is cast to Key<object>, so a key of another generic type throws
      // InvalidCastException.
      return myUserDataHolder.GetData((Key<object>) propertyName);
    }

    public void SetProperty(Key propertyName, object propertyValue)
    {
      AssertDisposed();
      myUserDataHolder.PutData((Key<object>) propertyName, propertyValue);
    }

    public ICollection<IAssemblyFile> GetFiles()
    {
      AssertDisposed();
      // A read-only wrapper over the live list, so later additions and removals show through it.
      return myAssemblyFiles.AsReadOnly();
    }

    public IAssemblyFile FindFileByLocation(FileSystemPath location)
    {
      AssertDisposed();

      // Matches with == on FileSystemPath and returns the first match, or null if there is none.
      return myAssemblyFiles.FirstOrDefault(assemblyFile => assemblyFile.Location == location);
    }

    public void Dump(TextWriter to)
    {
      AssertDisposed();

      var text = myAssemblyIdentity.FullName;
      if (text.StartsWith("JetBrains."))
      {
        int pos = text.IndexOf(',');
        if (pos >= 0)
        {
          text = text.Substring(0, pos);
        }
      }
      to.WriteLine("Assembly: '{0}', PlatformId: '{1}', Files Count:{2}", text, PlatformID, myAssemblyFiles.Count);

      foreach (IAssemblyToAssemblyReference reference in GetReferences())
      {
        IModuleReferenceResolveManager moduleReferenceResolveManager =
          mySolution.GetComponent<IModuleReferenceResolveManager>();
        // A reference is marked unresolved when the resolve manager returns null for its target
        // with this assembly as context.
        bool isUnresolved = moduleReferenceResolveManager.Resolve(reference.ReferenceTarget, this) == null;
        // Arguments are swapped in the format, so the marker follows the target, as in
        // "Target[Unresolved]".
        to.WriteLine("  Reference target: {1}{0}",
                     isUnresolved ? "[Unresolved]" : string.Empty, reference.ReferenceTarget);
      }
    }

    public ICollection<IAssemblyToAssemblyReference> GetReferences()
    {
      AssertDisposed();
      // Returns a new list, so callers can iterate it while the cached references are being
      // swapped.
      return myCachedReferences.ToList();
    }

    ICollection<IModuleToModuleReference> IModule.GetReferences()
    {
      AssertDisposed();
      // Only references that also implement IModuleToModuleReference are included.
      return myCachedReferences.OfType<IModuleToModuleReference>().ToList();
    }

    [AssertionMethod]
    private void AssertDisposed()
    {
    }

    internal void AddAssemblyFile(IAssemblyFile assemblyFile)
    {
      AddAssemblyFileInternal(assemblyFile, true);
      // Refresh runs only when the list goes from empty to one file; the returned action is
      // invoked at once, and that action schedules the reference swap.
      if (AssemblyFiles.Count == 1) // first file has been added
        Refresh().Invoke();
    }

    private void AddAssemblyFileInternal(IAssemblyFile assemblyFile, bool fireEvent)
    {
      AssertDisposed();

      // Duplicates are found with Contains; one is logged as a failure and the list is left
      // unchanged.
      if (myAssemblyFiles.Contains(assemblyFile))
      {
        Logger.Fail("Diplicate assembly file '{0}' in the assembly '{1}'", assemblyFile.Location, assemblyFile.Name);
        return;
      }

      myAssemblyFiles.Add(assemblyFile);
      ((AssemblyFile) assemblyFile).Assembly = this;
      myAssemblyCollection.OnAssemblyFileAdded(this, assemblyFile, fireEvent);
    }

    internal void RemoveAssemblyFile(IAssemblyFile assemblyFile)
    {
      RemoveAssemblyFileInternal(assemblyFile);
    }

    private void RemoveAssemblyFileInternal(IAssemblyFile assemblyFile)
    {
      // Looks the file up with ==; if it is absent, the failure is logged and nothing changes.
      var assemblyFileReference = myAssemblyFiles.SingleOrDefault(reference => reference == assemblyFile);
      if (assemblyFileReference == null)
      {
        Logger.Fail("The assembly file '{0}' was not found in the assembly '{1}'", assemblyFile.Location,
                    assemblyFile.Name);
        return;
      }

      myAssemblyFiles.Remove(assemblyFileReference);
      // The file's Assembly back-pointer is not cleared here; only the list and the collection are
      // updated.
      myAssemblyCollection.OnAssemblyFileRemoved(this, assemblyFile);
    }

    private void FreeReferences()
    {
      // The batch cookie groups all removal changes raised in the loop.
      using (new ProjectModelBatchChangeCookie(mySolution, SimpleTaskExecutor.Instance))
      {
        // Takes the first element each time instead of using foreach, because each pass removes
        // from the collection being walked.
        while (myCachedReferences.Count > 0)
        {
          var reference = myCachedReferences.First();
          myCachedReferences.RemoveReference(reference);

          RaiseReferenceRemoved(reference);

          // Disposal comes last, after the removal has been raised as a change.
          reference.Dispose();
        }
      }
    }

    private void AddReferences(IEnumerable<IAssemblyToAssemblyReference> references)
    {
      using (new ProjectModelBatchChangeCookie(mySolution, SimpleTaskExecutor.Instance))
      {
        foreach (var reference in references)
        {
          myCachedReferences.AddReference(reference);
          RaiseReferenceAdded(reference);
        }
      }
    }

    private void RaiseReferenceRemoved(IAssemblyToAssemblyReference reference)
    {
      // Changes are raised only while the solution is valid; otherwise the reference is dropped
      // without notification.
      if (mySolution.IsValid())
      {
        var assemblyReferenceChange = new AssemblyReferenceChange(reference, ProjectModelChangeType.REMOVED);
        ProjectModelChangeUtil.OnChange(mySolution.BatchChangeManager, assemblyReferenceChange);
      }
    }

    private void RaiseReferenceAdded(IAssemblyToAssemblyReference reference)
    {
      if (mySolution.IsValid())
      {
        var assemblyReferenceChange = new AssemblyReferenceChange(reference, ProjectModelChangeType.ADDED);
        ProjectModelChangeUtil.OnChange(mySolution.BatchChangeManager, assemblyReferenceChange);
      }
    }

    [NotNull]
    internal Action Refresh()
    {
      myLocks.Dispatcher.CheckAccess();
      AssertDisposed();

      // Only the first file is used, even when the assembly has several.
      var assemblyFileReference = myAssemblyFiles.FirstOrDefault();
      if (assemblyFileReference != null)
      {
        // Location and Mvid are cached once and never updated by later refreshes.
        if (myCachedLocation == null)
        {
          myCachedMvid = assemblyFileReference.Mvid;
          myCachedLocation = assemblyFileReference.Location;
        }

        var newReferences = new List<IAssemblyToAssemblyReference>();

        using (var metadataLoader = new MetadataLoader())
        {
          var metadataAssembly =
            metadataLoader.TryLoadFrom(assemblyFileReference.Location, JetFunc<AssemblyNameInfo>.False);
          // If metadata cannot be loaded, newReferences stays empty, so the returned action
          // removes every reference and adds none, and myIsRetargetable keeps its previous value.
          if (metadataAssembly != null)
          {
            newReferences.AddRange(
              myAssemblyNamesExtractor.GetReferencedAssemblies(metadataAssembly).Select(
                assemblyNameInfo => new AssemblyToAssemblyReference(this, new AssemblyReferenceTarget(assemblyNameInfo))));

            if (metadataAssembly.AssemblyName != null)
              myIsRetargetable = (metadataAssembly.AssemblyName.Flags & AssemblyNameInfoFlags.Retargetable) != 0;
          }
        }
        // The metadata read above happens now, on the caller; only the swap is deferred, and it
        // captures newReferences.
        return () => ExecuteActionSafe("Refresh assembly references",
                                       () =>
                                         {
                                           using (myLocks.UsingWriteLock())
                                           {
                                             FreeReferences();
                                             AddReferences(newReferences);
                                           }
                                         });
      }

      // With no files the references stay as they are.
      return EmptyAction.Instance;
    }

    private void ExecuteActionSafe(string name, [NotNull] Action action)
    {
      // The action is wrapped to run through the change manager's ExecuteAfterChange and is handed
      // to the update thread along with this assembly's lifetime.
      Action readAction = () => myChangeManager.ExecuteAfterChange(action);
      myProjectModelUpdateThread.ExecuteOrQueueOrMergeUI(myLifetime, name, readAction);
    }

    public string Name
    {
      get { return AssemblyName.Name; }
    }

    public bool IsValid()
    {
      // Becomes false after Dispose, through the lifetime action that sets myIsDisposed, or once
      // the collection no longer contains this assembly.
      return !myIsDisposed && myAssemblyCollection.ContainsAssembly(this);
    }

    public void AssertIsValid()
    {
    }

    public bool HasStrongName
    {
      get { return myHasStrongName; }
    }

    public string Presentation
    {
      get { return AssemblyName.FullName; }
    }

    [NotNull]
    public AssemblyNameInfo AssemblyName
    {
      get { return myAssemblyIdentity; }
    }

    public Guid Mvid
    {
      get { return myCachedMvid; }
    }

    [NotNull]
    public FileSystemPath Location
    {
      get { return myCachedLocation; }
    }

    [NotNull]
    public string FullAssemblyName
    {
      get { return myCachedFullAssemblyName; }
    }

    public bool IsRetargetable
    {
      get { return myIsRetargetable; }
    }

    public bool IsMscorlib
    {
      get { return AssemblyName.IsMscorlib(); }
    }

    public bool IsMissing
    {
      // All returns true for an empty list, so an assembly without files counts as missing.
      get { return myAssemblyFiles.All(assemblyFileReference => assemblyFileReference.IsMissing); }
    }

    [NotNull]
    public List<IAssemblyFile> AssemblyFiles
    {
      // Returns the live mutable list, unlike the read-only wrapper from GetFiles.
      get { return myAssemblyFiles; }
    }

    public void Dispose()
    {
      // Must be called with dispatcher access; terminating the lifetime runs the actions
      // registered in the constructor.
      myLocks.Dispatcher.AssertAccess();

      myLifetimeDefinition.Terminate();
    }

    public override string ToString()
    {
      return string.Format("Assembly:{0}", Name);
    }
  }
}
