/*
 * Defines how projects of a solution are opened, closed and asked for their components. Callers
 * reach it through the solution's component container using GetInstance, after checking with
 * HasInstance where the component may be absent.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Tasks;
using JetBrains.Util;

namespace JetBrains.ProjectModel
{
  public abstract class ProjectManager
  {
    public abstract void OpenProject(IProject project, ISolutionLoadTasksScheduler scheduler);
    public abstract void CloseProject([NotNull] IProject project);
    public abstract IEnumerable<T> GetComponents<T>(IProject project) where T : class;

    public static ProjectManager GetInstance([NotNull] ISolution solution)
    {
      return solution.GetComponent<ProjectManager>();
    }

    public static bool HasInstance(ISolution solution)
    {
      return solution.HasComponent<ProjectManager>();
    }
  }
}
