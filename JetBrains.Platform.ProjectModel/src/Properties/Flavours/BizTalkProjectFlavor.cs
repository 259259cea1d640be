namespace JetBrains.ProjectModel.Properties.Flavours
{
  /// <summary>
  /// The flavour of a BizTalk project (its assemblies are referenced implicitly, see the IDE integration).
  /// </summary>
  public class BizTalkProjectFlavor : IProjectFlavor
  {
  }
}
