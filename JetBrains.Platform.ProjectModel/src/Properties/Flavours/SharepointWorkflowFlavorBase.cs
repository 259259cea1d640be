namespace JetBrains.ProjectModel.Properties.Flavours
{
  /// <summary>
  /// The flavour of a SharePoint workflow project.
  /// </summary>
  public class SharepointWorkflowFlavorBase : IProjectFlavor
  {
  }
}
