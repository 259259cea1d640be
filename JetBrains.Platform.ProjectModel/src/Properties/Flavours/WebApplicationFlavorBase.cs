namespace JetBrains.ProjectModel.Properties.Flavours
{
  /// <summary>
  /// The flavour of an ASP.NET web application project (a project with a project file, unlike a web site).
  /// </summary>
  public class WebApplicationFlavorBase : IProjectFlavor
  {
  }
}
