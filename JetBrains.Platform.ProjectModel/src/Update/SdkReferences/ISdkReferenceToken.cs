namespace JetBrains.ProjectModel.Update.SdkReferences
{
  /// <summary>
  /// The reference token of an extension SDK reference.
  /// </summary>
  public interface ISdkReferenceToken : IProjectReferenceToken
  {
  }
}
