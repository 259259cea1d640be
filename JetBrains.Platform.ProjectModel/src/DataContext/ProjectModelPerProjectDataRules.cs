/*
 * A per-project component, created through ProjectComponent, that receives the project's lifetime,
 * data contexts, project and container.
 */
using JetBrains.Application.Components;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;

namespace JetBrains.ProjectModel.DataContext
{
  [ProjectComponent]
  public class ProjectModelPerProjectDataRules
  {
    public ProjectModelPerProjectDataRules(Lifetime lifetime, DataContexts contexts, IProject projectMy, IComponentContainer containerProject) { }
  }
}
