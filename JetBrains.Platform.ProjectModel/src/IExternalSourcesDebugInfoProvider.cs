using System.IO;

namespace JetBrains.ProjectModel {
  /// <summary>
  /// A component that adds what it knows of the machine (frameworks, SDKs) to a diagnostic dump.
  /// </summary>
  public interface IExternalSourcesDebugInfoProvider {
    void Dump(TextWriter writer);
  }
}
