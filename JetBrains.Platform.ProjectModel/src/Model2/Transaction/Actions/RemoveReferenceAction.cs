/*
 * Base for a transaction step that removes one project reference. Prepare records the owning
 * project and removes the reference from it. Rollback adds the same reference back and, for an
 * assembly reference, asks the resolve manager to resolve it again. Subclasses supply Commit, and
 * Prepare must run first because Rollback and AffectedProjectFiles use the recorded project.
 */
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Model2.Transaction.Actions
{
  public abstract class RemoveReferenceAction : TransactionActionBase, ITransactionAction
  {
    readonly IProjectToModuleReference myReferenceToRemove;
    IProject myProject;
    readonly IModuleReferenceResolveManager myModuleReferenceResolveManager;

    protected RemoveReferenceAction(IProjectToModuleReference referenceToRemove, IShellLocks locks, IModuleReferenceResolveManager moduleReferenceResolveManager)
      : base(locks)
    {
      myReferenceToRemove = referenceToRemove;
      myModuleReferenceResolveManager = moduleReferenceResolveManager;
    }

    protected IProjectToModuleReference ReferenceToRemove
    {
      get { return myReferenceToRemove; }
    }

    protected IProject Project
    {
      get { return myProject; }
    }

    #region Implementation of ITransactionAction

    public abstract void Commit();

    public IEnumerable<IProjectFile> AffectedProjectFiles
    {
      get { yield return GetAffectedProject(myProject); }
    }

    public void Rollback()
    {
      ((ProjectImpl)myProject).DoAddReference(myReferenceToRemove);
      var assemblyRef = myReferenceToRemove as IProjectToAssemblyReference;
      if (assemblyRef != null)
        myModuleReferenceResolveManager.ResolveAssemblyReferences(new[] { assemblyRef });
    }

    public void Prepare()
    {
      // The owning project is captured first so Rollback and AffectedProjectFiles can use it after
      // the reference is gone.
      myProject = myReferenceToRemove.GetProject();
      ((ProjectImpl)myProject).DoRemoveReference(myReferenceToRemove);
    }

    #endregion
  }
}
