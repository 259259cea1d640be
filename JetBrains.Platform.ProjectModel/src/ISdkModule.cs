using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Metadata.Utils;
using JetBrains.Util;

namespace JetBrains.ProjectModel {
  /// <summary>
  /// An extension SDK opened as a module of the solution: its content files and nested assemblies.
  /// </summary>
  public interface ISdkModule : IProject {
    string SdkIdentity { get; }
    [CanBeNull] FileSystemPath ContentRootFolder { get; }
    ICollection<FileSystemPath> SdkContentFiles { get; }
    [CanBeNull] TargetPlatformData TargetPlatformData { get; }
    SdkModuleInfo SDKModuleInfo { get; }
  }
}
