/*
 * Project pointer that always resolves to the project given at construction.
 */
namespace JetBrains.ProjectModel.Update
{
  public class ProjectPointer : IProjectPointer
  {
    private readonly IProject myProject;

    public ProjectPointer(IProject project)
    {
      myProject = project;
    }

    public IProject ResolveProject()
    {
      return myProject;
    }
  }
}
