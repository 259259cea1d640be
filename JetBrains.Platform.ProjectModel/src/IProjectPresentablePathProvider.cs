/*
 * Produces a display path string for a given project item.
 */
namespace JetBrains.ProjectModel {
  public interface IProjectPresentablePathProvider {
    string GetPresentableProjectPath(IProjectItem projectItem);
  }
}
