namespace JetBrains.ProjectModel.Properties.Flavours
{
  /// <summary>
  /// The flavour of a Windows Store (Metro style) application project.
  /// </summary>
  public class MetroStyleAppFlavor : IProjectFlavor
  {
  }
}
