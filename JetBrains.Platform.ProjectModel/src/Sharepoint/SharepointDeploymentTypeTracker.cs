/*
 * Lets a project file report its SharePoint deployment type by delegating to the tracker component
 * registered on the file's owning project.
 */
using JetBrains.Annotations;

namespace JetBrains.ProjectModel.Sharepoint
{
  public static class SharepointDeploymentTypeTracker
  {
    public static SharepointDeploymentType GetDeploymentType([NotNull] this IProjectFile projectFile)
    {
      var project = projectFile.GetProject();
      var deploymentTypeTracker = project.GetComponent<ISharepointDeploymentTypeTracker>();
      return deploymentTypeTracker.GetDeploymentType(projectFile);
    }
  }
}
