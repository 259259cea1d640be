using System.IO;
using JetBrains.Util;

namespace JetBrains.Metadata.Access
{
  /// <summary>
  /// Opens the metadata of assembly files or images and releases it again.
  /// </summary>
  public interface IMetadataProvider
  {
    IMetadataAccess TryGetFromFile(FileSystemPath fsp);
    IMetadataAccess GetFromFile(FileSystemPath fsp);
    IMetadataAccess TryGetFromMemory(byte[] data);
    void DisposeMetadataAccess(IMetadataAccess access);
    void ClearCache();
    void DumpDebugInfo(TextWriter sw);
  }
}
