/*
 * Resolves the project on every call by asking the updater to find the project for the stored
 * descriptor, rather than holding a project reference.
 */
using JetBrains.Application;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Update
{
  public class ProjectPointerByProjectDescriptor : IProjectPointer
  {
    public readonly IProjectDescriptor ProjectDescriptor;
    private readonly ProjectModelUpdater myUpdater;
    public ProjectPointerByProjectDescriptor(IProjectDescriptor projectDescriptor, ProjectModelUpdater updater)
    {
      this.ProjectDescriptor = projectDescriptor;
      myUpdater = updater;
    }

    public IProject ResolveProject()
    {
      return myUpdater.FindProject(ProjectDescriptor);
    }
  }
}
