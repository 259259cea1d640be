namespace JetBrains.ProjectModel.Sharepoint
{
  /// <summary>
  /// How a file of a SharePoint project item is deployed: the Type attribute of its
  /// ProjectItemFile entry in the item's .spdata file.
  /// </summary>
  public enum SharepointDeploymentType
  {
    NoDeployment,
    ElementManifest,
    ElementFile,
    TemplateFile,
    RootFile,
    ClassResource,
    Resource,
    AppGlobalResource,
    ApplicationResource,
  }
}
