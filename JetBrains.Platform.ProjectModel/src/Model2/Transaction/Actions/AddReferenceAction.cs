/*
 * Two transaction steps that add a reference to a project. The first targets an existing module:
 * it builds a project-to-project reference when the module is a project and an assembly reference
 * when it is an assembly. The second builds an assembly reference from a file path. In both,
 * Prepare creates the reference, hands assembly references to the resolve manager, and adds the
 * reference to the project; Rollback removes that same reference, and Commit is left to
 * subclasses.
 */
using System;
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Model2.References;
using JetBrains.Util;
using System.Linq;

namespace JetBrains.ProjectModel.Model2.Transaction.Actions
{
  public abstract class AddReferenceAction : TransactionActionBase, ITransactionAction
  {
    private readonly IProject myProject;
    private readonly IModule myModuleToReference;
    private readonly IModuleReferenceResolveManager myModuleReferenceResolveManager;
    /// <summary>
    /// Filled by Prepare and read by Rollback, so Rollback depends on Prepare having run first.
    /// </summary>
    private IProjectToModuleReference myAddedReference;

    protected AddReferenceAction(IProject project, IModule moduleToReference, IShellLocks locks, IModuleReferenceResolveManager moduleReferenceResolveManager)
      : base(locks)
    {
      myProject = project;
      myModuleToReference = moduleToReference;
      myModuleReferenceResolveManager = moduleReferenceResolveManager;
    }

    protected IProject Project
    {
      get { return myProject; }
    }

    protected IModule ModuleToReference
    {
      get { return myModuleToReference; }
    }

    protected IProjectToModuleReference AddedReference
    {
      get { return myAddedReference; }
    }

    #region ITransactionAction members

    public IEnumerable<IProjectFile> AffectedProjectFiles
    {
      get { yield return GetAffectedProject(myProject); }
    }

    public abstract void Commit();

    public void Rollback()
    {
      ((ProjectImpl)myProject).DoRemoveReference(myAddedReference);
    }

    #endregion
    
    #region Public methods
    
    public IProjectToModuleReference Prepare()
    {
      var projectToReference = myModuleToReference as IProject;
      if (projectToReference != null)
      {
        var projectGuid = projectToReference.Guid;
        // A project whose GUID is Guid.Empty gets a reference that holds the project object
        // directly. Otherwise the reference stores the GUID and the project name.
        myAddedReference = projectGuid == Guid.Empty
                           ? new SimpleProjectToProjectReference(myProject, projectToReference) : (IProjectToProjectReference) new GuidProjectReference(myProject, projectGuid, projectToReference.Name);
      }

      var assemblyToReference = myModuleToReference as IAssembly;
      if (assemblyToReference != null)
      {
        // An assembly with at least one file is referenced by the location of its first file; one
        // with no files falls back to its assembly name.
        if (assemblyToReference.GetFiles().Count > 0)
          myAddedReference = ProjectToAssemblyReference.CreateFromLocation(myProject, assemblyToReference.GetFiles().First().Location);
        else
          myAddedReference = ProjectToAssemblyReference.CreateFromName(myProject, assemblyToReference.AssemblyName);

        // The resolve call happens before DoAddReference below, so the reference passes through
        // the resolve manager before the project holds it.
        var assemblyReference = (IModuleToAssemblyReference)myAddedReference;
        myModuleReferenceResolveManager.ResolveAssemblyReferences(new[] { assemblyReference });
      }

      ((ProjectImpl)myProject).DoAddReference(myAddedReference);
      return myAddedReference;
    }

    #endregion
  }


  public abstract class AddReferenceAction2 : TransactionActionBase, ITransactionAction
  {
    private readonly IProject myProject;
    private readonly FileSystemPath myFullPathToReferencedAssembly;
    private readonly IModuleReferenceResolveManager myModuleReferenceResolveManager;
    /// <summary>
    /// Typed as an assembly reference because this variant only ever builds references from a file
    /// location.
    /// </summary>
    private IProjectToAssemblyReference myAddedReference;

    protected AddReferenceAction2(IProject project, FileSystemPath fullPathToReferencedAssembly, IShellLocks locks,
      IModuleReferenceResolveManager moduleReferenceResolveManager)
      : base(locks)
    {
      myProject = project;
      myFullPathToReferencedAssembly = fullPathToReferencedAssembly;
      myModuleReferenceResolveManager = moduleReferenceResolveManager;
    }

    protected IProject Project
    {
      get { return myProject; }
    }

    public FileSystemPath FullPathToReferencedAssembly
    {
      get { return myFullPathToReferencedAssembly; }
    }

    protected IProjectToModuleReference AddedReference
    {
      get { return myAddedReference; }
    }

    #region ITransactionAction members

    public IEnumerable<IProjectFile> AffectedProjectFiles
    {
      get { yield return GetAffectedProject(myProject); }
    }

    public abstract void Commit();

    public void Rollback()
    {
      ((ProjectImpl)myProject).DoRemoveReference(myAddedReference);
    }

    #endregion

    #region Public methods

    public IProjectToAssemblyReference Prepare()
    {
      // Unlike AddReferenceAction, no module lookup is done: the given full path is always used as
      // the reference location.
      myAddedReference = ProjectToAssemblyReference.CreateFromLocation(myProject, myFullPathToReferencedAssembly);

      var assemblyReference = (IModuleToAssemblyReference) myAddedReference;
      myModuleReferenceResolveManager.ResolveAssemblyReferences(new[] {assemblyReference});

      ((ProjectImpl)myProject).DoAddReference(myAddedReference);
      return myAddedReference;
    }

    #endregion
  }
}
