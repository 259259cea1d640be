using System.Collections.Generic;

namespace JetBrains.ProjectModel.Impl.Sdk
{
  /// <summary>
  /// The Windows and .NET SDKs (kits) installed on this machine.
  /// </summary>
  public interface ISdkManager
  {
    ICollection<SdkInfo> Kits { get; }
  }
}
