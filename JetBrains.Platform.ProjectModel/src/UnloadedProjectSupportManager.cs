/*
 * Abstract per-solution component, reached through GetInstance. It receives notifications around
 * loading, reloading, unloading and removal of projects. It also exposes signals that carry
 * project references to add or remove.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.Update;
using JetBrains.Util;


namespace JetBrains.ProjectModel
{
  public abstract class UnloadedProjectSupportManager
  {
    public static UnloadedProjectSupportManager GetInstance(ISolution solution)
    {
      return solution.GetComponent<UnloadedProjectSupportManager>();
    }

    public abstract void AfterProjectLoaded([NotNull] IProject project);
    /// <summary>
    /// Reload and removal of an unloaded project are identified by GUID alone, because no IProject
    /// is passed for them.
    /// </summary>
    public abstract void AfterProjectReloaded(Guid projectGuid);

    public abstract void BeforeProjectUnloaded([NotNull] IProject unloadedProject);
    public abstract void BeforeProjectRemoved([NotNull] IProject project);
    public abstract void BeforeUnloadedProjectRemoved(Guid projectGuid);

    /// <summary>
    /// Each signal carries a map from a project to a pair of reference descriptor and reference
    /// properties.
    /// </summary>
    public abstract ISignal<Dictionary<IProject, Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>>> ReferencesToAdd { get; }
    public abstract ISignal<Dictionary<IProject, Pair<IProjectReferenceDescriptor, IProjectReferenceProperties>>> ReferencesToRemove { get; }
  }
}
