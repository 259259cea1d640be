namespace JetBrains.ProjectModel.Sharepoint
{
  /// <summary>
  /// Tells how each file of a SharePoint project is deployed.
  /// </summary>
  public interface ISharepointDeploymentTypeTracker
  {
    SharepointDeploymentType GetDeploymentType(IProjectFile projectFile);
  }
}
