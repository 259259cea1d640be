/*
 * Caches the results of resolving module references. Assembly-to-assembly references map to
 * assembly files, project-to-assembly references hold assembly cookies, and project-to-project
 * references map to projects, with failed resolutions kept in unresolved sets. Callers push
 * results through SetResolveResult and InvalidateResolveResult. The Fire* notifications keep the
 * maps in step as projects, assemblies and references come and go. GetResolveResult dispatches by
 * reference kind, and SDK references are passed to the SDK manager rather than cached. Unresolved
 * project references are retried whenever a project is added, and on lifetime termination the
 * cookies are disposed and every collection is cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Model2.References;
using JetBrains.ProjectModel.References;
using JetBrains.ProjectModel.src.model2.Assemblies.Impl;
using JetBrains.Util;
using JetBrains.Util.DataStructures;

namespace JetBrains.ProjectModel.Model2.Assemblies.Impl
{
  [SolutionInstanceComponent]
  public class ModuleReferencesResolveStore : IModuleReferencesResolveStore
  {
    /// <summary>
    /// Resolved assembly-to-assembly references. The values are plain assembly files from the
    /// factory, not cookies, so removing an entry needs no disposal.
    /// </summary>
    [NotNull] readonly IDictionary<IAssemblyToAssemblyReference, IAssemblyFile> myAssemblyToAssemblyReferences =
      new ChunkHashMap<IAssemblyToAssemblyReference, IAssemblyFile>();

    /// <summary>
    /// References marked unresolved by InvalidateResolveResult and cleared again by
    /// SetResolveResult or RemoveReference.
    /// </summary>
    private readonly ICollection<IModuleToAssemblyReference> myUnresolvedToAssemblyReferences =
      new ChunkHashSet<IModuleToAssemblyReference>();

    /// <summary>
    /// The store owns each cookie here: it is disposed when its entry is overwritten or removed, or
    /// when the lifetime ends.
    /// </summary>
    [NotNull] readonly IDictionary<IProjectToAssemblyReference, IAssemblyCookie> myProjectToAssemblyReferences = new ChunkHashMap<IProjectToAssemblyReference, IAssemblyCookie>();
    [NotNull] readonly IDictionary<IProjectToProjectReference, IProject> myProjectToProjectReferences = new ChunkHashMap<IProjectToProjectReference, IProject>();
    /// <summary>
    /// Project references whose last resolution returned null; UpdateUnresolved retries them
    /// whenever a project is added.
    /// </summary>
    [NotNull] readonly ICollection<IProjectToProjectReference> myUnresolvedProjectToProjectReferences = new ChunkHashSet<IProjectToProjectReference>();
    [NotNull] private readonly IShellLocks myLocks;
    [NotNull] private readonly JetBrains.ProjectModel.src.model2.Assemblies.Impl.AssemblyFactory myAssemblyFactory;
    [NotNull] private readonly SdkReferencesManager mySDKReferencesManager;

    public ModuleReferencesResolveStore(Lifetime lifetime, IShellLocks locks, JetBrains.ProjectModel.src.model2.Assemblies.Impl.AssemblyFactory assemblyFactory, SdkReferencesManager sdkReferencesManager)
    {
      myLocks = locks;
      myAssemblyFactory = assemblyFactory;
      mySDKReferencesManager = sdkReferencesManager;
      lifetime.AddAction(
        () =>
        {
          // Only the cookie disposal runs under the write lock; the Clear calls that follow run
          // outside it.
          using (myLocks.UsingWriteLock())
            myProjectToAssemblyReferences.Values.ForEach(cookie => cookie.Dispose());
          myAssemblyToAssemblyReferences.Clear();
          myProjectToAssemblyReferences.Clear();
          myProjectToProjectReferences.Clear();
          myUnresolvedProjectToProjectReferences.Clear();
          myUnresolvedToAssemblyReferences.Clear();
        });
    }

    /// <summary>
    /// Any reference that is not an IAssemblyToAssemblyReference is cast straight to
    /// IProjectToAssemblyReference, so other kinds throw InvalidCastException. The reference is
    /// added to the unresolved set before its cached result is dropped.
    /// </summary>
    public void InvalidateResolveResult([NotNull] IModuleToAssemblyReference reference)
    {
      myUnresolvedToAssemblyReferences.Add(reference);
      var assemblyReferenceToAssemblyReference = reference as IAssemblyToAssemblyReference;
      if (assemblyReferenceToAssemblyReference != null)
      {
        myAssemblyToAssemblyReferences.Remove(assemblyReferenceToAssemblyReference);
        return;
      }
      var assemblyReferenceToProjectReference = (IProjectToAssemblyReference)reference;
      IAssemblyCookie cookie;
      // TryGetValue leaves cookie null when there is no entry, so only an existing cookie gets
      // disposed before removal.
      myProjectToAssemblyReferences.TryGetValue(assemblyReferenceToProjectReference, out cookie);
      if (cookie != null)
        cookie.Dispose();
      myProjectToAssemblyReferences.Remove(assemblyReferenceToProjectReference);
    }

    /// <summary>
    /// For an assembly-to-assembly reference, the factory's file for PathToAssemblyFile is cached.
    /// For a project reference, the old cookie is released and a new one from AddRef takes its
    /// place. Either way the resolved assembly file is returned and the reference leaves the
    /// unresolved set.
    /// </summary>
    public IAssemblyFile SetResolveResult(IModuleToAssemblyReference reference, [NotNull] AssemblyReferenceResolveResult resolveResult)
    {
      if (resolveResult == null)
        throw new ArgumentNullException("resolveResult");

      myUnresolvedToAssemblyReferences.Remove(reference);
      var assemblyReferenceToAssemblyReference = reference as IAssemblyToAssemblyReference;
      if (assemblyReferenceToAssemblyReference != null)
      {
        var assemblyFile = myAssemblyFactory.GetOrCreateAssemblyFileInternal(resolveResult.PathToAssemblyFile, null);
        myAssemblyToAssemblyReferences[assemblyReferenceToAssemblyReference] = assemblyFile;
        return assemblyFile;
      }
      var assemblyReferenceToProjectReference = (IProjectToAssemblyReference) reference;
      IAssemblyCookie cookie;
      myProjectToAssemblyReferences.TryGetValue(assemblyReferenceToProjectReference, out cookie);
      // The previous cookie is disposed before AddRef, even when the new result points at the same
      // file.
      if (cookie != null)
        cookie.Dispose();
      var addRef = myAssemblyFactory.AddRef(resolveResult, "ReferencesResolveStore", null);
      myProjectToAssemblyReferences[assemblyReferenceToProjectReference] = addRef;
      return addRef.AssemblyFile;
    }

    public void FireAssemblyUpdated(IAssembly assembly)
    {
      // Drops every cached assembly-to-assembly result owned by the updated assembly, so those
      // references have no result until they are set again.
      RemoveResolveForModule(assembly);
    }

    /// <summary>
    /// A project loses its project-to-assembly entries, with each cookie disposed; an assembly
    /// loses its assembly-to-assembly entries. Matching pairs are copied with ToList first because
    /// a dictionary cannot be modified while it is being enumerated.
    /// </summary>
    private void RemoveResolveForModule([NotNull] IModule module)
    {
      using (myLocks.UsingWriteLock())
      {
        {
          var project = module as IProject;
          if (project != null)
          {
            var projectEntries = myProjectToAssemblyReferences.Where(pair => pair.Key.OwnerModule == project).ToList();
            foreach (var pair in projectEntries)
            {
              myProjectToAssemblyReferences.Remove(pair.Key);
              pair.Value.Dispose();
            }
          }
        }

        {
          var assembly = module as IAssembly;
          if (assembly != null)
          {
            var assemblyEntries = myAssemblyToAssemblyReferences.Where(pair => pair.Key.OwnerModule == assembly).ToList();
            foreach (var pair in assemblyEntries)
              myAssemblyToAssemblyReferences.Remove(pair.Key);
          }
        }
      }
    }


    /// <summary>
    /// Reads only the cache and never triggers resolution; it returns null when nothing is stored.
    /// </summary>
    [CanBeNull]
    public IAssemblyFile GetAssemblyFileResolveResult([NotNull] IModuleToAssemblyReference reference)
    {
      var assemblyReferenceToAssemblyReference = reference as IAssemblyToAssemblyReference;
      if (assemblyReferenceToAssemblyReference != null)
      {
        IAssemblyFile assemblyFile;
        myAssemblyToAssemblyReferences.TryGetValue(assemblyReferenceToAssemblyReference, out assemblyFile);
        return assemblyFile;
      }
      IAssemblyCookie cookie;
      myProjectToAssemblyReferences.TryGetValue((IProjectToAssemblyReference)reference, out cookie);
      if (cookie == null)
        return null;
      return cookie.AssemblyFile;
    }

    public IModule GetResolveResult(IModuleToModuleReference reference)
    {
      // Assembly references are tested first, then project references, then SDK references; any
      // other kind throws NotSupportedException.
      var assemblyReference = reference as IModuleToAssemblyReference;
      if (assemblyReference != null)
      {
        return GetResolveResult(assemblyReference);
      }

      var projectReference = reference as IProjectToProjectReference;
      if (projectReference != null)
      {
        return GetResolveResult(projectReference);
      }
      var sdkReference = reference as IProjectToSdkReference;
      if (sdkReference != null)
      {
        return GetResolveResult(sdkReference);
      }

      throw new NotSupportedException(string.Format("Not supported reference type '{0}'", reference.GetType()));
    }
       

    public IAssembly GetResolveResult(IModuleToAssemblyReference reference)
    {
      // Returns null when the reference has no cached file or cookie.
      var assemblyReferenceToAssemblyReference = reference as IAssemblyToAssemblyReference;
      if (assemblyReferenceToAssemblyReference != null)
      {
        IAssemblyFile assemblyFile;
        myAssemblyToAssemblyReferences.TryGetValue(assemblyReferenceToAssemblyReference, out assemblyFile);
        if (assemblyFile == null) return null;
        return assemblyFile.Assembly;
      }
      IAssemblyCookie cookie;
      myProjectToAssemblyReferences.TryGetValue((IProjectToAssemblyReference)reference, out cookie);
      if (cookie == null)
        return null;
      return cookie.Assembly;
    }

    public IProject GetResolveResult(IProjectToProjectReference reference)
    {
      IProject project;
      myProjectToProjectReferences.TryGetValue(reference, out project);
      return project;
    }

    public IProject GetResolveResult(IProjectToSdkReference reference)
    {
      // SDK references are not stored; they are resolved again on every call.
      return mySDKReferencesManager.ResolveSdkReference(reference);
    }

    /// <summary>
    /// Yields lazily, with project-to-assembly matches first and then assembly-to-assembly matches.
    /// A null value yields a null assembly rather than throwing.
    /// </summary>
    public IEnumerable<IModuleToAssemblyReference> GetReferencesToAssembly(IAssembly assembly)
    {
      foreach (var pair in myProjectToAssemblyReferences)
      {
        var assemblyFromReference = pair.Value?.Assembly;
        if (assemblyFromReference == assembly)
          yield return pair.Key;
      }
      foreach (var pair in myAssemblyToAssemblyReferences)
      {
        var assemblyFromReference = pair.Value?.Assembly;
        if (assemblyFromReference == assembly)
          yield return pair.Key;
      }
    }

    /// <summary>
    /// Scans only project-to-assembly references. A reference matches if its hint location equals
    /// hintPath, or, when info is given, if its assembly name matches; the else-if keeps each
    /// reference from being yielded twice.
    /// </summary>
    public IEnumerable<IModuleToAssemblyReference> GetReferencesToAssemblyByAssemblyNameOrHintPath(
      FileSystemPath hintPath, [CanBeNull] AssemblyNameInfo info)
    {
      foreach (var pair in myProjectToAssemblyReferences)
      {
        var reference = pair.Key;
        var referenceTarget = reference.ReferenceTarget;
        if (referenceTarget.HintLocation == hintPath)
          yield return reference;
        else if (info != null && info.ReferenceMatchesDefinition(referenceTarget.AssemblyName))
          yield return reference;
      }
    }


    //project2project
    public void FireProjectReferenceAdded(IProjectToProjectReference projectToProjectReference)
    {
      // Resolves at once; AddResolve files a null result under unresolved.
      using (myLocks.UsingReadLock())
        AddResolve(projectToProjectReference, TryResolve(projectToProjectReference));
    }

    /// <summary>
    /// Simple references follow their target pointer, and GUID references look up the project by
    /// GUID. If the found project's name differs (ignoring case) from the recorded name, a
    /// top-level regular project bearing the recorded name replaces it and the change is logged.
    /// For example, a GUID that finds "Core.Old" while the reference names "Core" switches to a
    /// top-level project named "core"; if there is no such project, "Core.Old" is kept.
    /// </summary>
    [CanBeNull]
    private IProject TryResolve(IProjectToProjectReference projectToProjectReference)
    {
      using (myLocks.UsingReadLock())
      {
        {
          //simple2project
          var simple = projectToProjectReference as SimpleProjectToProjectReference;
          if (simple != null)
          {
            var solution = simple.GetSolution();
            // The as-cast turns a non-project element into null, so the reference is then recorded
            // as unresolved.
            return simple.TargetProjectPointer.GetValidProjectElement(solution) as IProject;
          }
        }

        //guid2project
        var guidProjectReference = projectToProjectReference as GuidProjectReference;
        if (guidProjectReference != null)
        {
          var projectGuid = guidProjectReference.ReferencedProjectGuid;
          var projectName = guidProjectReference.ReferencedProjectName;
          var solution = guidProjectReference.GetSolution();
          var project = solution.GetProjectByGuid(projectGuid);
          if (project != null && !string.IsNullOrEmpty(projectName) && string.Compare(project.Name, projectName, StringComparison.OrdinalIgnoreCase) != 0)
          {
            foreach (var topLevelProject in solution.GetTopLevelProjects())
            {
              if (string.Compare(topLevelProject.Name, projectName, StringComparison.OrdinalIgnoreCase) == 0 && topLevelProject.ProjectKind == ProjectKind.REGULAR_PROJECT)
              {
                Logger.LogMessage("[GuidProjectReference] Corrupted reference: containingProject={0} referencedProject={1} referenceName={2}", guidProjectReference.OwnerModule.Name, project.Name, projectName);
                Logger.LogMessage(LoggingLevel.NORMAL, "[GuidProjectReference] Found new target={0}", topLevelProject.Name);
                project = topLevelProject;
                break;
              }
            }
          }
          return project;
        }

      }
      // Only reached for reference types that are neither simple nor GUID based.
      throw new NotSupportedException(string.Format("Not supported reference type '{0}'", projectToProjectReference.GetType()));
    }

    public void FireProjectReferenceRemoved(IProjectToProjectReference projectToProjectReference)
    {
      // Forgets the reference in both the resolved map and the unresolved set.
      using (myLocks.UsingReadLock())
        RemoveResolve(projectToProjectReference);
    }

    private void RemoveResolve([NotNull] IProjectToProjectReference projectToProjectReference)
    {
      using (myLocks.UsingWriteLock())
      {
        myProjectToProjectReferences.Remove(projectToProjectReference);
        myUnresolvedProjectToProjectReferences.Remove(projectToProjectReference);
      }
    }

    private void AddResolve(IProjectToProjectReference projectToProjectReference, [CanBeNull] IProject resolveResult)
    {
      using (myLocks.UsingWriteLock())
      {
        // A null result is kept for later retries rather than stored as a mapping.
        if (resolveResult == null)
        {
          myUnresolvedProjectToProjectReferences.Add(projectToProjectReference);
        }
        else
        {
          myProjectToProjectReferences[projectToProjectReference] = resolveResult;
        }
      }
    }

    private void UpdateUnresolved()
    {
      using (myLocks.UsingWriteLock())
      {
        // Every unresolved reference is retried, and the successes are materialized with ToList
        // before the set is changed, since it cannot be modified during enumeration. Failures stay
        // in the unresolved set.
        var toBeResolved =
          myUnresolvedProjectToProjectReferences
            .Select(projectUnresolvedReference => new {projectUnresolvedReference, resolveResult = TryResolve(projectUnresolvedReference)})
            .Where(a => a.resolveResult != null)
            .Select(a => Pair.Of(a.projectUnresolvedReference, a.resolveResult)).ToList();

        foreach (var resolveSuccess in toBeResolved)
        {
          myUnresolvedProjectToProjectReferences.Remove(resolveSuccess.First);
          myProjectToProjectReferences[resolveSuccess.First] = resolveSuccess.Second;
        }
      }
    }

    private void UpdateResolved(IProject project)
    {
      using (myLocks.UsingWriteLock())
      {
        // Every reference that currently resolves to the project moves back to the unresolved set,
        // so a later FireProjectAdded can bind it again.
        var toBeUnresolved = myProjectToProjectReferences.Where(pair => pair.Value == project).Select(pair => pair.Key).ToList();
        foreach (var projectToProjectReference in toBeUnresolved)
        {
          myUnresolvedProjectToProjectReferences.Add(projectToProjectReference);
          myProjectToProjectReferences.Remove(projectToProjectReference);
        }
      }
    }

    public void FireProjectAdded(IProject project)
    {
      // The added project itself is not used; all unresolved project references are retried.
      using (myLocks.UsingReadLock())
        UpdateUnresolved();
    }

    public void FireProjectRemoved(IProject project)
    {
      // First demotes references that point at the removed project, then releases the cookies held
      // by the project's own assembly references.
      using (myLocks.UsingReadLock())
      {
        UpdateResolved(project);
        RemoveResolveForModule(project);
      }
    }


    public void FireAssemblyRemoved(IAssembly assembly)
    {
      using (myLocks.UsingReadLock())
        RemoveResolveForModule(assembly);
    }

    public void FireAssemblyReferenceRemoved(IAssemblyToAssemblyReference assemblyToAssemblyReference)
    {   
      RemoveReference(assemblyToAssemblyReference);
    }

    /// <summary>
    /// Unlike InvalidateResolveResult, this uses as-casts, so other reference kinds are ignored
    /// instead of throwing. It also drops the reference from the unresolved set, leaving no trace
    /// of it. No lock is taken here.
    /// </summary>
    public void RemoveReference(IModuleToAssemblyReference assemblyToAssemblyReference)
    {  
      var assemblyReferenceToAssemblyReference = assemblyToAssemblyReference as IAssemblyToAssemblyReference;
      if (assemblyReferenceToAssemblyReference != null)
      {
        myAssemblyToAssemblyReferences.Remove(assemblyReferenceToAssemblyReference);
      }
      var assemblyReferenceToProjectReference = assemblyToAssemblyReference as IProjectToAssemblyReference;
      if (assemblyReferenceToProjectReference != null)
      {
        IAssemblyCookie cookie;
        myProjectToAssemblyReferences.TryGetValue(assemblyReferenceToProjectReference, out cookie);
        if (cookie != null)
          cookie.Dispose();
        myProjectToAssemblyReferences.Remove(assemblyReferenceToProjectReference);
      }
      myUnresolvedToAssemblyReferences.Remove(assemblyToAssemblyReference);
    }

    public ICollection<IModuleToAssemblyReference> UnresolvedToAssemblyReferences
    {
      // Returns the internal set itself, not a copy, so callers see later changes and can modify
      // it.
      get { return myUnresolvedToAssemblyReferences; }
    }
  }
}
