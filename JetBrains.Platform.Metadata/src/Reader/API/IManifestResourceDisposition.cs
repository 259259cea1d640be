using System.IO;

namespace JetBrains.Metadata.Reader.API
{
  /// <summary>
  /// Where a manifest resource lives and how to read it.
  /// </summary>
  public interface IManifestResourceDisposition
  {
    string ResourceName { get; }
    Stream CreateResourceReader();
  }
}
