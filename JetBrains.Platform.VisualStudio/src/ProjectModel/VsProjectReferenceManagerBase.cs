using System;
using System.Collections.Generic;
using EnvDTE;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Update;
using JetBrains.Threading;
using JetBrains.Util;

namespace JetBrains.VsIntegration.ProjectModel
{
  /// <summary>
  /// The common part of the reference managers: the changes the manager makes itself through the IDE
  /// (whose IDE events are handled at once) and the references that stand in for unloaded projects
  /// (the unloaded-project support hands them to the projects that referenced those).
  /// </summary>
  public abstract class VsProjectReferenceManagerBase : IVsProjectReferenceManager
  {
    [NotNull] private readonly Lifetime myLifetime;
    [NotNull] private readonly IShellLocks myShellLocks;
    [NotNull] private readonly IProject myProject;
    [NotNull] private readonly ISimpleSignal myReferencesChanged;
    [NotNull] private readonly List<Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>> mySubstituteReferences =
      new List<Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>>();
    private int myExpectingChange;

    protected VsProjectReferenceManagerBase(Lifetime lifetime, [NotNull] VSProjectInfo vsProjectInfo, [NotNull] IShellLocks locks,
      [CanBeNull] UnloadedProjectSupportManager unloadedProjectSupportManager)
    {
      if (vsProjectInfo == null) throw new ArgumentNullException("vsProjectInfo");
      if (locks == null) throw new ArgumentNullException("locks");
      myLifetime = lifetime;
      myShellLocks = locks;
      myProject = vsProjectInfo.Project;
      myReferencesChanged = new SimpleSignal(lifetime, GetType().Name + "::ReferencesChanged");

      if (unloadedProjectSupportManager != null)
      {
        unloadedProjectSupportManager.ReferencesToAdd.Advise(lifetime, references =>
          {
            Pair<IProjectReferenceDescriptor, IProjectReferenceProperties> reference;
            if (!references.TryGetValue(myProject, out reference))
              return;
            mySubstituteReferences.Add(reference);
            myReferencesChanged.Fire();
          });
        unloadedProjectSupportManager.ReferencesToRemove.Advise(lifetime, references =>
          {
            Pair<IProjectReferenceDescriptor, IProjectReferenceProperties> reference;
            if (!references.TryGetValue(myProject, out reference))
              return;
            if (mySubstituteReferences.RemoveAll(substitute => Equals(substitute.First, reference.First)) > 0)
              myReferencesChanged.Fire();
          });
      }
    }

    /// <summary>
    /// The project whose references these are.
    /// </summary>
    [NotNull]
    protected IProject Project
    {
      get { return myProject; }
    }

    public ISimpleSignal ReferencesChanged
    {
      get { return myReferencesChanged; }
    }

    /// <summary>
    /// The references that stand in for unloaded projects; the derived managers add the IDE's own ones.
    /// </summary>
    public virtual IList<Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>> GetProjectReferences(List<string> resolvedReferences)
    {
      return new List<Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>>(mySubstituteReferences);
    }

    public abstract void AddAssemblyReference(FileSystemPath assemblyPath);

    public abstract void AddProjectReference(Project project);

    public abstract void RemoveReference(IProjectToModuleReference projectToModuleReference);

    /// <summary>
    /// Runs a change of the IDE's references made by this manager; the IDE's events about it, raised while
    /// it runs, are handled at once.
    /// </summary>
    protected void CallExpectingChange([NotNull] Action action)
    {
      if (action == null) throw new ArgumentNullException("action");
      myExpectingChange++;
      try
      {
        action();
      }
      finally
      {
        myExpectingChange--;
      }
    }

    /// <summary>
    /// Runs the action at once while this manager makes a change itself; else queues it (under the name),
    /// so it does not run inside the IDE's callback.
    /// </summary>
    protected void ExecuteIfExpectingChangeOrQueue([NotNull] string name, [NotNull] Action action)
    {
      if (action == null) throw new ArgumentNullException("action");
      if (myExpectingChange > 0)
        action();
      else
        myShellLocks.Queue(myLifetime, name, action);
    }
  }
}
