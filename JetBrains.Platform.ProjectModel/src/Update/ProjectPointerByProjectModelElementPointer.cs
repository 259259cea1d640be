/*
 * Resolves the project through the element pointer manager on every call. The result is null when
 * the manager returns no element, or one that is not an IProject.
 */
namespace JetBrains.ProjectModel.Update
{
  public class ProjectPointerByProjectModelElementPointer : IProjectPointer
  {
    private readonly IProjectModelElementPointer myPointer;
    private readonly ProjectModelElementPointerManager myManager;

    /// <summary>
    /// Initializes a new instance of the <see cref="ProjectPointerByProjectModelElementPointer"/> class.
    /// </summary>
    public ProjectPointerByProjectModelElementPointer(IProjectModelElementPointer pointer, ProjectModelElementPointerManager manager)
    {
      myPointer = pointer;
      myManager = manager;
    }

    public IProject ResolveProject()
    {
      return myManager.GetValidProjectModelElement(myPointer) as IProject;
    }
  }
}
