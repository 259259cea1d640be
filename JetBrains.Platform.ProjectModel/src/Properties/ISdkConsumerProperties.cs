using JetBrains.Metadata.Utils;

namespace JetBrains.ProjectModel.Properties
{
  /// <summary>
  /// Properties of a project that can reference extension SDKs: the platform it targets.
  /// </summary>
  public interface ISdkConsumerProperties : IProjectProperties
  {
    TargetPlatformData TargetPlatformData { get; }
  }
}
